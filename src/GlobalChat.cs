/*
 * Keeps a TCP connection to a chat server and draws the chat panel with Unity's immediate-mode
 * GUI. OnEnable starts two coroutines: one reconnects every 5 seconds while there is a session
 * token and no connection, and the other sends "/stats" every 30 seconds while the server list is
 * shown. After connecting, the connect callback sends a login line and starts a receive loop. That
 * loop runs on socket callback threads, buffers text up to the last newline, and updates the
 * messages, friend list and counters under the same locks the drawing code takes. Outgoing lines
 * end with "\r\n\n". draw() picks the match, friends, profile or chatroom view from mode.
 */
using UnityEngine;
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

public class GlobalChat : MonoBehaviour {
	/// <summary>
	/// Carries the buffer that BeginReceive fills as the async state, so receiveCallback can read
	/// exactly those bytes.
	/// </summary>
	private class StateObject {
		internal byte[] buffer;

		internal StateObject(int size){
			buffer = new byte[size];
		}
	}

	/// <summary>
	/// Written by receiveCallback on a socket thread and read while drawing, so every access is
	/// wrapped in lock(_chatMessages).
	/// </summary>
	[SerializeField] List<ChatMsg>  _chatMessages  = new List<ChatMsg>();
	[SerializeField] UTF8Encoding   _encoding      = new UTF8Encoding();
	/// <summary>
	/// Text of the world chat field; _drawChatroom cuts it to 100 characters.
	/// </summary>
	string         _chatLineText  = string.Empty;
	/// <summary>
	/// Set from a "sys|motd" line; while it is empty the MOTD button is disabled.
	/// </summary>
	string         _motd          = string.Empty;
	string         _motd_url		= string.Empty;
	/// <summary>
	/// Shared by the chatroom and match views; code sets y to 10000 to push the view to its end
	/// after new lines.
	/// </summary>
	Vector2        _globalChatScroll = Vector2.zero;
	public Vector2 userListScroll = Vector2.zero;

	/// <summary>
	/// -1 means no server count yet: _connectToServer sets it, and draw then shows "Chat server is
	/// offline" and disables the controls until a welcome or stats line arrives.
	/// </summary>
	public int numPlayersInChat;
	public Chat matchChat;

	public string color_sysMessages = "#ffffff";

	public GUIStyle style_globalChatLine;
	public UserProfile _userProfile;
	public string ip       = string.Empty;
	public int    port     = 1234;

	/// <summary>
	/// Rebuilt by "sys|fl", updated in place by "sys|ust", and locked like _chatMessages.
	/// </summary>
	[SerializeField] List<ChatUser>	_friendList	= new List<ChatUser>();
	[SerializeField] List<string> _matchLines = new List<string>();

	/// <summary>
	/// Remembers which status was last sent so Update sends one "/st" line per transition instead
	/// of one per frame.
	/// </summary>
	bool  _chatStatusInGame = false;

	public int nInGame = -1;

	/// <summary>
	/// Holds the text after the last newline of earlier receives until the rest of that line
	/// arrives.
	/// </summary>
	[SerializeField] string _receivedData = string.Empty;

	private Socket _clientSocket;

	public bool isTeamChat;

	int lastCursorPos;
	int lastSelectCursorPos;

	public Mode mode = Mode.CHAT_VIEW;
	public enum Mode {
		CHAT_VIEW, FRIENDS_VIEW, MATCH_VIEW
	}

	/// <summary>
	/// Resetting the flag makes Update send the in-game status again after re-enabling; OnDisable
	/// stopped the coroutines, so both are started afresh here.
	/// </summary>
	void OnEnable(){
		_chatStatusInGame = false;

		_userProfile = GetComponent<UserProfile>();

		StartCoroutine(_connectThread());
		StartCoroutine(_askForStats());
		
	}
	
	/// <summary>
	/// Closing the socket makes any pending EndReceive throw, and receiveCallback then returns
	/// without re-arming.
	/// </summary>
	void OnDisable(){
		StopAllCoroutines();
		if(_clientSocket!=null){
			_clientSocket.Close();
		}
	}

