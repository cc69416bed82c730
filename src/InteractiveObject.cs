/*
 * Lets the local player use a scene object with E while inside its trigger. Start registers it
 * with the scene's InteractiveObjectManager, which can find it by id. Entering the trigger with a
 * LocalPlayer on the "actors" layer shows the use prompt if usableBy allows the player's team, and
 * otherText if not. Leaving hides both. E reports the use through Server.useObject and applies
 * use(true) locally, which plays the sound and notifies each target.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class InteractiveObject : MonoBehaviour {
	public enum UsableBy {GUARD, THIEF, ALL}

	bool showActionMsg					= false;
	bool _showOtherMsg					= false;
	public InteractiveObjectTarget[] targets;
	public AudioClip sound;
	public string text					= "Press <color=#d57801>[E]</color> to use the object";
	public string otherText				= string.Empty;
	public string id					= "obj_01";
	public UsableBy usableBy			= UsableBy.ALL;
	public float soundVolume			= 1.0f;
	int _actorLayer;

	void Start(){
		InteractiveObjectManager iom	= FindObjectOfType(typeof(InteractiveObjectManager)) as InteractiveObjectManager;
		iom.register(this);
		_actorLayer	= LayerMask.NameToLayer("actors");
	}

	void Update(){
		// Only the player whose trigger set showActionMsg can use the object this way.
		if(showActionMsg && Input.GetKeyDown(KeyCode.E)){
			Server.useObject(NetPlayer.myNetPlayer, this);
			//apply only to my account
			use(true);
		}
	}

	public void use(bool mine){
		audio.PlayOneShot(sound, soundVolume);
		foreach(InteractiveObjectTarget iot in targets){
			iot.OnObjectUsed(mine);
		}
	}

	void OnTriggerEnter(Collider other) {
		if(other.gameObject.layer == _actorLayer) {
			LocalPlayer lp	= other.gameObject.GetComponent<LocalPlayer>();
			if(lp!=null){
				// ALL fits any team; GUARD and THIEF match only the local player's own team.
				if(usableBy==UsableBy.ALL || (NetPlayer.myNetPlayer.team == NetworkGame.TEAM_GUARDS && usableBy == UsableBy.GUARD) || (NetPlayer.myNetPlayer.team == NetworkGame.TEAM_THIEVES && usableBy == UsableBy.THIEF)){
					showActionMsg = true;
				}else{
					_showOtherMsg	=true;
				}
			}
		}
	}
	
	void OnTriggerExit(Collider other) {
		if(other.gameObject.layer == _actorLayer) {
			LocalPlayer lp	= other.gameObject.GetComponent<LocalPlayer>();
			if(lp!=null){
				showActionMsg	= false;
				_showOtherMsg	= false;
			}
		}
	}

	void OnGUI(){
		if(NetworkGame.instance == null){
			return;
		}
		GUI.skin = NetworkGame.instance.guiSkin;

		if(showActionMsg){
			_drawMsg(text);
		}
		if(_showOtherMsg){
			_drawMsg(otherText);
		}
	}

	void _drawMsg(string msg){
		// The message is drawn twice, in black offset by 2 px and then in white on top, which
		// gives a drop shadow.
		Rect r						= new Rect(0,0,Screen.width,50);
		r.x							= (Screen.width - r.width) /2;
		r.y							= 50;
		
		GUI.color					= Color.black;
		r.x+=2;
		r.y+=2;
		GUI.Label(r, msg,		"InGame msg");
		
		GUI.color					= Color.white;
		r.x-=2;
		r.y-=2;
		GUI.Label(r, msg,		"InGame msg");
	}
}
