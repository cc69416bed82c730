/*
 * Unity component whose OnGUI draws one fixed label; Start and Update are empty.
 */
using UnityEngine;

public class Instructions : MonoBehaviour {

	void Start () {
	
	}
	
	void Update () {
	
	}

	void OnGUI() {
		GUILayout.Label("Istruzioni");
	}
}