	void Update(){
		// Dedicated servers skip the status reporting entirely.
		if(GameState.instance.dedicatedServer){
			return;
		}

		//controlla lo stato del gioco e lo invia al chatserver
		if(GameState.instance.currentState is InGameState){
			if(!_chatStatusInGame){
				string msg = "/st|G";

				_sendMsg(msg);
				_chatStatusInGame = true;
			}
		}else{
			if(_chatStatusInGame){
				string msg = "/st|I";
				
				_sendMsg(msg);
				_chatStatusInGame = false;
			}
			
		}
	}

	//managing connection
	IEnumerator _connectThread(){
		// Rechecks every 5 seconds and connects only when the socket is missing or not connected
		// and the user has a session token.
		WaitForSeconds pauseTime = new WaitForSeconds(5.0f);
		while(true){
			if(_clientSocket!=null && _clientSocket.Connected){
				yield return pauseTime;
				continue;
			}

			//do not connect if not logged
			if(_userProfile.session_token==string.Empty){
				yield return pauseTime;
				continue;
			}

			_connectToServer();
			yield return pauseTime;
		}
	}

	IEnumerator _askForStats(){
		// Every 30 seconds, only in the server list state and only while connected.
		WaitForSeconds pauseTime = new WaitForSeconds(30.0f);
		while(true){
			if(GameState.instance.currentState is ServerListState && (_clientSocket!=null && _clientSocket.Connected)){
				_sendMsg("/stats");
			}
			yield return pauseTime;
		}
	}

	private void _connectToServer(){
		// Marks the chat as offline until the server reports counts again.
		numPlayersInChat = -1;
		

		// ip must be a literal IPv4 address to match the InterNetwork socket; IPAddress.Parse does
		// not resolve host names.
		IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(ip), port);

		// Closes any old socket before replacing it, so _clientSocket always refers to the latest
		// attempt.
		if(_clientSocket!=null){
			_clientSocket.Close();
		}
		_clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		// Returns at once; connectCallback runs later on a thread-pool thread.
		_clientSocket.BeginConnect(ipep, new AsyncCallback(connectCallback),null);

