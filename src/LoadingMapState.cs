/*
 * Shows a loading screen while the map loads and starts that load on the server. On entry every
 * player's isLevelLoaded is cleared. The server then records the match start time, registers
 * itself, and tells all peers to load the current map. OnGUI shows "Loading map..." until the
 * local player's flag is set, then "Waiting for other players...".
 */
using UnityEngine;

public class LoadingMapState : MonoBehaviour {

	public GUISkin	guiSkin;
	public GameState _gameState;
	
	void OnEnable() {
	
	}

	void OnDisable() {
		StopAllCoroutines();
	}
	
	void OnEnterState (string oldStateName) {
		
		foreach(NetPlayer p in NetPlayer.players) {
			// Cleared first so the GUI and any waiting logic see every player as still loading.
			p.isLevelLoaded = false;
		}
		
		if(Network.isServer) {
			
			_gameState.startMatchTime = System.DateTime.UtcNow.Add(Config.correctionTime);
			_gameState.registerServer(true);
			// RPCMode.All also reaches the server itself, so the host loads the level too.
			Server._instance.networkView.RPC("C_loadLevel", RPCMode.All, new object[] {GameState.instance.currentMap.levelName});
		}
	}
	
	void OnExitState (string newStateName) {
		
	}
	
	void Update () {
		
	}
	
	void OnGUI () {
		GUI.skin = guiSkin;

		NetworkGame.instance.beginWindow(true, string.Empty, false, true);	
		GUILayout.FlexibleSpace();
		if(NetPlayer.myNetPlayer.isLevelLoaded == false) {
			GUILayout.Label("Loading map...", "InGame msg");
		}
		else {
			GUILayout.Label("Waiting for other players...", "InGame msg");
		}
		GUILayout.FlexibleSpace();
		NetworkGame.instance.endWindow(); 
	}
}
