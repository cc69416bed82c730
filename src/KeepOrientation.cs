/*
 * Sets the same world-space Euler rotation on every physics step, cancelling any rotation
 * inherited from parents.
 */
using UnityEngine;

public class KeepOrientation : MonoBehaviour {
	public Vector3 worldSpaceRotation = Vector3.zero;

	void FixedUpdate(){
		transform.eulerAngles = worldSpaceRotation;
	}
}
