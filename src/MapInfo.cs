/*
 * Holds inspector-set data for one map: level name, lock flag, English name and description, and
 * icon.
 */
using UnityEngine;

public class MapInfo : MonoBehaviour {
	public string levelName = string.Empty;
	public bool locked = false;
	
	public string name_en = string.Empty;
	[Multiline()]
	public string description_en = "No description";
	
	public Texture2D mapIcon;
}
