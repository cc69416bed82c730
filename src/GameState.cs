/*
 * Runs the top-level flow of a client or dedicated server as a state machine of MonoBehaviour
 * screens, switched by name through useState. useState sends OnExitState to the old screen's
 * GameObject and deactivates it, then activates the new one and sends it OnEnterState. Unity
 * network callbacks drive the transitions. Starting or joining a server resets the win counters
 * and spawns the Server or local NetPlayer object, while failures and disconnects tear players
 * down and fall back to the server list or news screen. Match settings travel as a small XML
 * document written by serializeMatchInfo and read by deserializeMatchInfo, and registerServer
 * advertises the host to the master server with a pipe-separated data string.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

public class GameState : MonoBehaviour
{
	/// <summary>
	/// Team numbers as used everywhere: guards 0, thieves 1.
	/// </summary>
	public enum PlayerTeam { GUARD = 0, THIEV = 1 }

	/// <summary>
	/// Assigned in both Awake and OnEnable, so the last GameState to wake or enable is the one the
	/// rest of the program reaches.
	/// </summary>
	public static GameState instance = null;
	
	// external
	public MonoBehaviour currentState = null;
	public HWCheckState state_hwCheck;
	public LoginState state_login;
	public RegisterState state_register;
	public NewsState state_news;
	public ServerListState state_serverList;
	public CreateServerState state_createServer;
	public LobbyState state_lobby;
	public LoadingMapState state_loadMap;
	public InGameState state_inGame;
	public ResultsState state_results;
	public ConnectState state_connectToServer;
	public MapEditState state_mapEdit;
	public CreditsState state_credits;
	
	
	public bool dedicatedServer = false;
	public VersionInfo versionInfoPrefab;
	public NetPlayer netPlayerPrefab;
	public Server serverPrefab;
	
	public string serverNameTxt = string.Empty;
	public string myCountry = string.Empty;

	public SafeFloat countdown = new SafeFloat(0);
	/// <summary>
	/// Stays at zero ticks unless set elsewhere; its ToString goes into the master server data
	/// string.
	/// </summary>
	public System.DateTime startMatchTime = new System.DateTime(0);
	
	public Texture2D whiteTex;
	
	// local
	public string connectedServerName = "NoName";
	
	public Match match;
	
	public GameMode gameMode = null;
	
	/// <summary>
	/// When true, Server_start calls Network.InitializeSecurity before InitializeServer.
	/// </summary>
	public bool useSecurity = false;
			
	/// <summary>
	/// Both counters start at -1 and are reset to 0 when a server is initialized or a connection is
	/// made.
	/// </summary>
	public SafeInt _nWin_thieves = new SafeInt(-1);
	public SafeInt _nWin_guards = new SafeInt(-1);
	
	/// <summary>
	/// The 600 initializer lasts only until Awake, which replaces it with Config.autoQuitTime;
	/// Server_start resets it to that value again.
	/// </summary>
	public SafeFloat autoQuitCountdown = new SafeFloat(600);
	
	public List<MapInfo> mapList = new List<MapInfo>();
	public List<GameModeInfo> gameModes = new List<GameModeInfo>();
		
	public string blueTeamLabel = "Blue";
	public string redTeamLabel = "Red";
				
	// -----------------------------------
	public MapInfo currentMap
	{
		get {
			// Indexes mapList with the match's selected index, so an index outside mapList raises
			// ArgumentOutOfRangeException; setCurrentMapByID is what sets that index by level
			// name.
			return mapList[match.selectedMapIndex];
		}
	}
		
	public int nWin_thievesTeam
	{
		get {
			return _nWin_thieves.val;
		}
		set {
			_nWin_thieves.val = value;
		}
	}
	public int nWin_guardsTeam
	{
		get {
			return _nWin_guards.val;
		}
		set {
			_nWin_guards.val = value;
		}
	}
	
	// -----------------------------------
	void Awake(){
		instance = this;
		autoQuitCountdown = new SafeFloat(Config.autoQuitTime.val);
		
		// Update overwrites this every frame (15 in game, 3 otherwise), so it only holds until the
		// first Update.
		Network.sendRate = 15;
		
		MasterServer.dedicatedServer = dedicatedServer;
		
		if (dedicatedServer == false){
			// Only interactive clients restore the last server name; a dedicated server keeps the
			// serialized serverNameTxt, which Start passes to Server_start.
			serverNameTxt = PlayerPrefs.GetString("serverName", string.Empty);
		}
		
		// First transition: currentState is still null, so no exit message is sent and HWCheck
		// receives OnEnterState with an empty string.
		useState("HWCheck");
	}
	
	/// <summary>
	/// Names are matched case-sensitively ("InGame" but "lobby"). An unknown name only logs,
	/// leaving currentState unchanged, so that screen is deactivated and then reactivated with its
	/// own name as the previous state.
	/// </summary>
	public void useState(string stateName) {
		MonoBehaviour leavingFrom = currentState;
		
		// find and set the state
		if (stateName == "HWCheck") {
			currentState = state_hwCheck;
		} else if (stateName == "login") {
			currentState = state_login;
		} else if (stateName == "register") {
			currentState = state_register;
		} else if (stateName == "news") {
			currentState = state_news;
		} else if (stateName == "serverList") {
			// Asking for serverList or loadMap while already there returns before any exit or
			// enter message; other names re-run exit and enter even when the target is the current
			// screen.
			if (currentState is ServerListState){
				return;
			}
			currentState = state_serverList;
		} else if (stateName == "createServer") {
			currentState = state_createServer;
		} else if (stateName == "lobby") {
			currentState = state_lobby;
		} else if (stateName == "loadMap") {
			if (currentState is LoadingMapState){
				return;
			}
			currentState = state_loadMap;
		} else if (stateName == "InGame") {
			currentState = state_inGame;
		} else if (stateName == "results") {
			currentState = state_results;
		} else if (stateName == "connect") {
			currentState = state_connectToServer;
		} else if (stateName == "mapedit") {
			currentState = state_mapEdit;
		} else if (stateName == "credits") {
			currentState = state_credits;
		} else {
			Debug.LogError("Unknown state: " + stateName);
		}
		
		if (leavingFrom != null) {
			Debug.LogWarning("Exiting state " + leavingFrom.name);
			
			// Only logs; the exit message and deactivation still follow.
			if (!leavingFrom.enabled){
				Debug.LogError("state is not enabled: " + leavingFrom.name);
			}
			
			// call its OnExitState() method
			leavingFrom.gameObject.SendMessage("OnExitState", stateName, SendMessageOptions.DontRequireReceiver);
			// *** disable + activeSelf = false is technically all that's needed when 
			// *** switching between states(scenes, levels)
			leavingFrom.gameObject.SetActive(false);
		}
		
		if (currentState != null) {
			Debug.LogWarning("Entering state " + currentState.name);
			
			// The object is activated before OnEnterState is sent; the handler receives the
			// previous screen's name, or an empty string on the first switch.
			currentState.gameObject.SetActive(true);
			
			string leavingFromStr = string.Empty;
			if (leavingFrom != null){
				leavingFromStr = leavingFrom.name;
			}
			
			currentState.gameObject.SendMessage("OnEnterState", leavingFromStr, SendMessageOptions.DontRequireReceiver);
		}
	}
	
	// --------------------------------------
	void OnEnable(){
		instance = this;
	
		// The check loop runs every 5 seconds but only acts while this peer is the server.
		StartCoroutine(checkForErrors());
		
		MasterServer.updateRate = 2;
		
		if (dedicatedServer){
			// Each dedicated instance picks a port 0..99 above the base, so several can run on one
			// machine; with the default base 5780 the port is 5780..5879.
			Config.serverPort += Random.Range(0, 100);
			
			// Dedicated servers cap rendering at 30 fps; clients use vsync instead.
			Application.targetFrameRate = 30;
			
			// Open port
			UPnP upnp = new UPnP();
			upnp.OpenFirewallPort(Config.serverPort);
			
			// update master server info
			MasterServer.ipAddress = "203.0.113.10";
			MasterServer.port = 23466;
		} else {
			QualitySettings.vSyncCount = 1;
		}
		
		// A new Mode_GaT is created and initialized with the current match on each enable.
		gameMode = new Mode_GaT();
		gameMode.onInit(instance.match);
	}
	
	void Start(){
		if (dedicatedServer){
			// Dedicated servers host at once with no password, under the serialized name, since
			// Awake skipped PlayerPrefs for them.
			Server_start(serverNameTxt, string.Empty);
		}
	}
	
	/// <summary>
	/// Called after InitializeServer succeeds. It resets the win counts and spawns the networked
	/// Server in group 0, and on a non-dedicated host it also runs the client join path, so the
	/// host gets its own NetPlayer.
	/// </summary>
	void OnServerInitialized(){
		Debug.Log("[GS] initialized and ready");
		
		nWin_guardsTeam = 0;
		nWin_thievesTeam = 0;
		
		Network.Instantiate(serverPrefab, Vector3.zero, Quaternion.identity, 0);
		
		if (!dedicatedServer){
			OnConnectedToServer();
		}
	}
	
	void OnMasterServerEvent(MasterServerEvent ev){
		// Host list arrivals are expected and not logged; every other master server event is
		// logged as a warning.
		if (ev == MasterServerEvent.HostListReceived) {
		} else {
			Debug.LogWarning("[MASTER SERVER EVENT] " + ev);
		}
    }
	
	void OnFailedToConnectToMasterServer(NetworkConnectionError info){
        Debug.LogError(string.Format("Could not connect to master server {0}:{1}. {2}", MasterServer.ipAddress, MasterServer.port, info));
		NetworkGame.instance.showError("Error: Could not connect to master server\n" + info);
		useState("news");
		quitServer();
    }
	
	void OnConnectedToServer(){
		Debug.Log("[GS] Connected to server");
		
		nWin_guardsTeam = 0;
		nWin_thievesTeam = 0;
		
		Debug.Log("[GS] Creating local NetPlayer");
		// The local NetPlayer spawns far off the map at (-1000, 0, -1000).
		Vector3 offMapPos = new Vector3(-1000, 0, -1000);
		Network.Instantiate(netPlayerPrefab, offMapPos, Quaternion.identity, 0);
	}
	
	void OnFailedToConnect(NetworkConnectionError error){
		Debug.LogError("[GS] OnFailedToConnect: " + error);
		
	    if (Network.isServer) {
	        
	    }
	    else {
			
	        // A password error gets its own message only on the connect screen; everywhere else
	        // the raw error text is shown.
	        if (currentState == state_connectToServer && error == NetworkConnectionError.InvalidPassword){
				NetworkGame.instance.showError("Wrong server password");
			} else {
				NetworkGame.instance.showError("Error: " + error);
			}
	    
	        // A failed client connection returns to the server list.
	        if (!Network.isServer) {
	            useState("serverList");
	        }
	    }
	}
	
	void OnDisconnectedFromServer(NetworkDisconnection info){
		Debug.Log("[GS] Disconnected from server " + info);
		
		// On the host, a disconnect only destroys the Server object; players and the scene are
		// left as they are.
		if (Network.isServer) {
	        Debug.Log("[GS] Local server connection disconnected. " + info);
	        Destroy(Server._instance.gameObject);
	    }
	    else {
	        // Only LostConnection is reported as an error; a normal disconnect is just logged.
	        if (info == NetworkDisconnection.LostConnection){
				Debug.LogWarning("[GS] Lost connection to the server. " + info);
				NetworkGame.instance.showError("Error: " + info);
	        } else {
		        Debug.LogWarning("[GS] Successfully disconnected from the server. " + info);
	        }
	        	        
	        destroyAllNetPlayers();
	        
	        if (Server._instance != null){
				Destroy(Server._instance.gameObject);
			}
	                
	        // Loading the empty scene drops the map objects on the client.
	        Application.LoadLevel("_empty");
	    }
	    
	    
	    Debug.Log("current state: " + currentState);
	    
	    // return to serverlist/news
	    if (currentState == state_lobby || currentState == state_inGame || currentState == state_results){ 	        
	        NetworkGame.instance.showError("Lost server connection.");
			useState("serverList");
		}
	    
	}
	
	// --------------------------------------
	void Update(){
		if (currentState == state_lobby){
		}
		
		// Sends 15 updates per second during play and 3 elsewhere, which cuts traffic in the lobby
		// and menus.
		if (currentState == state_inGame){
			Network.sendRate = 15;
		} else {
			Network.sendRate = 3;
		}
	}
	
	// --------------------------------------
	void OnGUI(){
		// The status panel is drawn only on dedicated servers, over a dark grey full-screen fill
		// tinted from whiteTex.
		if (!dedicatedServer){
			return;
		}
		
		Rect bg = new Rect(0, 0, Screen.width, Screen.height);
		GUI.color = new Color(0.2f, 0.2f, 0.2f);
		GUI.DrawTexture(bg, whiteTex);
		GUI.color = Color.white;
		
		GUILayout.Label(string.Format("<b>Server port: {0}</b>", Config.serverPort));
		GUILayout.Label(string.Format("<b>Game state: {0}</b>", currentState.ToString()));
		GUILayout.Space(20);
		GUILayout.Label(string.Format("<b>Loaded level: {0}</b>", Application.loadedLevelName));
		GUILayout.Space(20);
		GUILayout.Label(string.Format("<b>Max connections: {0}</b>", Network.maxConnections));
		GUILayout.Space(20);
		GUILayout.Label(string.Format("<b>Countdown: {0}</b>", countdown.val));
		GUILayout.Space(20);
		GUILayout.Label("<b>Connected players</b>");
		foreach(NetPlayer np in NetPlayer.players){
			// {0:000} pads the ping to three digits, so 7 shows as 007ms.
			GUILayout.Label(string.Format("{0:000}ms - {1} - {2} - Team: {3} - Level loaded: {4} - HP:{5} - Err:{6}", np.ping, np.profile.username, np.isReady?"Ready":"Not ready", np.team, np.isLevelLoaded, np.hp, np.nErrors));
			foreach(InteractiveObjectTarget target in np.stolenObjects){
				GUILayout.Label(string.Format("\t stolen: {0}", target.param1));
			}
		}
	}
	
	// main server
	public void registerServer(bool inGame){
		if (!Network.isServer){
			return;
		}
		
		string data = string.Format("r{0}|{1}", versionInfoPrefab.revisionNumber, startMatchTime.ToString());
		data += dedicatedServer ? "|D" : "|H" ;
		data += "|" + myCountry;
		data += inGame ? "|G" : "|L";
		data += "|" + match.maxNumConnections.val;
		data += "|" + (int)GetComponent<NATConnectionTest>().connectionTestResult;
		
		Debug.Log("MasterServer update: " + data);
		// Host lists must be requested with the same Config.serverID type string.
		MasterServer.RegisterHost(Config.serverID, serverNameTxt, data);
	}
	
	// main server
	public void Server_start(string serverName, string serverPwd){
		Debug.Log("[GS] starting server");
		serverNameTxt = serverName;
		
		connectedServerName = serverName;
		
		if (useSecurity){
			Network.InitializeSecurity();
		}
		Network.incomingPassword = serverPwd;
		
		bool useNat = GetComponent<NATConnectionTest>().useNat;
		Network.InitializeServer(match.maxNumConnections.val, Config.serverPort, useNat);
		
		registerServer(false);
		
		autoQuitCountdown.val = Config.autoQuitTime.val;
		
		useState("lobby");
	}
	
	// main server
	public void destroyAllNetPlayers(){
		Debug.LogWarning("destroying all players");
		NetPlayer[] cache = NetPlayer.players.ToArray();
	    foreach(NetPlayer np in cache){
			if (np == null){
				continue;
			}
			Destroy(np.gameObject);
		}
	    NetPlayer.players.Clear();
	}
	
	/// <summary>
	/// Clears the cached hosts before asking for those registered under Config.serverID; the answer
	/// arrives later as a HostListReceived event.
	/// </summary>
	public void updateServerList(){
		MasterServer.ClearHostList();
		MasterServer.RequestHostList(Config.serverID);
	}

	/// <summary>
	/// Full exit to news: unregisters from the master server, disconnects, destroys players and
	/// loads the empty scene.
	/// </summary>
	public void quitServer(){
		MasterServer.UnregisterHost();
		Network.Disconnect();
		
		useState("news");
		
		destroyAllNetPlayers();
		Application.LoadLevel("_empty");
	}
	
	/// <summary>
	/// Like quitServer, but it keeps the master server registration and returns to the server list.
	/// </summary>
	public void leaveServer(){
		Network.Disconnect();
		
		useState("serverList");
		
		destroyAllNetPlayers();
		Application.LoadLevel("_empty");
	}
	
	///////////////////////////////////////////////////////////////////////////////
	// main server
	IEnumerator checkForErrors(){
		while (true){
			
			if (Network.isServer){
				// check for cheaters
				foreach (NetPlayer np in NetPlayer.players){
					// More than 350 errors closes that player's connection. The break allows at
					// most one kick per 5-second pass, since closing a connection can change
					// NetPlayer.players while it is being enumerated.
					if (np.nErrors > 350){
						Debug.LogError(string.Format("Too many errors for {0}", np.profile.username));
						Network.CloseConnection(np.networkView.owner, false);
						break; // modify collection
					}
				}
			}
			yield return new WaitForSeconds(5);
		}
	}
	
	///////////////////////////////////////////////////////////////////////////////
	
	void xmlAppend(XmlDocument doc, XmlElement parent, string name, string val){
		XmlElement el = doc.CreateElement(name);
		el.AppendChild(doc.CreateTextNode(val));
		parent.AppendChild(el);
	}
	
	/// <summary>
	/// Serializes the match info.
	/// </summary>
	/// <returns>
	/// The match info into a XML string.
	/// </returns>
	public string serializeMatchInfo(){
		XmlDocument doc = new XmlDocument();
		XmlElement parentEl = doc.CreateElement("mi");
		doc.AppendChild(parentEl);
		
		if (NetPlayer.myNetPlayer != null){
			xmlAppend(doc, parentEl, "hostUID", NetPlayer.myNetPlayer.profile.uid);
		}
		xmlAppend(doc, parentEl, "mapName", currentMap.levelName);
		xmlAppend(doc, parentEl, "nwg", nWin_guardsTeam.ToString());
		xmlAppend(doc, parentEl, "nwt", nWin_thievesTeam.ToString());
		xmlAppend(doc, parentEl, "lockedTeams", match.opt_lockedTeams?"1":"0");
		xmlAppend(doc, parentEl, "friendlyFire", match.opt_friendlyFire?"1":"0");
		xmlAppend(doc, parentEl, "quadDamage", match.opt_doubleDamage?"1":"0");
		xmlAppend(doc, parentEl, "numConnections", match.maxNumConnections.val.ToString());
		xmlAppend(doc, parentEl, "blueTeamLabel", blueTeamLabel);
		xmlAppend(doc, parentEl, "redTeamLabel", redTeamLabel);
		return doc.InnerXml;
	}
	
	/// <summary>
	/// Deserialize match info from xml
	/// </summary>
	/// <param name="xmlData">
	/// Xml data.
	/// </param>
	public void deserializeMatchInfo(string xmlData){
		XmlDocument doc = new XmlDocument();
		// With no resolver set, LoadXml does not fetch external DTDs or entities named in the
		// data.
		doc.XmlResolver = null;
		doc.LoadXml(xmlData);
				
		// These nodes are required: a missing one makes SelectSingleNode return null, so InnerText
		// throws, and int.Parse throws on non-numeric text. hostUID is not read.
		setCurrentMapByID(doc.SelectSingleNode("/mi/mapName").InnerText);
		nWin_guardsTeam = int.Parse(doc.SelectSingleNode("/mi/nwg").InnerText);
		nWin_thievesTeam = int.Parse(doc.SelectSingleNode("/mi/nwt").InnerText);
		match.opt_lockedTeams = doc.SelectSingleNode("/mi/lockedTeams").InnerText == "1";
		match.opt_friendlyFire = doc.SelectSingleNode("/mi/friendlyFire").InnerText == "1";
		match.maxNumConnections.val = int.Parse(doc.SelectSingleNode("/mi/numConnections").InnerText);
		
		// Team labels and quadDamage are optional and keep their current values when absent; the
		// red label is read only if the blue one is present.
		if (doc.SelectSingleNode("/mi/blueTeamLabel") != null){
			blueTeamLabel = doc.SelectSingleNode("/mi/blueTeamLabel").InnerText;
			redTeamLabel = doc.SelectSingleNode("/mi/redTeamLabel").InnerText;
		}
		
		if (doc.SelectSingleNode("/mi/quadDamage") != null){
			match.opt_doubleDamage = doc.SelectSingleNode("/mi/quadDamage").InnerText == "1";
		}
	}
	
	/// <summary>
	/// Linear search where the first matching levelName wins; with no match, selectedMapIndex keeps
	/// its old value and only an error is logged.
	/// </summary>
	public void setCurrentMapByID(string levelName){		
		for (int i = 0; i < mapList.Count; i++){
			MapInfo m = mapList[i];
			if (m.levelName == levelName){
				match.selectedMapIndex = i;
				return;
			}
		}
		
		Debug.LogError("Error: levelName not found in mapList. " + levelName);
	}
	
}