		Debug.Log("Connecting to ChatServer...");
	}

	/// <summary>
	/// Failures from EndConnect are only logged; the Connected check below decides, and
	/// _connectThread tries again 5 seconds later.
	/// </summary>
	public void connectCallback(IAsyncResult asyncConnect){
		try{
			_clientSocket.EndConnect(asyncConnect);
		}catch(SocketException e){
			Debug.Log(e);
		}catch(Exception e){
			Debug.LogError(e);
		}

		if(!_clientSocket.Connected){
			return;
		}

		Debug.Log("Connected to ChatServer");

		// Login line with pipe-separated username, session token, country and uid.
		string msg = string.Format("/login|{0}|{1}|{2}|{3}", _userProfile.username, _userProfile.session_token, GameState.instance.myCountry, _userProfile.uid);
		
		_sendMsg(msg);
		// The one receive loop: each receive arms the next.
		askForData();
	}

	void _sendMsg(string msg){
		// Blank messages, and any while not connected, are dropped and never reach the socket.
		if(msg.Trim()==string.Empty || _clientSocket==null || !_clientSocket.Connected){
			return;
		}

		// Each message is framed with "\r\n\n"; the server reply lines are split on '\n' and
		// trimmed in receiveCallback.
		byte[] data = _encoding.GetBytes(msg + "\r\n\n");

		// _onSend completes the send and only logs errors; nothing is retried.
		_clientSocket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(_onSend), null);
	}
	
	private void _onSend(IAsyncResult result){
		try{
			_clientSocket.EndSend(result);
		}catch(Exception e){
			Debug.Log(e);
		}
	}

	void askForData(){
		// Each receive gets a fresh 32 KB buffer, so no two pending receives share one.
		StateObject state   = new StateObject(32768);
		_clientSocket.BeginReceive(state.buffer, 0, state.buffer.Length, 0, new AsyncCallback(receiveCallback), state);
	}
	
	/// <summary>
	/// Appends the decoded chunk to _receivedData and handles every complete line. The text after
	/// the last '\n' stays buffered. The method then scrolls the chat to the end and calls
	/// askForData to arm the next receive.
	/// </summary>
	public void receiveCallback(IAsyncResult asyncReceive){
	        StateObject state = (StateObject) asyncReceive.AsyncState;
	 
	    // Read data from the remote device.
	        int bytesRead;
	        try{
	        	bytesRead = _clientSocket.EndReceive(asyncReceive);
	        }catch(Exception e){
	        	// Closed here or reset by the server: the connect loop starts again.
	        	Debug.Log(e);
	        	return;
	        }
	 
    	    // Zero bytes means the server closed the connection; closing here leaves Connected
    	    // false, so _connectThread reconnects within 5 seconds.
    	    if(bytesRead == 0){
				//chat closed. close client
				_clientSocket.Close();
				return;
			}

			if(!_clientSocket.Connected){
				return;
			}

		try {
			string s = _encoding.GetString(state.buffer, 0, bytesRead);
			_receivedData += s;

			// Example: buffer "a\nb\nc" gives i = 3, the lines "a" and "b" are handled now, and
			// "c" waits for the next chunk.
			int i = _receivedData.LastIndexOf('\n');
			if(i<0){
				askForData();
				return;
			}

			string receivedLines = _receivedData.Substring(0,i);
			_receivedData = _receivedData.Substring(i + 1);

			string[] lines = receivedLines.Split('\n');

			// The lists are drawn on the main thread while this runs on a pool thread.
			lock(_chatMessages) lock(_friendList) foreach(string line in lines){
				string lineT = line.Trim();
				
				if(lineT == string.Empty){
					continue;
				}

				// System lines are "sys|<command>|..." with arguments read by field index.
				if(lineT.StartsWith("sys|")){
					string[] fields = lineT.Split('|');
					string command = fields[1];
					
					// Fields 2 and 3 are the chat player count and the in-game count; "stats"
					// carries the same pair.
					if(command == "welcome"){
						numPlayersInChat = int.Parse(fields[2]);
						nInGame = int.Parse(fields[3]);

					}
					
					//MOTD: show it in the global chat window!
					else if(command == "motd"){
						_motd = fields[2];
						_motd_url	= fields[3];
						
						lineT = string.Empty;
					}							
					//MSG: show it in the global chat window!
					
					else if(command == "msg"){
						
						// Shown in the chatroom under the sender name "system".
						_chatMessages.Add(new ChatMsg("system",fields[2]));
					}
					else if(command == "fl"){
						Debug.LogWarning("Ricevo friendlist");
						Debug.Log(lineT);
						
						_friendList.Clear();
						
						// Friends come as triples from field 2: uid, confirmed ("1" is true),
						// online ("1" is ONLINE, anything else OFFLINE). For example,
						// "sys|fl|7|1|0" adds uid 7 as confirmed and offline. Triples with an
						// empty uid are skipped.
						if(fields.Length>3){
							for(int j=2; j<fields.Length; j=j+3){
								if(fields[j] == string.Empty){
									continue;
								}
								
								ChatUser nu	= new ChatUser();
								nu.uid	= int.Parse(fields[j]);
								nu.confirmed	= fields[j+1]=="1";
								if(fields[j+2] == "1"){
									nu.state	= ChatUser.State.ONLINE;
								}else{
									nu.state	= ChatUser.State.OFFLINE;
								}
								
								_friendList.Add(nu);
							}
						}
						
						lineT = string.Empty;
					}else if(command=="stats"){
						numPlayersInChat = int.Parse(fields[2]);
						nInGame = int.Parse(fields[3]);
						lineT = string.Empty;
					}
					else if(command == "ust"){
						// The numeric state is cast straight to ChatUser.State. Only the first
						// friend with that uid changes, and unknown uids are ignored.
						int uid	= int.Parse(fields[2]);
						int st	= int.Parse(fields[3]);
						Debug.Log(string.Format("Ricevo user status per {0}. state: {1}",uid, st));
						
						foreach(ChatUser cu in _friendList){
							if(cu.uid==uid){
								cu.state = (ChatUser.State)(st);
								break;
							}
						}
						
						lineT = string.Empty;
					}else{
						// Unknown commands are logged and the line is otherwise ignored.
						Debug.LogError("unhandled system chat message: " + command);
					}
				}

				// Format is "say|<uid>|<name>|<text>"; only the first two pipes split, so
				// "say|5|ann|hi|x" gives sender "ann" and text "hi|x", and a line with no second
				// pipe is skipped.
				if(lineT.StartsWith("say|")){
					string msg = lineT.Substring(4);
					
					int i2 = msg.IndexOf("|");
					string senderUID = msg.Substring(0,i2);
					msg =  msg.Substring(i2+1);
					i2 = msg.IndexOf("|");
					if(i2==-1){
						continue;
					}
					string senderName = msg.Substring(0,i2);
					string senderMsg = msg.Substring(i2+1);

					_chatMessages.Add(new ChatMsg(senderName, senderMsg));
				}
				
			}
		} catch (Exception e) {
			// A parse error ends handling of the rest of this batch, but the receive loop is still
			// re-armed below.
			Debug.LogError(e);
		}

		_globalChatScroll.y = 10000f;

		askForData();
	}


	public void draw(){
		// Releasing Return sends the line from the active view and consumes the event, so other
		// GUI code does not handle it too.
		if(Event.current!=null && Event.current.type == EventType.KeyUp){
			if(Event.current.keyCode == KeyCode.Return){
				if(mode == Mode.CHAT_VIEW){
					_sendGlobalChatText();
				}else if(mode == Mode.MATCH_VIEW){
					_sendMatchChatText();
				}
				Event.current.Use();
			}
		}

		GUILayout.BeginVertical();

		GUILayout.BeginVertical("Chat Panel");

		GUILayout.BeginHorizontal("Panel header dark");

		// While a profile is open, the header shows only the Back button, which clears
		// friendProfile and returns to the chatroom; otherwise the World tab always appears and
		// the Match tab only in the lobby state.
		if(friendProfile!=null){
			GUILayout.FlexibleSpace();
			if(GUILayout.Button("Back to chatroom", "button_small_font")){
				friendProfile	= null;
			}
			GUILayout.FlexibleSpace();
		}else{
			if(GUILayout.Button("World", mode==Mode.CHAT_VIEW? "button_small_font_selected": "button_small_font")){
				mode = Mode.CHAT_VIEW;
				_globalChatScroll.y = 10000f;
			}
			if(GameState.instance.currentState == GameState.instance.state_lobby){
				if(GUILayout.Button("Match", mode==Mode.MATCH_VIEW? "button_small_font_selected" : "button_small_font")){
					mode = Mode.MATCH_VIEW;
					_globalChatScroll.y = 10000f;
				}
			}
			GUILayout.FlexibleSpace();
		}
		
		GUILayout.EndHorizontal();
		
		if(numPlayersInChat==-1){
			// Stays disabled through the view drawing below and is restored at the closing of the
			// panel.
			GUI.enabled = false;
			
			GUILayout.Label("Chat server is offline", "small heading");
		}
		
		GUILayout.Space(5);

		if(mode == Mode.MATCH_VIEW){
			_drawMatchGUI();
		}else if(mode == Mode.FRIENDS_VIEW){
			_drawFriendsGUI();
		}else if(mode==Mode.CHAT_VIEW){
			if(friendProfile!=null){
				_drawFriendProfile();
			}else{
				_drawChatroom();
			}
		}

		GUILayout.EndVertical();

		GUI.enabled = true;
				
		GUILayout.EndVertical();
	}

	void _drawFriendsGUI(){
		GUILayout.Label("Friend list", "ChatUserList");

		userListScroll  = GUILayout.BeginScrollView(userListScroll, "chat textArea");
		
		// Shows raw uid, confirmed flag and state for each friend, under the same lock the receive
		// thread uses.
		lock(_friendList) foreach(ChatUser cu in _friendList){
			GUILayout.Label(string.Format("{0} {1} {2}",cu.uid, cu.confirmed, cu.state), "ChatUserList");
		}
		GUILayout.EndScrollView();
		
		GUILayout.Space(15);


	}
	
	void _drawFriendProfile(){
		// An empty username means _showPublicProfile has not loaded the profile data yet.
		if(friendProfile.username == string.Empty){
			GUILayout.Label("Retrieving user profile data...","Paragraph");
			return;
		}

		GUILayout.Label(friendProfile.username,"H1");
		GUILayout.Label("Level: " + friendProfile.level,"Paragraph");
		
		NetworkGame._drawProgressbar_layout("Global rating", friendProfile.rating, friendProfile.rating, false,true); 
		NetworkGame._drawProgressbar_layout(string.Format("Total victories: {0}/{1}",friendProfile.nWins, friendProfile.nPlays), friendProfile.nWins, friendProfile.nPlays, true, false);		
		NetworkGame._drawProgressbar_layout(string.Format("Guard victories: {0}/{1}",friendProfile.nWins_guard, friendProfile.nPlays_guard), friendProfile.nWins_guard, friendProfile.nPlays_guard, true, false);
		NetworkGame._drawProgressbar_layout(string.Format("Thief victories: {0}/{1}",friendProfile.nWins_thief, friendProfile.nPlays_thief), friendProfile.nWins_thief, friendProfile.nPlays_thief, true, false);

		GUILayout.Label("Clan:" + friendProfile.clan,"Paragraph");
		
		GUILayout.Label("Creation date: " + friendProfile.creationDate,"Paragraph");
		GUILayout.FlexibleSpace();
	}
	
	public UserProfile	friendProfile	= null;

	/// <summary>
	/// Only absolute http or https addresses are opened from the MOTD button.
	/// </summary>
	private static bool _isWebUrl(string url){
		Uri uri;
		return Uri.TryCreate(url, UriKind.Absolute, out uri)
			&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
	}
	
	void _drawChatroom(){
		GUI.enabled	= _motd!=string.Empty;
		if(GUILayout.Button(_motd, "MOTD")){
			
			if(_isWebUrl(_motd_url)){
				Application.OpenURL(_motd_url);
			}
		}
		GUI.enabled	= true;

		// Removes at most one old line per frame, so a larger overflow drains over several frames.
		lock(_chatMessages) if(_chatMessages.Count>Config.maxGlobalChatLines){
			_chatMessages.RemoveAt(0);
		}

		_globalChatScroll  = GUILayout.BeginScrollView(_globalChatScroll, "chat textArea");

		GUILayout.FlexibleSpace();
		lock(_chatMessages) foreach(ChatMsg chatMsg in _chatMessages){
			// Lines with a tooltip are clickable. The username follows the tooltip's first three
			// characters, matching the "cu:" prefix that handleTooltips checks.
			if(chatMsg.gc.tooltip==string.Empty){
				GUILayout.Label(chatMsg.gc, "chat text");
			}else{
				if(GUILayout.Button(chatMsg.gc, "chat text")){
					string username	= chatMsg.gc.tooltip.Substring(3);

					StartCoroutine(_showPublicProfile(username));
				}
			}
		}

		GUILayout.EndScrollView();

		GUILayout.BeginHorizontal("Panel footer dark");

		GUI.SetNextControlName("GlobalChatTextField");

		_chatLineText   = GUILayout.TextField(_chatLineText, "Chat Text Field", GUILayout.Width(290));
		
		// Clicking the chat field clears the server list's filter-focus flag. While that flag is
		// false, focus is forced here on every pass and the caret goes past any text length to the
		// end, with no selection.
		if(GUI.GetNameOfFocusedControl()=="GlobalChatTextField"){
			GameState.instance.state_serverList.focus_on_filter = false;
		}
		
		if(!GameState.instance.state_serverList.focus_on_filter){
			GUI.FocusControl("GlobalChatTextField");
			TextEditor et = (TextEditor) GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
			if(et!=null){
				et.pos = 100000;
				
				et.SelectNone();
			}	
		}

		// Caps the line at 100 characters after each edit.
		if(_chatLineText.Length>100){
			_chatLineText = _chatLineText.Substring(0,100);
		}

		GUILayout.EndHorizontal();
	}


	/// <summary>
	/// Draws only tooltips with the "cu:" prefix, and none for guest names.
	/// </summary>
	public void handleTooltips(){
		if(GUI.tooltip!=null){
			Vector2 guiMousePosition = GUIUtility.ScreenToGUIPoint(Input.mousePosition);
			
			if(GUI.tooltip.StartsWith("cu:")){
				
				string username = GUI.tooltip.Substring(3);
				
				if(username.StartsWith("Guest_")){
					return;
				}

				string tooltipText = string.Format(
					"<color={0}>{1}</color> - Click to see full profile",
					Config.color_orangeText,
					username
				);
				
				// The box sits 10 px right of and 15 px below the mouse, and Screen.height minus y
				// flips Input's bottom-left origin. Example: on an 800 px wide screen with the
				// mouse at x 700, r.x is 710 and is clamped to 550 so the 250 px box stays on
				// screen.
				Rect r	= new Rect(guiMousePosition.x + 10,Screen.height - guiMousePosition.y +15,250,35);
				r.x = Mathf.Min(Screen.width - r.width, r.x);
				r.y = Mathf.Min(Screen.height - r.height, r.y);
				
				GUI.Label(r, tooltipText, "tooltip");
			}
		}
	}

	void _drawMatchGUI(){
		// Reuses the chatroom's scroll position, so switching tabs keeps the view at the end.
		_globalChatScroll  = GUILayout.BeginScrollView(_globalChatScroll, "chat textArea");
		foreach(string msg in _matchLines){
			GUILayout.Label(msg, "chat text");
		}
		GUILayout.EndScrollView();

		GUILayout.BeginHorizontal("Panel footer dark");
		if(isTeamChat){
			// The button shows the current target, and clicking it switches between team and all.
			if(GUILayout.Button("TEAM", "All Team switch")){
				isTeamChat = false;
			}
		}else{
			if(GUILayout.Button("ALL", "All Team switch")){
				isTeamChat = true;
			}
		}

		GUI.SetNextControlName("GlobalChatTextField");

		matchChat.chat_msg = GUILayout.TextField(matchChat.chat_msg, "Chat Text Field", GUILayout.Width(255));
		

		// The match field takes focus on every pass, with no check of the filter flag.
		GUI.FocusControl("GlobalChatTextField");
		
		if(matchChat.chat_msg.Length>100){
			matchChat.chat_msg = matchChat.chat_msg.Substring(0,100);
		}
		
		GUILayout.EndHorizontal();
	}

	void _sendGlobalChatText(){
		if(_chatLineText.Trim()!=string.Empty){
			// The "/" test uses the untrimmed text, so " /stats" goes out as the chat line
			// "say|0|/stats" rather than as a command.
			if(_chatLineText.StartsWith("/")){
				_sendMsg(_chatLineText.Trim());
			}else{
				_sendMsg("say|0|" + _chatLineText.Trim());
			}
			
			_chatLineText   = string.Empty;
			_globalChatScroll.y = 10000f;
		}
	}
	void _sendMatchChatText(){
		string msg = matchChat.chat_msg.Trim();
		// Sent only while a network game exists; the field is cleared either way.
		if(msg!=string.Empty &&  NetworkGame.instance!=null){
			Server.sendChatMsg(NetPlayer.myNetPlayer, msg, isTeamChat);
		}

		matchChat.chat_msg	= string.Empty;
		_globalChatScroll.y = 10000f;
	}

	public void addMatchLine(string actorName, string line){
		if(actorName=="system"){
			// System lines are shown in orange; other lines show the name followed by grey text.
			_matchLines.Add(string.Format("<color={0}>{1}</color>",					Config.color_orangeText,					line.Trim()));
		}else{
			_matchLines.Add(string.Format("{0}<color=#969696> :  {1}</color>",actorName, line.Trim()));
		}

		// One line per call is dropped, which holds the list at Config.maxGlobalChatLines.
		if(_matchLines.Count>Config.maxGlobalChatLines){
			_matchLines.RemoveAt(0);
		}

		_globalChatScroll.y = 10000f;
	}

	public void resetMatchChat(){
		_matchLines.Clear();
		_globalChatScroll.y = 10000f;
	}
	
	IEnumerator _showPublicProfile(string username){
		// Guest profiles are not fetched.
		if(username.StartsWith("Guest_")){
			yield break;
		}

		if(friendProfile==null){
			// One UserProfile component on this object is reused for every lookup; setting
			// friendProfile switches the chatroom to the profile view right away.
			friendProfile = gameObject.AddComponent<UserProfile>();
		}
		// Waits one frame before posting the request.
		yield return null;
		
		WWWForm postData	= new WWWForm();
		
		postData.AddField("u",username);
		
		WWW www	= new WWW("http://game-server.example/OGAT_profile", postData);
		
		yield return www;
		
		// Fills the profile from the XML reply, which replaces the waiting label.
		friendProfile.loadFromServerXML(www.text);	
	}

}
