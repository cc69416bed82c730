/*
 * Marks a spawn spot with its side, an index and a free flag.
 */
using UnityEngine;

public class SpawnPoint : MonoBehaviour {
	
	public enum PlayerType { GUARD, THIEF };
	
	public PlayerType playerType;
	public int index;
	public bool free;
	
}
