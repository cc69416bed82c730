using UnityEngine;

/// <summary>
/// A weapon's settings, read through NetPlayer. The name shown in the lobby is the object's name.
/// damageByDistance scales damage by the distance to the victim and is clamped to 0..1 by NetPlayer.
/// </summary>
public class PlayerWeapon : MonoBehaviour {

	public enum WeaponType { KNIFE, GUN }

	public WeaponType weaponType = WeaponType.GUN;
	public SafeInt bulletsPerMagazine = new SafeInt(10);
	public SafeFloat damage = new SafeFloat(25f);
	public AnimationCurve damageByDistance = AnimationCurve.Linear(0f, 1f, 50f, 1f);
	public bool autoRepeat = false;
	public SafeFloat reloadTime = new SafeFloat(1.5f);
	public SafeFloat minTimeBetweenShots = new SafeFloat(0.2f);
}
