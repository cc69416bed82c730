/*
 * Drives the client through joining a chosen server. On entering the state, a coroutine clears the
 * password and loads the countdown from the join timeout, then waits one frame. If the host is
 * password protected, it polls every quarter second until the OK button clears the prompt flag,
 * then calls Network.Connect. Meanwhile, Update drains the countdown and OnGUI shows either the
 * prompt or the countdown. A successful connection switches to the lobby, and leaving for any
 * other state disconnects and loads an empty level.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ConnectState : MonoBehaviour {

	public GUISkin guiSkin;
	
	public GameState _gameState;
	
	
	public HostData hostData;
	
	private bool askForServerPassword = false;
	public string serverPassword = string.Empty;
	
	/// <summary>
	/// Seconds left to wait; it goes negative on purpose, since the countdown shows a no-response
	/// message below 1 and gives up below -3.
	/// </summary>
	private float connectingTimeout = 100;		// Will be 10 when connecting state is entered
	
	
	private void OnEnable() {
	}
	
	private void OnDisable() {
		askForServerPassword = false;
		// Stopping coroutines ends a pending OnEnterState wait, so leaving while the password
		// prompt is shown never reaches Network.Connect.
		StopAllCoroutines();
	}
	
	IEnumerator OnEnterState() {
		serverPassword = string.Empty;
		
		connectingTimeout = Config.joinTimeout;
		
		yield return null;
		
		askForServerPassword = hostData.passwordProtected;
		while (askForServerPassword) {
			yield return new WaitForSeconds(0.25f);
		}
		
		
		
		// Let's go!
		NetworkConnectionError err = Network.Connect(hostData, serverPassword);
		if (err != NetworkConnectionError.NoError) {
			Debug.LogError("[GameClient] Err: " + err);
		}
		
		_gameState.connectedServerName = hostData.gameName;
	}
	
	private void OnExitState(string newStateName) {
		// Only a move to the lobby keeps the connection; any other next state tears it down and
		// clears the net players.
		if (newStateName != "lobby") {
			Network.Disconnect();
			
			_gameState.destroyAllNetPlayers();
			
			Application.LoadLevel("_empty");
		}
	}
	
	private void Update() {
		// The clock is frozen while the password is being typed and stops once a local net player
		// is set.
		if (NetPlayer.myNetPlayer == null && !askForServerPassword) {
			connectingTimeout -= Time.deltaTime;
		}
	}
	
	private void OnGUI() {
		GUI.skin = guiSkin;
		
		NetworkGame.instance.beginWindow(true, string.Empty, false, true);
		
		
		if (askForServerPassword) {
			_drawAskPassword();
		} else {
			_drawCountdown();
		}
		
		NetworkGame.instance.endWindow();
	}
	
	private void OnConnectedToServer() {
		Debug.LogWarning("Mi sono connesso al server di gioco!!");
		
		_gameState.useState("lobby");
	}
	
	
	
	private void _drawCountdown() {
		bool mustReturnToList = false;
		
		GUILayout.BeginVertical("Panel");
		
		GUILayout.FlexibleSpace();
		
		
		// With a join timeout of 10, the label counts from 10 down to 1, then shows the
		// no-response text for about four seconds before returning to the server list.
		if (connectingTimeout < -3) {
			mustReturnToList = true;
		} else if (connectingTimeout < 1) {
			GUILayout.Label("No response from the server. Try another", "InGame msg");
		} else {
			GUILayout.Label(string.Format("Waiting for server connection ({0:0})", connectingTimeout), "InGame msg");
		}

		GUILayout.FlexibleSpace();
		
		GUILayout.EndVertical();
		
		if (mustReturnToList) {
			_gameState.useState("serverList");
		}
	}
	
	private void _drawAskPassword() {
		GUILayout.FlexibleSpace();
		
		GUILayout.BeginHorizontal();
		
		GUILayout.FlexibleSpace();
		
		GUILayoutOption width = GUILayout.Width(250);
		
		GUILayout.BeginVertical("Panel", width);
		
		GUILayout.Label("This server is private.", "Panel header dark");
		
		GUILayout.Space(20);
		
		GUILayout.BeginHorizontal();
		
		GUILayout.Space(20);
		
		GUILayout.BeginVertical();
		
		GUILayout.Label("Please enter the password.", "Paragraph");
		
		GUI.SetNextControlName("PasswordField");
		serverPassword = GUILayout.TextField(serverPassword, "Text Field Centered", width);
		// Focus is requested on every GUI pass, so keystrokes keep going to the password field.
		GUI.FocusControl("PasswordField");
		if (serverPassword.Length == 0) {
			Rect lastRect = GUILayoutUtility.GetLastRect();
			GUI.Label(lastRect, "Insert the server password here", "TextField help");
		}
		
		// OK is disabled for an empty password; clearing the flag lets the OnEnterState loop
		// connect within a quarter second.
		GUI.enabled = (serverPassword.Length > 0);
		GUILayout.Space(10);
		if (GUILayout.Button("OK", width)) {
			askForServerPassword = false;
		}
		GUI.enabled = true;
		
		GUILayout.EndVertical();
		
		
		GUILayout.Space(15);
		
		GUILayout.EndHorizontal();
		
		GUILayout.Space(20);
		
		GUILayout.EndVertical();
		
		GUILayout.FlexibleSpace();
		
		GUILayout.EndHorizontal();
		
		GUILayout.FlexibleSpace();
	}
	
}
