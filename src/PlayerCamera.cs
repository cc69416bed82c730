using UnityEngine;

/// <summary>
/// The main camera: looks straight down on its target from above, higher for guards than for
/// thieves. LocalPlayer sets the target and the mode.
/// </summary>
public class PlayerCamera : MonoBehaviour {

	public Transform target;
	public float guardHeight = 20f;
	public float thiefHeight = 15f;
	
	float height = 20f;

	public void setGuardMode() {
		height = guardHeight;
	}
	
	public void setThiefMode() {
		height = thiefHeight;
	}
	
	void LateUpdate () {
		if(target == null) {
			return;
		}
		
		transform.position = target.position + new Vector3(0, height, 0);
		transform.rotation = Quaternion.Euler(90, 0, 0);
	}
}
