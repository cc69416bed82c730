using UnityEngine;

/// <summary>
/// A class a player picks in the lobby: its hit points, its weapon and the character model
/// loaded for it at each level.
/// </summary>
public class PlayerClass : MonoBehaviour {

	public SafeFloat max_hp = new SafeFloat(100f);
	public PlayerWeapon weapon_primary;
	public Transform model;
}
