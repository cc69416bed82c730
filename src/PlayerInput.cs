using UnityEngine;

/// <summary>
/// Drives the local actor in the match: WASD or the arrows move, the pointer aims, the left mouse
/// button shoots (held for automatic weapons), R reloads and F switches the flashlight.
/// Nothing is read outside the match, with the Esc menu open, while writing a chat message or
/// while dead; the actor then stands still.
/// </summary>
public class PlayerInput : MonoBehaviour {

	[HideInInspector]public Actor _actor = null;
	
	// Follows Chat, which opens a team message on T and sends it on Return: keys typed into it are
	// not game input.
	bool _writingChat = false;
	
	void Update () {
		if(_actor == null) {
			return;
		}
		
		InGameState inGame = GameState.instance.currentState as InGameState;
		if(inGame == null || Input.GetKeyUp(KeyCode.Return)) {
			_writingChat = false;
		} else if(Input.GetKeyDown(KeyCode.T)) {
			_writingChat = true;
		}
		
		if(inGame == null || inGame.showInGameMenu || _writingChat || NetPlayer.myNetPlayer.hp <= 0) {
			_actor.movDir = Vector3.zero;
			return;
		}
		
		Vector3 movDir = new Vector3(Input.GetAxis("Horizontal"), 0, Input.GetAxis("Vertical"));
		_actor.movDir = movDir.magnitude > 1f ? movDir.normalized : movDir;
		
		// The actor turns toward the floor point under the pointer, as LocalPlayer aims its shots.
		LocalPlayer localPlayer = _actor.GetComponent<LocalPlayer>();
		Ray ray = Camera.main.ScreenPointToRay(new Vector3(Input.mousePosition.x, Input.mousePosition.y, 0));
		RaycastHit hitInfo;
		if(Physics.Raycast(ray, out hitInfo, 200.0f, localPlayer.pointerLayerMask)) {
			Vector3 dir = hitInfo.point - _actor.transform.position;
			dir.y = 0f;
			if(dir.sqrMagnitude > 0.01f) {
				// rotYTarget is sent as a byte over 0..360.
				float heading = Utils.computeActorHeading(dir);
				_actor.rotYTarget.val = heading < 0f ? heading + 360f : heading;
			}
		}
		
		if(NetPlayer.myNetPlayer.weaponAutoRepeat ? Input.GetMouseButton(0) : Input.GetMouseButtonDown(0)) {
			localPlayer.doShot();
		}
		if(Input.GetKeyDown(KeyCode.R)) {
			localPlayer.doReload();
		}
		if(Input.GetKeyDown(KeyCode.F)) {
			localPlayer.doSpotlight();
		}
	}
}
