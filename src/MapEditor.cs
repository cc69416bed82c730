/*
 * Draws a "Map editor mode" label on every GUI pass.
 */
using UnityEngine;

public class MapEditor : MonoBehaviour {

	void OnGUI() {
		GUILayout.Label("Map editor mode");
	}
}
