/*
 * Shows the host-game form and starts a server from it. Enabling the component creates a UPnP
 * helper and starts a coroutine that, one frame later, asks it to open the configured server port.
 * While that runs, OnGUI shows only a wait message. Afterwards the form cleans the server name on
 * each pass and saves it to PlayerPrefs when it changes. It also keeps an optional password and a
 * player cap stored one below the number shown. The Host game button calls Server_start and resets
 * the chat.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CreateServerState : MonoBehaviour {

	public GUISkin guiSkin;
	
	public NetworkGame _netGame;
	public GameState _gameState;
	
	
	// Used for UPnP functionality
	private UPnP _upnpHelper;
	
	
	public bool createPrivateServer = false;
	public string privateServerPwd = string.Empty;
	/// <summary>
	/// True from the coroutine's start until OpenFirewallPort returns; OnGUI draws only a wait
	/// message in between.
	/// </summary>
	private bool openingFirewall = false;
	
	
	private void OnEnable() {
		// Open UDP port for incoming connections
		_upnpHelper = new UPnP();
		// Runs each time the component is enabled, so the port request is repeated on every
		// enable.
		StartCoroutine(openFirewall());
	}
	
	private void OnDisable() {
		
		StopAllCoroutines();
	}
	
	private void OnEnterState(string oldStateName) {
		
	}
	
	private void OnExitState(string newStateName) {
		
	}
	
	private void OnGUI() {
		GUI.skin = guiSkin;

		_netGame.beginWindow(true, string.Empty, false, true);
		

		
		if (openingFirewall) {
			GUILayout.FlexibleSpace();
			GUILayout.Label("Please wait...", "InGame msg");
			GUILayout.FlexibleSpace();
			
			// The early return must still close the window opened above so the begin and end calls
			// stay paired.
			_netGame.endWindow();
			return;
		}


		
		GUILayout.FlexibleSpace();
		
		GUILayout.BeginHorizontal();
		
		GUILayout.FlexibleSpace();
		
		GUILayout.BeginHorizontal("Panel", GUILayout.Width(300));
		
		GUILayout.Space(20);
		
		GUILayout.BeginVertical();
		
		GUILayout.Space(20);
		
		GUILayout.Label("Server name", "Small heading");
		string serverName = GUILayout.TextField(_gameState.serverNameTxt, "Text Field Centered", GUILayout.ExpandWidth(true));
		
		// Remove leading spaces
		serverName = serverName.TrimStart();
		
		// Remove double spaces
		serverName = serverName.Replace("  ", " ");
		
		// Remove | characters
		serverName = serverName.Replace("|", string.Empty);
		
		// Max length
		if (serverName.Length > Config.maxServerNameLength) {
			// Cleanup runs in order on each pass, e.g. "  My  Server|" becomes "My Server" after
			// trimming, collapsing a double space and dropping the bar; the cut to the maximum
			// length comes last.
			serverName = serverName.Substring(0, Config.maxServerNameLength);
		}
		
		// Writing only on change avoids a PlayerPrefs save every frame.
		if (serverName != _gameState.serverNameTxt) {
			_gameState.serverNameTxt = serverName;
			PlayerPrefs.SetString("serverName", _gameState.serverNameTxt);
		}
		
		if (_gameState.serverNameTxt == string.Empty) {
			Rect lastRect = GUILayoutUtility.GetLastRect();
			GUI.Label(lastRect, "<i>Insert the server name here</i>", "TextField help");
		}
		
		GUILayout.Space(10);
		
		NetworkGame._drawToggle(ref createPrivateServer, "Password protected");
		
		if (createPrivateServer) {
			privateServerPwd = GUILayout.TextField(privateServerPwd, "Text Field Centered", GUILayout.ExpandWidth(true));
			if (privateServerPwd == string.Empty) {
				Rect lastRect = GUILayoutUtility.GetLastRect();
				GUI.Label(lastRect, "<i>Insert the server password here</i>", "TextField help");
			}
		} else {
			// Unchecking the toggle discards the typed password, so a public server is started
			// with an empty one.
			privateServerPwd = string.Empty;
		}
		
		GUILayout.Space(30);
		
		// The stored value is one below the shown count, e.g. the "8" button stores 7 and the
		// heading reads "Max players: 8".
		GUILayout.Label("Max players: " + (_gameState.match.maxNumConnections.val + 1), "Small heading");
		GUILayout.Space(5);
		
		GUILayout.BeginHorizontal();
		
		int width = 60;
		
		if (GUILayout.Button("4", (_gameState.match.maxNumConnections.val == 3 ? "Button selected" : "button"), GUILayout.Width(width))) {
			_gameState.match.maxNumConnections.val = 3;
		}
		if (GUILayout.Button("6",  (_gameState.match.maxNumConnections.val == 5 ? "Button selected" : "button"), GUILayout.Width(width))) {
			_gameState.match.maxNumConnections.val = 5;
		}
		if (GUILayout.Button("8",  (_gameState.match.maxNumConnections.val == 7 ? "Button selected" : "button"), GUILayout.Width(width))) {
			_gameState.match.maxNumConnections.val = 7;
		}
		if (GUILayout.Button("10", (_gameState.match.maxNumConnections.val == 9 ? "Button selected" : "button"), GUILayout.Width(width))) {
			_gameState.match.maxNumConnections.val = 9;
		}
		if (GUILayout.Button("12", (_gameState.match.maxNumConnections.val == 11 ? "Button selected" : "button"), GUILayout.Width(width))) {
			_gameState.match.maxNumConnections.val = 11;
		}
		
		GUILayout.EndHorizontal();
		
		
		
		// Disabling here greys out every control drawn after it; the name check before the button
		// is combined with this, so either missing field keeps Host game disabled.
		if (createPrivateServer && privateServerPwd == string.Empty) {
			GUI.enabled = false;
		}
		
		GUILayout.Space(30);
		
		GUILayout.BeginHorizontal();
		
		GUILayout.FlexibleSpace();
		
		GUI.enabled = GUI.enabled && _gameState.serverNameTxt.Length > 0;
		if (GUILayout.Button("Host game")) {
			_gameState.Server_start(_gameState.serverNameTxt, privateServerPwd);
			
			_netGame.GetComponent<Chat>().reset();
		}
		// Restored so later GUI code draws enabled controls.
		GUI.enabled = true;
		
		GUILayout.FlexibleSpace();
		
		GUILayout.EndHorizontal();
		
		GUILayout.Space(20);
		
		GUILayout.EndVertical();
		
		GUILayout.Space(20);
		
		GUILayout.EndHorizontal();
		
		GUILayout.FlexibleSpace();
		
		GUILayout.EndHorizontal();
		
		GUILayout.FlexibleSpace();


		
		
		NetworkGame.instance.endWindow();
	}
	
	IEnumerator openFirewall() {
		openingFirewall = true;
		
		// The one-frame yield lets OnGUI draw the wait message before OpenFirewallPort is called.
		yield return null;
		
		_upnpHelper.OpenFirewallPort(Config.serverPort);
		
		openingFirewall = false;
	}
	
	
}
