/*
 * Runs the networked match flow for a guards-versus-thieves game, acting as the authority on the
 * host and as the message relay between peers. Most public static helpers are what gameplay code
 * calls: on the host they run the matching S_ method directly, and on a client they send it as an
 * RPC to the owner of this object's network view. Each S_ method rejects callers on non-host
 * peers, checks its rule (session token, lobby state, living player, magazine count) and then
 * broadcasts a C_ RPC that each peer applies to its own NetPlayer objects. Update, the connection
 * callbacks and the coroutines move the game through lobby, loadMap, InGame and results, while the
 * static _instance, the _thiefTargets list and the GameState singleton hold the state these steps
 * share.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

public class Server : MonoBehaviour {
  
  
  /// <summary>
  /// Backing field for the lazy _chat property: the first read searches the scene with
  /// FindObjectOfType and later reads reuse it; while no Chat exists the search repeats on every
  /// read and the property returns null.
  /// </summary>
  Chat __chat = null;
  private Chat _chat { get {
    if (__chat == null) {
        __chat = FindObjectOfType(typeof(Chat)) as Chat;
    }
    return __chat;
    }
  }

  /// <summary>
  /// Objects whose action is THIEF_OBJECTIVE, rebuilt by Server_startMatchWhenAllReady on the host
  /// and by C_startLevel on each peer; S_stolen and C_stolen resolve a stolen name against param1
  /// in this list, so a steal handled before a rebuild finds nothing.
  /// </summary>
  private List<InteractiveObjectTarget> _thiefTargets = new List<InteractiveObjectTarget>();
  
  /// <summary>
  /// Set in OnEnable; every static helper reaches the network view and coroutines through it, so
  /// they need an enabled Server, and with several Servers the last one enabled wins.
  /// </summary>
  static public Server _instance = null;
  
  void Awake () {
    // Keeps this object and its network view alive across the Application.LoadLevel calls in
    // Update and C_loadLevel, so RPC routing and _thiefTargets survive a map change.
    DontDestroyOnLoad(this);
  }
  
  void OnEnable() {
    _instance = this;
    Debug.Log("[Server] On enable");    
    // The ping loop restarts on each enable; OnDisable's StopAllCoroutines also ends any
    // sendWelcome or Server_startMatchWhenAllReady still in progress.
    StartCoroutine(sendPingTimes());
  }

  void OnDisable() {
    Debug.Log("[Server] On disable");
    StopAllCoroutines();
  }
  
  
  
  
  void OnPlayerConnected (NetworkPlayer player) {
    if (!Network.isServer)
      return;
    
    Debug.Log("[GS] Player " + player.guid + " connected from " + player.ipAddress + ":" + player.port);

    // Joins are accepted only in the lobby or results screens; in any other state the connection
    // is closed with the disconnect notification flag set.
    if (GameState.instance.currentState != GameState.instance.state_lobby &&
	GameState.instance.currentState != GameState.instance.state_results) {
      Debug.LogError("Connected while not in lobby. Dropping connection!");
      Network.CloseConnection(player, true);
      return;
    }
    
    // The welcome runs as a coroutine because the joining player's NetPlayer may not be
    // instantiated yet; sendWelcome polls until it appears.
    StartCoroutine(sendWelcome(player));
  }


  // ===========================================================================
  // ===========================================================================
  // GAME FLOW

  public static void endMatch(bool guardsWin) {
    Debug.Log("End of match");
    GameState.instance.registerServer(false);
    
    _instance.networkView.RPC("C_showResults", RPCMode.All, guardsWin);    
    _instance.StartCoroutine(_instance._sendResultsToWebServer(guardsWin));
  }

  
  void Update() {

    if (GameState.instance.currentState is InGameState) {
      // Every peer counts the match time down on its own; only the host acts when it expires, and
      // clients report their value through sendSync so S_sync can compare it.
      GameState.instance.countdown.val -= Time.deltaTime;

      if (Network.isServer && GameState.instance.countdown.val < 0) {
	// Timeout lets the game mode react first, then ends the match as a guards win.
	GameState.instance.gameMode.onMatchTimeout();
	endMatch(true);
      }
    }
      
    else if (GameState.instance.currentState is ResultsState) {
      GameState.instance.countdown.val -= Time.deltaTime;
      // C_showResults sets the countdown to 0, so this fires about ten seconds later, leaving time
      // for the web reply handled in _parseMatchResults to be relayed; once useState switches to
      // lobby, this branch no longer runs.
      if (GameState.instance.countdown.val < -10) { // delayata la chiusura, per permettere ai client di scaricare elo!
	
	GameState.instance.useState("lobby");
	Application.LoadLevel("_empty");
	if (!GameState.instance.dedicatedServer) {
	  NetworkGame.instance.useCustomCursor(false);
	}
      }
    }

    
    
    // Dedicated servers start on their own when every player is ready and there are at least
    // Config.minDedicatedServerPlayers of them. For example, with a minimum of 2 and one ready
    // player, the count check keeps allReady false; an empty player list passes the loop but fails
    // the count unless the minimum is 0.
    if (GameState.instance.dedicatedServer && (GameState.instance.currentState is LobbyState)) {
      bool allReady = true;
      
      foreach (NetPlayer np in NetPlayer.players) {
	if (!np.isReady) {
	  allReady = false;
	  break;
	}
      }
      
      if (NetPlayer.players.Count < Config.minDedicatedServerPlayers)
	allReady = false;
      
      if (allReady) {
	Debug.Log("[GS] Tutti pronti");
	// Setting maxConnections to 0 refuses joins during the match; it is restored from
	// match.maxNumConnections when results show or when everyone leaves.
	Network.maxConnections = 0;
	GameState.instance.registerServer(true);
	foreach (NetPlayer np in NetPlayer.players) {
	  // Clearing the loaded flags makes Server_startMatchWhenAllReady wait for a fresh
	  // S_levelLoaded from each player.
	  np.isLevelLoaded = false;
	}	

	GameState.instance.useState("loadMap");		
      }
    }


    
    // A dedicated server left with no players in a match reopens its connection limit, unregisters
    // and drops back to an empty lobby scene.
    if (GameState.instance.dedicatedServer && (GameState.instance.currentState is InGameState) && (NetPlayer.players.Count == 0)) {
      Debug.Log("Non c'e' piu' nessuno connesso, torno alla lobby");
      Network.maxConnections = GameState.instance.match.maxNumConnections.val;
      GameState.instance.registerServer(false);
      GameState.instance.useState("lobby");
      Application.LoadLevel("_empty");
      
    }
  }
  
  
  // ===========================================================================
  // ===========================================================================
  // DISCONNESSIONI
  
  void OnPlayerDisconnected (NetworkPlayer player) {
    // Found by matching the owner of each NetPlayer's view; it stays null when none matches, and
    // onPlayerDisconnected then receives null. sendSystemChatMsg calls serverOnlyMethod, which
    // throws on a non-host peer.
    NetPlayer disconnectedPlayer = null;
    
    foreach (NetPlayer np in NetPlayer.players) {
      if (np.networkView.viewID.owner == player) {
	disconnectedPlayer = np;
	
	sendSystemChatMsg("Player disconnected: " + np.profile.username, true, true);
	break;
      }
    }  

    
    if (Network.isServer) {
      GameState.instance.gameMode.onPlayerDisconnected(disconnectedPlayer);

      // The leaving player may have been the last one still loading, so the start check runs again
      // with the remaining players.
      if (GameState.instance.currentState is LoadingMapState) {
	Debug.LogError("Player disconnected during level load");
	StartCoroutine(Server_startMatchWhenAllReady());
      }
    }
    
    
    // Drops the player's buffered RPCs and network-instantiated objects so later joiners are not
    // sent them.
    Network.RemoveRPCs(player);
    Network.DestroyPlayerObjects(player);
  }

  
  // ===========================================================================
  // ===========================================================================
  // DECORATORI
  
  void serverOnlyMethod() {
    if (!Network.isServer)
      throw new System.Exception("Only server must receive this");
  }

  /// <summary>
  /// Checks the session token handed out in sendWelcome. A token equal to the host's own passes for
  /// any target, so the host can act for anyone; otherwise it must equal np.stok or an exception
  /// aborts the caller. A null np with a non-host token throws when np.stok is read.
  /// </summary>
  void verifyToken(NetPlayer np, int stok) {
    if (!Network.isServer)
      throw new System.Exception("Only server must receive this");
    
    if (Network.isServer && NetPlayer.myNetPlayer != null && NetPlayer.myNetPlayer.stok == stok) // we already verify the the server stok when we receive it!
      return;

    if (stok == np.stok) {
    } else {
      Debug.Log("Invalid token!");
      throw new System.Exception("Invalid stok!");
    }
  }

  /// <summary>
  /// Throws unless the view ID in the message info equals this object's view ID; every C_ handler
  /// calls it before touching state.
  /// </summary>
  void fromServerOnlyMethod(NetworkMessageInfo info) {
    if (info.networkView.viewID != networkView.viewID)
      throw new System.Exception("Can't receive messages from clients");
  }

  // ===========================================================================
  // ===========================================================================
  // UTIL PER LO STATO DI GIOCO
  
  public static void do_useMap(string levelName) {
    if (!Network.isServer)
      return;

    GameState.instance.setCurrentMapByID(levelName);
    do_sendMatchInfo();
  }


  /// <summary>
  /// The host serializes match settings once and each peer, host included, rebuilds them in
  /// C_setMatchInfo.
  /// </summary>
  public static void do_sendMatchInfo() {
    if (!Network.isServer)
      return;
    
    Debug.Log("Sending match info to all");
    
    _instance.networkView.RPC("C_setMatchInfo", RPCMode.All,
			GameState.instance.serializeMatchInfo()
			);
    
  }

  /// <summary>
  /// Announces the kick, tells the target through C_kicked so it can show an error, and only then
  /// closes its connection.
  /// </summary>
  public static void kickPlayer(NetPlayer np) {
    if (!Network.isServer)
      return;
    
    Debug.LogWarning("Kick " + np.profile.username);
    
    _instance.sendSystemChatMsg(string.Format("Admin kicked {0}", np.profile.username), true, true);
      
    _instance.networkView.RPC("C_kicked", np.networkView.owner);
    Network.CloseConnection(np.networkView.owner, true);
  }
	
  /// <summary>
  /// Deaths are decided only on the host; on a client this only logs an error.
  /// </summary>
  static public void death(NetPlayer killer, NetPlayer victim) {
    if (Network.isServer) {
      _instance.S_death(killer, victim);
    } else {
      Debug.LogError("Only server can use this");
    }
  }
  
  static public void doReload(NetPlayer np) {
    if (Network.isServer) {
      _instance.S_doReload(np.networkView.viewID);
    } else {
      _instance.networkView.RPC("S_doReload", _instance.networkView.owner, np.networkView.viewID);
    }
  }

  static public void stolen(NetPlayer sender, string objName) {
    if (Network.isServer) {
      _instance.S_stolen(sender.networkView.viewID, objName);
    } else {
      _instance.networkView.RPC("S_stolen", _instance.networkView.owner, sender.networkView.viewID, objName);
    }
  }

  static public void thiefEscape(NetPlayer sender) {
    if (Network.isServer) {
      _instance.S_thiefEscape(sender.networkView.viewID);
    }
    else {
      _instance.networkView.RPC("S_thiefEscape", _instance.networkView.owner, sender.networkView.viewID);
    }
  }
  
  
  /// <summary>
  /// Counts players whose team equals the argument; returns 0 when nobody is on that team.
  /// </summary>
  static public int countTeammates(int team) {
    int res = 0;
    
    foreach (NetPlayer np in NetPlayer.players) {
      if (np.team == team)
	res++;
    }
    
    return res;
  }
  
  /// <summary>
  /// The caller always sends its own token with the target's view ID, so verifyToken on the host
  /// accepts the change only when the target is the caller or the caller is the host. The lobby
  /// check here avoids sending a request the host would refuse; myNetPlayer is read before it and
  /// must not be null.
  /// </summary>
  static public void setTeam(NetPlayer targetPlayer, int team) {
    int mystok = NetPlayer.myNetPlayer.stok;
    
    if (!(GameState.instance.currentState is LobbyState))
      return;

    if (Network.isServer) {
      _instance.S_setTeam(targetPlayer.networkView.viewID, mystok, team);
    } else {
      _instance.networkView.RPC("S_setTeam", _instance.networkView.owner, targetPlayer.networkView.viewID, mystok, team);
    }
	
  }
  
  /// <summary>
  /// Same token rule as setTeam; the host limits class changes to the lobby.
  /// </summary>
  static public void setClassIndex(NetPlayer sender, int index) {
    int mystok = NetPlayer.myNetPlayer.stok;

    if (Network.isServer) {
      _instance.S_setClassIndex(sender.networkView.viewID, mystok, index);
    } else {
      _instance.networkView.RPC("S_setClassIndex", _instance.networkView.owner, sender.networkView.viewID, mystok, index);
    }
  }

  /// <summary>
  /// Same token rule as setTeam; readiness may change in any state.
  /// </summary>
  static public void setReady(NetPlayer sender, bool ready) {
    int mystok = NetPlayer.myNetPlayer.stok;
    
    if (Network.isServer) {
      _instance.S_setReady(sender.networkView.viewID, mystok, ready);
    } else {
      _instance.networkView.RPC("S_setReady", _instance.networkView.owner, sender.networkView.viewID, mystok, ready);
    }
  }

  /// <summary>
  /// No token is sent; the host refuses the change only for a dead player.
  /// </summary>
  static public void setLightOn(NetPlayer sender, bool enabled) {

    if (Network.isServer) {
      _instance.S_setLightOn(sender.networkView.viewID, enabled);
    } else {
      _instance.networkView.RPC("S_setLightOn", _instance.networkView.owner, sender.networkView.viewID, enabled);
    }

  }


  /// <summary>
  /// Always reports the local player, not a chosen sender.
  /// </summary>
  static public void noBulletsSnd() {
    
    if (Network.isServer) {
      _instance.S_noBulletSnd(NetPlayer.myNetPlayer.networkView.viewID);
    } else {
      _instance.networkView.RPC("S_noBulletSnd", _instance.networkView.owner, NetPlayer.myNetPlayer.networkView.viewID);
    }
  }

  

  
  /// <summary>
  /// The null checks only log, so a null sender still throws at sender.networkView below; the host
  /// relays the serialized public profile without parsing it.
  /// </summary>
  static public void setProfileInfo(NetPlayer sender, UserProfile profile) {
    int mystok = NetPlayer.myNetPlayer.stok;

    if (sender == null)
      Debug.LogError("Sender is null!");
    
    if (profile == null)
      Debug.LogError("Profile is null!");


    
    if (Network.isServer) {
	_instance.S_setProfile(sender.networkView.viewID, mystok,
			       sender.profile.serializePublicXML());
    } else {
      _instance.networkView.RPC("S_setProfile", _instance.networkView.owner,
				sender.networkView.viewID, mystok,
				sender.profile.serializePublicXML());

    }
  }
  
  /// <summary>
  /// The host filters, trims and routes the text in S_chatMsg; nothing is added to the local chat
  /// here.
  /// </summary>
  static public void sendChatMsg(NetPlayer sender, string msg, bool teamOnly) {
    int mystok = NetPlayer.myNetPlayer.stok;
    
    if (Network.isServer) {
      _instance.S_chatMsg(sender.networkView.viewID, mystok, msg, teamOnly);
    } else {
      _instance.networkView.RPC("S_chatMsg", _instance.networkView.owner, sender.networkView.viewID, mystok, msg, teamOnly);
    }
  }
  
  static public void levelLoaded(NetPlayer sender) {
    if (Network.isServer) {
      _instance.S_levelLoaded(sender.networkView.viewID);
    } else {
      _instance.networkView.RPC("S_levelLoaded", _instance.networkView.owner, sender.networkView.viewID);
    }
  }

  
  /// <summary>
  /// Shot effects for others appear only when C_shotEnv comes back, after the host's magazine
  /// check.
  /// </summary>
  static public void shotEnv(NetPlayer shooter, Vector3 shotHitPos) {
    if (Network.isServer) {
      _instance.S_shotEnv(shooter.networkView.viewID, shotHitPos);
    } else {
      _instance.networkView.RPC("S_shotEnv", _instance.networkView.owner, shooter.networkView.viewID, shotHitPos);
    }
  }

  /// <summary>
  /// The stab is drawn locally at once; C_stabEnv skips the owner, so it is not drawn twice.
  /// </summary>
  static public void stabEnv(NetPlayer killer, Vector3 stabDir) {
    killer.showPlayerStab(killer, null, stabDir);
    
    if (Network.isServer) {
      _instance.S_stabEnv(killer.networkView.viewID, stabDir);
    }
    else {
      _instance.networkView.RPC("S_stabEnv", _instance.networkView.owner, killer.networkView.viewID, stabDir);
    }
  }

  /// <summary>
  /// Drawn locally at once like stabEnv; the host decides damage and C_stabPlayer skips the owner.
  /// </summary>
  static public void stabPlayer(NetPlayer killer, NetPlayer victim, Vector3 shotHitPos) {
    killer.showPlayerStab(killer, victim, shotHitPos);
    
    if (Network.isServer) {
      _instance.S_stabPlayer(killer.networkView.viewID, victim.networkView.viewID, shotHitPos);
    } else {
      _instance.networkView.RPC("S_stabPlayer", _instance.networkView.owner, killer.networkView.viewID, victim.networkView.viewID, shotHitPos);
    }
  }

  static public void shotPlayer(NetPlayer killer, NetPlayer victim, Vector3 shotHitPos) {

    if (Network.isServer) {
      _instance.S_shotPlayer(killer.networkView.viewID, victim.networkView.viewID, shotHitPos);
    } else {
      _instance.networkView.RPC("S_shotPlayer", _instance.networkView.owner, killer.networkView.viewID, victim.networkView.viewID, shotHitPos);
    }
  }
  
  /// <summary>
  /// Only the object's id travels; the host and other peers resolve it through
  /// InteractiveObjectManager.find.
  /// </summary>
  static public void useObject(NetPlayer player, InteractiveObject obj) {
    if (Network.isServer) {
      _instance.S_useObj(player.networkView.viewID, obj.id);
    } else {
      _instance.networkView.RPC("S_useObj", _instance.networkView.owner, player.networkView.viewID, obj.id);
    }
  }

  /// <summary>
  /// Clients only: reports the local countdown so S_sync can compare it with the host's.
  /// </summary>
  public static void sendSync() {
    if (Network.isServer)
      return;

    NetPlayer np = NetPlayer.myNetPlayer;
    _instance.networkView.RPC("S_sync", _instance.networkView.owner, np.networkView.viewID, np.stok, GameState.instance.countdown.val);
  }

  
  // ===========================================================================
  // ===========================================================================
  // SERVER
  
  public void S_death(NetPlayer killer, NetPlayer victim) {
    serverOnlyMethod();

    killer.kills++;
    victim.deaths++;
    
    broadcastPlayerStatsUpdate();

    GameState.instance.gameMode.onPlayerDeath(killer, victim);

    networkView.RPC("C_death", RPCMode.All, killer.networkView.viewID, victim.networkView.viewID);
  }

  /// <summary>
  /// difference is host value minus client value. Example: host 100 and client 85 gives 15, above
  /// 10, so the client is kicked; client 95 gives 5 and is kept; a client with a higher value gives
  /// a negative difference and is never kicked.
  /// </summary>
  [RPC]
  public void S_sync(NetworkViewID viewID, int stok, float countdown) {
    serverOnlyMethod();

    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    verifyToken(np, stok);

    float ourCountdown = GameState.instance.countdown.val;

    float difference = ourCountdown - countdown;

    if (difference > 10) {
      networkView.RPC("C_kicked", np.networkView.owner);
      Network.CloseConnection(np.networkView.owner, true);
    }
  }
  
  /// <summary>
  /// The escape counts only if the player holds an object whose param1 equals the current objective
  /// name; otherwise nothing happens. The name appears in the chat line before being cleared, and
  /// the match then ends as a thieves win.
  /// </summary>
  [RPC]
  public void S_thiefEscape(NetworkViewID viewID) {
    serverOnlyMethod();

    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    
    bool hasObjective = false;
    foreach (InteractiveObjectTarget stolenObj in np.stolenObjects) {
      if (stolenObj.param1 == GameState.instance.match.thiefObjectiveName) {
	hasObjective = true;
	break;
      }
    }

    if (!hasObjective) {
      return;
    }
    
    GameState.instance.nWin_thievesTeam++;
    broadcastPlayerStatsUpdate();
    
    sendSystemChatMsg(string.Format("<color={0}>{1}</color> escaped with the {2}", Config.color_red_team, np.profile.username, GameState.instance.match.thiefObjectiveName), true, true);

    GameState.instance.match.thiefObjectiveName = string.Empty;

    endMatch(false);
  }

  /// <summary>
  /// Sends one C_updateStats per player to everyone, so with N players this is N broadcasts.
  /// </summary>
  public void broadcastPlayerStatsUpdate() {
    serverOnlyMethod();
    
    foreach (NetPlayer np in NetPlayer.players) {
      networkView.RPC("C_updateStats", RPCMode.All, np.networkView.viewID, np.deaths, np.kills, np.profile.level);
    }
  }
  
  /// <summary>
  /// The magazine counter counts shots fired: S_shotEnv and S_shotPlayer raise it and compare it
  /// with bulletsPerMagazine, so 0 here means a full magazine.
  /// </summary>
  [RPC]
  public void S_doReload(NetworkViewID viewID) {
    serverOnlyMethod();
    
    NetPlayer np = NetPlayer.findNetPlayer(viewID);    
    np.nShotsLeftInMagazine.val = 0;
    
    networkView.RPC("C_doReload", RPCMode.All, viewID);
    
  }
  

  /// <summary>
  /// Dead players cannot steal. The game mode hook runs before the lookup, so it runs even for an
  /// unknown name. The host's own list is updated here; C_stolen goes only to the thief's owner,
  /// and only when that is not the host, so no other peer learns what was taken. Thieves see the
  /// object name, guards only that something was stolen.
  /// </summary>
  [RPC]
  public void S_stolen(NetworkViewID viewID, string objID) {
    serverOnlyMethod();

    NetPlayer np = NetPlayer.findNetPlayer(viewID);

    if (np.hp <= 0) {
      Debug.LogError("Furto col morto");
      return;
    }
    
    GameState.instance.gameMode.onObjectStolen(np, objID);
    Debug.Log(string.Format("{0} stole the {1}", np.profile.username, objID));
    
    bool found = false;
    foreach (InteractiveObjectTarget target in _thiefTargets) {
      if (target.param1 == objID) {
	Debug.Log(string.Format("Oggetto rubato: {0}", target.param1));
	
	np.stolenObjects.Add(target);
	found = true;
	break;
      }
    }
    
    if (!found) {
      Debug.LogError("Cannot find the object " + objID);
    }

    if (!np.networkView.isMine) {
      networkView.RPC("C_stolen", np.networkView.owner, np.networkView.viewID, objID);
    }
    
    sendSystemChatMsg(string.Format("<color={0}>{1}</color> stole the {2}", Config.color_red_team, np.profile.username, objID), true, false);
    sendSystemChatMsg(string.Format("<color={0}>{1}</color> stole something", Config.color_red_team, np.profile.username), false, true);
  }
  
  
  /// <summary>
  /// Messages containing any of the listed tag fragments are dropped. The rest lose line breaks and
  /// surrounding spaces and are cut to 128 characters: a 200-character message keeps its first 128
  /// and adds one to the sender's nErrors. Team messages go to each teammate, with the host's own
  /// player written straight to its chat; other messages go to everyone.
  /// </summary>
  [RPC]
  void S_chatMsg(NetworkViewID senderID, int stok, string msg, bool teamOnly) {
    serverOnlyMethod();
    
    NetPlayer sender = NetPlayer.findNetPlayer(senderID);
    
    verifyToken(sender, stok);

    if (msg.IndexOf("color>") >= 0) {
      return;
    }
    if (msg.IndexOf("size>") >= 0) {
      return;
    }
    if (msg.IndexOf("<i>") >= 0) {
      return;
    }
    if (msg.IndexOf("</i>") >= 0) {
      return;
    }
    if (msg.IndexOf("<b>") >= 0) {
      return;
    }
    if (msg.IndexOf("</b>") >= 0) {
      return;
    }
      
    
    
    // cleanup msg
    msg = msg.Replace("\n", string.Empty);
    msg = msg.Replace("\r", string.Empty);
    msg = msg.Trim();

    if (msg.Length > 128) {
      Debug.LogError("Chat message too long");
      sender.nErrors++;
      msg = msg.Substring(0, 128);
    }
    
    if (teamOnly) {
      foreach (NetPlayer np in NetPlayer.players) {
	if (np.team == sender.team) {
	  if (np == NetPlayer.myNetPlayer) {
	    _chat.addLine(sender.team, sender != null ? sender.profile.username : "Anonymous", msg, teamOnly);
	  } else {
	    networkView.RPC("C_chatMsg", np.networkView.owner, senderID, msg, teamOnly);
	  }
	}
      }
    } else {
      networkView.RPC("C_chatMsg", RPCMode.All, senderID, msg, teamOnly);
    }
  }


  /// <summary>
  /// A request for the team the player already has is dropped without a broadcast; C_setTeam
  /// applies the change on every peer, the owner included.
  /// </summary>
  [RPC]
  void S_setTeam(NetworkViewID targetID, int stok, int team) {
    serverOnlyMethod();

    NetPlayer targetPlayer = NetPlayer.findNetPlayer(targetID);
    verifyToken(targetPlayer, stok);
    
    if (!(GameState.instance.currentState is LobbyState)) {
      Debug.LogError("Can't change teams while not in lobby!");
      return;
    }
    
    if (targetPlayer.team == team) {
      return;
    }
    
    // propaga
    networkView.RPC("C_setTeam", RPCMode.All, targetID, team);
  }

  /// <summary>
  /// C_setReady skips the owner's own view, so the owner keeps whatever it set locally while other
  /// peers, including a dedicated server's Update, see the new value.
  /// </summary>
  [RPC]
  void S_setReady(NetworkViewID targetID, int stok, bool ready) {
    serverOnlyMethod();
    
    NetPlayer targetPlayer = NetPlayer.findNetPlayer(targetID);
    verifyToken(targetPlayer, stok);

        
    // propaga
    networkView.RPC("C_setReady", RPCMode.All, targetID, ready);
  }
  

  [RPC]
  void S_setClassIndex(NetworkViewID viewID, int stok, int classIndex) {
    serverOnlyMethod();

    NetPlayer targetPlayer = NetPlayer.findNetPlayer(viewID);
    verifyToken(targetPlayer, stok);

    if (!(GameState.instance.currentState is LobbyState)) {
      Debug.LogError("Posso cambiare la classe solo dentro la lobby");
      return;
    }
    // propaga
    networkView.RPC("C_setClassIndex", RPCMode.All, viewID, classIndex);
  }
  
  /// <summary>
  /// No checks: the host only relays the sound to the other peers.
  /// </summary>
  [RPC]
  void S_noBulletSnd(NetworkViewID viewID) {
    serverOnlyMethod();

    networkView.RPC("C_noBulletSnd", RPCMode.All, viewID);
  }


  /// <summary>
  /// A dead player's light request is dropped here, and receivers check hp again in C_setLightOn.
  /// </summary>
  [RPC]
  void S_setLightOn(NetworkViewID viewID, bool enabled) {
    serverOnlyMethod();

    NetPlayer np = NetPlayer.findNetPlayer(viewID);

    if (np.hp <= 0) {
      Debug.LogWarning("[Set lights] Player is dead - cheater?");
      return;
    }
    
    // propaga
    networkView.RPC("C_setLightOn", RPCMode.All, viewID, enabled);
  }

  
  /// <summary>
  /// The XML is relayed unparsed; each peer deserializes it in C_setProfile. sendWelcome also calls
  /// this directly with each player's own token, which passes verifyToken.
  /// </summary>
  [RPC]
  void S_setProfile(NetworkViewID senderID, int stok, string xmlData) {
    serverOnlyMethod();

    
    NetPlayer sender = NetPlayer.findNetPlayer(senderID);
    verifyToken(sender, stok);
    
    networkView.RPC("C_setProfile", RPCMode.All, senderID, xmlData);
  }
  
  /// <summary>
  /// Each loaded report triggers a start attempt; only the attempt made once every player is loaded
  /// gets past the check in Server_startMatchWhenAllReady.
  /// </summary>
  [RPC]
  void S_levelLoaded(NetworkViewID senderId) {
    serverOnlyMethod();

    NetPlayer np = NetPlayer.findNetPlayer(senderId);
    np.isLevelLoaded = true;

    Debug.Log("[S_levelLoaded] level loaded by " +np.profile.username);
    
    StartCoroutine(Server_startMatchWhenAllReady());
  }

  [RPC]
  void S_stabEnv(NetworkViewID killerID, Vector3 stabDir) {
    serverOnlyMethod();
    
    NetPlayer killer = NetPlayer.findNetPlayer(killerID);
    
    if (killer.hp <= 0) {
      Debug.LogWarning("[stab env] Killer is dead - cheater?");
      return;
    }

    GameState.instance.gameMode.onStabEnv(killer);
    
    networkView.RPC("C_stabEnv", RPCMode.All, killerID, stabDir);
  }
  
  /// <summary>
  /// The stab is broadcast before damage is decided, so all peers see it even when friendly fire is
  /// off. Damage depends on the distance between the two actors and is doubled by opt_doubleDamage,
  /// then clamped at 0: hp 100 with damage 30 doubled gives 40, hp 20 with 30 gives 0. The
  /// victim-already-dead check above keeps death() from running twice for one victim.
  /// </summary>
  [RPC]
  void S_stabPlayer(NetworkViewID killerID, NetworkViewID victimID,  Vector3 bulletHitPos) {
    serverOnlyMethod();

    NetPlayer killer = NetPlayer.findNetPlayer(killerID);
    NetPlayer victim = NetPlayer.findNetPlayer(victimID);


    if (killer.hp <= 0) {
      Debug.LogWarning("[stab player] Killer is dead - cheater?");
      return;
    }
    if (victim.hp <= 0) {
      Debug.LogWarning("Victim was already dead: " + victim.profile.username);
      return;
    }
    
    networkView.RPC("C_stabPlayer", RPCMode.All, killerID, victimID, bulletHitPos);

    if (GameState.instance.match.opt_friendlyFire || killer.team != victim.team) {
      float dist = Vector3.Distance(killer.actor.transform.position, victim.actor.transform.position);
      float weapDamage = killer.getWeaponDamage(dist);
    
      if (GameState.instance.match.opt_doubleDamage) {
	victim.hp = Mathf.Max(0, victim.hp - weapDamage*2);
      } else {
	victim.hp = Mathf.Max(0, victim.hp - weapDamage);
      }
    
      networkView.RPC("C_newHP", RPCMode.All, victimID, victim.hp);
    }

    
    GameState.instance.gameMode.onStabPlayer(killer, victim);
    
    if (victim.hp <= 0) {
      // PLAYER DEAD!

      death(killer, victim);
    }
  }

  /// <summary>
  /// onShotEnv runs before the magazine check, so it also sees rejected shots. The host's own
  /// player's counter is not raised here. With bulletsPerMagazine 6 the seventh shot makes the
  /// counter 7, which is above 6, so the shot is dropped and nErrors grows; a value of 0 turns the
  /// limit off.
  /// </summary>
  [RPC]
  void S_shotEnv(NetworkViewID shooterID, Vector3 bulletHitPos) {
    serverOnlyMethod();

    NetPlayer shooter = NetPlayer.findNetPlayer(shooterID);
    
    if (shooter.hp <= 0) {
      Debug.LogWarning("[Shot env] shooter is dead - cheater?");
      return;
    }
    
    GameState.instance.gameMode.onShotEnv(shooter);

    if (!shooterID.isMine)
      shooter.nShotsLeftInMagazine.val++;
    
    if (shooter.bulletsPerMagazine > 0 && shooter.nShotsLeftInMagazine.val > shooter.bulletsPerMagazine) {
      Debug.Log(string.Format("Out of bullets! {0}/{1}", shooter.nShotsLeftInMagazine.val, shooter.bulletsPerMagazine));
      
      shooter.nErrors++;
      return;
    }
    
    
    networkView.RPC("C_shotEnv", RPCMode.All, shooterID, bulletHitPos);
  }

  
  /// <summary>
  /// Unlike S_shotEnv, the magazine check comes before onShotPlayer, so rejected shots never reach
  /// the game mode. Damage follows the same friendly-fire, distance and double-damage rules as
  /// S_stabPlayer.
  /// </summary>
  [RPC]
  void S_shotPlayer(NetworkViewID killerID, NetworkViewID victimID,  Vector3 bulletHitPos) {
    serverOnlyMethod();

    NetPlayer killer = NetPlayer.findNetPlayer(killerID);
    NetPlayer victim = NetPlayer.findNetPlayer(victimID);


    if (killer.hp <= 0) {
      Debug.LogWarning("[shot player] Killer is dead - cheater?");
      return;
    }
    if (victim.hp <= 0) {
      Debug.Log("Victim was already dead: " + victim.profile.username);
      return;
    }

    if (!killerID.isMine)
      killer.nShotsLeftInMagazine.val++;

    if (killer.bulletsPerMagazine > 0 && killer.nShotsLeftInMagazine.val > killer.bulletsPerMagazine) {
      Debug.Log(string.Format("Out of bullets! {0}/{1}", killer.nShotsLeftInMagazine.val, killer.bulletsPerMagazine));
      
      killer.nErrors++;
      return;
    }
    
    
    GameState.instance.gameMode.onShotPlayer(killer, victim);
    
    networkView.RPC("C_shotPlayer", RPCMode.All, killerID, victimID, bulletHitPos);

    if (GameState.instance.match.opt_friendlyFire || killer.team != victim.team) {
      float dist = Vector3.Distance(killer.actor.transform.position, victim.actor.transform.position);
      float weapDamage = killer.getWeaponDamage(dist);
    
      if (GameState.instance.match.opt_doubleDamage) {
	victim.hp = Mathf.Max(0, victim.hp - weapDamage*2);
      } else {
	victim.hp = Mathf.Max(0, victim.hp - weapDamage);
      }
    
      networkView.RPC("C_newHP", RPCMode.All, victimID, victim.hp);
    }

        
    
    if (victim.hp <= 0) {
      // PLAYER DEAD!

      death(killer, victim);
    }
  }

  /// <summary>
  /// The manager is looked up in the scene on each call; an id missing from the map is logged and
  /// dropped without a broadcast.
  /// </summary>
  [RPC]
  void S_useObj(NetworkViewID viewID, string objID) {
    serverOnlyMethod();

    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    
    if (np.hp <= 0) {
      Debug.LogWarning("[use object] Player is dead: cheater?");
      return;
    }
    
    InteractiveObjectManager iom = FindObjectOfType(typeof(InteractiveObjectManager)) as InteractiveObjectManager;
    InteractiveObject obj = iom.find(objID);
    
    if (obj == null) {
      Debug.Log(string.Format("[S_useObj] Object {0} not found in map", objID));
      return;
    }
    
    networkView.RPC("C_useObj", RPCMode.All, viewID, objID);
  }
  
  

  // ===========================================================================
  // ===========================================================================
  // CLIENT
  
  
  
  [RPC]
  void C_welcome(int stok, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    NetPlayer myPlayer = NetPlayer.myNetPlayer;
    
    if (myPlayer.stok == 0)
      myPlayer.stok = stok;
    else
      Debug.LogError("Stok was already set");
  }


  [RPC]
  void C_setMatchInfo(string xmlData, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    GameState.instance.deserializeMatchInfo(xmlData);
  }
    
  
  /// <summary>
  /// A sender that cannot be found is shown with team -1 as Anonymous.
  /// </summary>
  [RPC]
  void C_chatMsg(NetworkViewID viewID, string msg, bool teamOnly, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    NetPlayer sender = NetPlayer.findNetPlayer(viewID);
 
    _chat.addLine(sender != null ? sender.team : -1, sender != null ? sender.profile.username : "Anonymous", msg, teamOnly);
  }
  
  /// <summary>
  /// Team -1 and an empty name mark the line as a system message.
  /// </summary>
  [RPC]
  void C_sysMsg(string msg, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    _chat.addLine(-1, string.Empty, msg, false);
  }
  
  /// <summary>
  /// The owner already holds its own value, so only other players' views are updated.
  /// </summary>
  [RPC]
  void C_setReady(NetworkViewID viewID, bool ready, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    if (viewID.isMine)
      return;
    
    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    np.isReady = ready;
  }
  
  /// <summary>
  /// Same owner skip as C_setReady.
  /// </summary>
  [RPC]
  void C_setClassIndex(NetworkViewID viewID, int classIndex, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    if (viewID.isMine)
      return;
    
    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    np.classIndex = classIndex;
  }
  
  /// <summary>
  /// The owner is skipped, so the sound always plays on the remote representation.
  /// </summary>
  [RPC]
  void C_noBulletSnd(NetworkViewID viewID, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    if (viewID.isMine)
      return;
    
    NetPlayer np = NetPlayer.findNetPlayer(viewID);

    ActorSFX sfx = np.remotePlayer.GetComponent<ActorSFX>();
    sfx.playNoBullets(false);
  }

  
  /// <summary>
  /// A player has either a local or a remote representation; the light is set on whichever exists.
  /// </summary>
  [RPC]
  void C_setLightOn(NetworkViewID viewID, bool enabled, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    if (viewID.isMine)
      return;

    NetPlayer np = NetPlayer.findNetPlayer(viewID);

    if (np.hp <= 0) {
      Debug.LogWarning("[C_setLightOn] Player is dead: cheater?");
      return;
    }
    
    if (np.localPlayer != null) {
      np.localPlayer.spotlightEnabled = enabled;
    } else {
      np.remotePlayer.spotlightEnabled = enabled;
    }
    
  }
  
  /// <summary>
  /// No owner skip here: the owner's own team changes only when the host's broadcast arrives.
  /// </summary>
  [RPC]
  void C_setTeam(NetworkViewID viewID, int team, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    np.setTeam(team);
  }

  
  /// <summary>
  /// first_time is true until the first profile fills public_session_token, so the host announces
  /// each player's arrival once even though sendWelcome resends profiles on every join.
  /// </summary>
  [RPC]
  void C_setProfile(NetworkViewID viewID, string xmlData, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    if (viewID.isMine) // l'hanno ridato indietro :) in broadcast
      return;

    NetPlayer np = NetPlayer.findNetPlayer(viewID);

    bool first_time = np.profile.public_session_token == string.Empty;		      

    np.profile.deserializePublicXML(xmlData);

    if (first_time && Network.isServer) {
      sendSystemChatMsg("Player connected: " + np.profile.username, true, true);
    }

    
  }

  [RPC]
  void C_setPing(NetworkViewID viewID, int ping, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    np.ping = ping;
  }

  /// <summary>
  /// The message queue is paused while the scene loads so RPCs are not handled before the new
  /// scene's objects exist, and resumes one frame later. Only a player's peer reports back through
  /// levelLoaded; a dedicated server does not.
  /// </summary>
  [RPC]
  IEnumerator C_loadLevel(string levelName, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    GameState.instance.useState("loadMap");
    GameState.instance.countdown.val = 10000;
    
    Debug.Log("[C_loadLevel] Devo caricare il livello " + levelName);
    Network.isMessageQueueRunning = false;
    Application.LoadLevel(levelName);
    
    yield return null;
    Network.isMessageQueueRunning = true;

    if (!GameState.instance.dedicatedServer) {
      // == client normale
      NetPlayer np = NetPlayer.myNetPlayer;
      levelLoaded(np);
    }
  }
  
  /// <summary>
  /// Clears the previous life's state, then places the player at the SpawnPoint with the chosen
  /// index. The position is set on the first index match, but the method returns only when the
  /// point's type fits the player's team (guards get their light on, thieves off); otherwise the
  /// loop goes on and ends at the error log, which is skipped in the _empty and _main scenes.
  /// </summary>
  [RPC]
  void C_spawn(NetworkViewID viewID, int index, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    NetPlayer np = NetPlayer.findNetPlayer(viewID);

    np.actor.slowdown = false;
    np.nShotsLeftInMagazine.val = 0;
    
    np.spawnPointIndex.val = index;
    np.hp = np.maxHP;

    if (np.localPlayer != null) {
      np.localPlayer.blood.gameObject.SetActive(false);
      np._setColliderYOffset(0);
      
    } else {
      np.remotePlayer.blood.gameObject.SetActive(false);
      np._setColliderYOffset(0);
      
    }
    
    SpawnPoint[] allSpawns = FindObjectsOfType(typeof(SpawnPoint)) as SpawnPoint[];
    foreach (SpawnPoint spawn in allSpawns) {
      if (spawn.index == np.spawnPointIndex.val) {
	np.setSpawnPos(spawn.transform.position);

	if (spawn.playerType == SpawnPoint.PlayerType.GUARD && np.team == NetworkGame.TEAM_GUARDS) {

	  if (np.localPlayer != null) {
	    np.localPlayer.spotlightEnabled = true;
	  } else {
	    np.remotePlayer.spotlightEnabled = true;
	  }
	  
	  return;
	}
	else if (spawn.playerType == SpawnPoint.PlayerType.THIEF && np.team == NetworkGame.TEAM_THIEVES) {
	  if (np.localPlayer != null) {
	    np.localPlayer.spotlightEnabled = false;
	  } else {
	    np.remotePlayer.spotlightEnabled = false;
	  }
	  
	  return;
	}
      }
    }
    
    if (Application.loadedLevelName != "_empty" && Application.loadedLevelName != "_main")
      Debug.LogError(string.Format("Spawn point not found! id {0} map {1}", index, Application.loadedLevelName));
  }

  /// <summary>
  /// Only thieves learn the objective name and get a placeholder icon, replaced by the real one in
  /// C_startLevel; guards get a blank objective and a dedicated server does nothing here.
  /// </summary>
  [RPC]
  void C_setThiefTarget(string targetName, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    MatchObjectiveUI ui = FindObjectOfType(typeof(MatchObjectiveUI)) as MatchObjectiveUI;
    
    if (!GameState.instance.dedicatedServer) {
      if (NetPlayer.myNetPlayer.team == NetworkGame.TEAM_THIEVES) { // i ladri sanno qual'e' il loro obiettivo

	GameState.instance.match.thiefObjectiveName = targetName;
	GameState.instance.match.thiefObjectiveIcon = NetworkGame.instance.allWhiteTex;
	
	ui.setObjective(GameState.instance.match.thiefObjectiveName);
	
      }
      else { // guard doesn't know
	ui.setObjective("");
      }
    }
  }

  /// <summary>
  /// Starts the timer at the match length and enters InGame. Every peer rebuilds _thiefTargets here
  /// so C_stolen can resolve names; the icon lookup can only match where the objective name is
  /// known, meaning thieves' peers and the host. Then it snapshots the current players into
  /// match.players for the results sent later.
  /// </summary>
  [RPC]
  void C_startLevel(NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    GameState gs = GameState.instance;

    
    gs.countdown.val = gs.match.matchLength.val;
    gs.useState("InGame");
    
    gs.GetComponent<MatchReplay>().reset();
    
    if (!gs.dedicatedServer) {
      NetworkGame.instance.useCustomCursor(true);
      
      _chat.addLine(-1, string.Empty, "Press T to write a chat message to your team\n", false);
    }


    _thiefTargets.Clear();
    
    InteractiveObjectTarget[] iotList = FindObjectsOfType(typeof(InteractiveObjectTarget)) as InteractiveObjectTarget[];
    bool found = false;
    foreach (InteractiveObjectTarget iot in iotList) {
      if (iot.action == InteractiveObjectTarget.Action.THIEF_OBJECTIVE) {
	_thiefTargets.Add(iot);
	
	if (gs.match.thiefObjectiveName == iot.param1) {
	  gs.match.thiefObjectiveIcon = iot.icon;
	  found = true;
	}
      }
    }

    if (NetPlayer.myNetPlayer.team == NetworkGame.TEAM_THIEVES && !found) {
      Debug.LogError("Can't find target icon for " + gs.match.thiefObjectiveName);
    }
    
    

    gs.match.players.Clear();
    
    foreach (NetPlayer np in NetPlayer.players) {
      MatchPlayer mp = new MatchPlayer();
      
      mp.uid = np.profile.uid;
      mp.username = np.profile.username;
      mp.public_session_token = np.profile.public_session_token;
      mp.team = np.team;
      
      gs.match.players.Add(mp);
    }
  }

  
  /// <summary>
  /// Unlike most C_ handlers this also applies to the owner, so its counter is reset to 0 and the
  /// reload shown everywhere.
  /// </summary>
  [RPC]
  void C_doReload(NetworkViewID viewID, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);



    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    np.nShotsLeftInMagazine.val = 0;
    np.showReload();
    
  }

  /// <summary>
  /// The countdown starts at 0 so Update leaves results once it passes -10. The local player's
  /// ready flag is cleared, so each player must ready up again; the host reopens its connection
  /// limit and unregisters, and every peer saves its replay.
  /// </summary>
  [RPC]
  void C_showResults(bool guardsWin, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    GA.API.Design.NewEvent("Player:MatchCompleted");
    
    GameState.instance.useState("results");
    GameState.instance.countdown.val = 0;
    GameState.instance.match.blueTeamWin = guardsWin;
    GameState.instance.autoQuitCountdown.val = Config.autoQuitTime.val;

    if (!GameState.instance.dedicatedServer) {
      NetPlayer.myNetPlayer.isReady = false; //  AUTO FORFEIT THE NEXT MATCH!
    }

    if (Network.isServer) {
      Network.maxConnections = GameState.instance.match.maxNumConnections.val;
      GameState.instance.registerServer(false);
    }
    
    GameState.instance.GetComponent<MatchReplay>().saveToDisk();
  }

  
  /// <summary>
  /// Every peer shows the kill line and turns off the victim's light; only the victim's own peer
  /// shows the respawn message.
  /// </summary>
  [RPC]
  void C_death(NetworkViewID killerID, NetworkViewID victimID, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    NetPlayer killer = NetPlayer.findNetPlayer(killerID);
    NetPlayer victimPlayer = NetPlayer.findNetPlayer(victimID);
    
    _chat.killText(killer, victimPlayer);

    if (victimPlayer.localPlayer != null) {
      victimPlayer.localPlayer.spotlightEnabled = false;
      
    } else {
      victimPlayer.remotePlayer.spotlightEnabled = false;
    }
    
    // se sono io la roba di rispawn
    if (victimPlayer.networkView.isMine) {
      RespawnUI rui = FindObjectOfType(typeof(RespawnUI)) as RespawnUI;
      
      rui.showRespawnMessage(killer.profile.username, GameState.instance.match.respawnTime.val);
		
    }
    
  }

  /// <summary>
  /// Sent only to the thief's owner; adds the matching target from _thiefTargets to the thief's
  /// list.
  /// </summary>
  [RPC]
  void C_stolen(NetworkViewID thiefID, string objName, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    NetPlayer np = NetPlayer.findNetPlayer(thiefID);

    Debug.Log("[C_STOLEN] Devo dare l'oggetto rubato al ladro "+np.profile.username);

    
    bool found = false;
    foreach (InteractiveObjectTarget target in _thiefTargets) {
      if (target.param1 == objName) {
	Debug.LogWarning(string.Format("Oggetto rubato: {0}", target.param1));
	
	np.stolenObjects.Add(target);
	found = true;

	if (target.param1 == GameState.instance.match.thiefObjectiveName) {
	  Debug.LogWarning("HANNO RUBATO IL GIUSTO!");
	}
	break;
      }
    }

    if (!found) {
      Debug.LogError("Non ho trovato l'oggetto! WTF?!");
    }
  }

  /// <summary>
  /// Matches objects by GameObject name, not param1, resets every match and removes it only from
  /// the local player's stolen list.
  /// </summary>
  [RPC]
  void C_resetThiefTarget(string targetName, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    InteractiveObjectTarget[] iotList = FindObjectsOfType(typeof(InteractiveObjectTarget)) as InteractiveObjectTarget[];

    foreach (InteractiveObjectTarget iot in iotList) {
      if (iot.name == targetName) {
	iot.reset();

	if (NetPlayer.myNetPlayer != null) {
	  NetPlayer.myNetPlayer.stolenObjects.Remove(iot);
	}
      }
    }
  }


  /// <summary>
  /// The owner already used the object locally, so only other peers call use(false).
  /// </summary>
  [RPC]
  void C_useObj(NetworkViewID viewID, string id, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    if (viewID.isMine)
      return;
    
    InteractiveObjectManager iom = FindObjectOfType(typeof(InteractiveObjectManager)) as InteractiveObjectManager;
    InteractiveObject obj = iom.find(id);
    
    if (obj == null) {
      Debug.Log(string.Format("Object {0} not found in map", id));
      return;
    }

    obj.use(false);
  }

  
  /// <summary>
  /// The killer is looked up before the owner check; the owner already drew the stab in stabEnv.
  /// </summary>
  [RPC]
  void C_stabEnv(NetworkViewID killerID, Vector3 stabDir, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    NetPlayer killer = NetPlayer.findNetPlayer(killerID);
    
    if (killerID.isMine)
      return;

    
    killer.showPlayerStab(killer, null, stabDir);
  }
  
  [RPC]
  void C_stabPlayer(NetworkViewID killerID, NetworkViewID victimID,  Vector3 bulletHitPos, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    NetPlayer killer = NetPlayer.findNetPlayer(killerID);
    
    if (killerID.isMine)
      return;

    NetPlayer victim = NetPlayer.findNetPlayer(victimID);
    
    killer.showPlayerStab(killer, victim, bulletHitPos);
  }
  
  /// <summary>
  /// The shot statistic grows on every peer, owner included, before the owner skips the effect it
  /// already showed.
  /// </summary>
  [RPC]
  void C_shotEnv(NetworkViewID shooterID, Vector3 bulletHitPos, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    NetPlayer shooter = NetPlayer.findNetPlayer(shooterID);
    shooter.stat_nShots.val++;
    
    if (shooterID.isMine)
      return;

    shooter.showEnvShot(bulletHitPos);
  }
  
  /// <summary>
  /// Only hits on the other team count as shots on target; every shot counts toward stat_nShots.
  /// </summary>
  [RPC]
  void C_shotPlayer(NetworkViewID killerID, NetworkViewID victimID,  Vector3 bulletHitPos, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    NetPlayer killer = NetPlayer.findNetPlayer(killerID);
    NetPlayer victim = NetPlayer.findNetPlayer(victimID);

    if (killer.team != victim.team)
      killer.stat_nShotsOnTarget.val++;
    killer.stat_nShots.val++;
    
    if (killerID.isMine)
      return;
    
    killer.showPlayerShot(killer, victim, bulletHitPos);
  }
	
  [RPC]
  void C_newHP(NetworkViewID viewID, float newHP, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    np.setNewHP(newHP);
  }

  [RPC]
  void C_updateStats(NetworkViewID viewID, int deaths, int kills, int level, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);
    
    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    np.deaths = deaths;
    np.kills = kills;
    
    np.profile.level = level;
  }

  
  [RPC]
  void C_lockTeams(bool locked, NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    GameState.instance.match.opt_lockedTeams = locked;
  }

  /// <summary>
  /// Overwrites the player's totals with the values from the web reply; for the local player they
  /// are also passed to the external API instance when one is present and active.
  /// </summary>
  [RPC]
  void C_setMatchResults(NetworkViewID viewID, int nPlays_guard, int nPlays_thief, int nWins_guard, int nWins_thief, int rating, NetworkMessageInfo info) {
    Debug.Log("[C_setMatchResults]");
    
    fromServerOnlyMethod(info);

    NetPlayer np = NetPlayer.findNetPlayer(viewID);
    
    np.profile.nPlays_guard = nPlays_guard;
    np.profile.nPlays_thief = nPlays_thief;    
    np.profile.nWins_guard = nWins_guard;
    np.profile.nWins_thief = nWins_thief;

    np.profile.rating = rating;

    if (np.networkView.isMine && KongregateAPI.instance != null && KongregateAPI.instance.isKongregate) {
      KongregateAPI.instance.SendVictoryRatio(np.profile);
    }
  }

  [RPC]
  void C_kicked(NetworkMessageInfo info) {
    fromServerOnlyMethod(info);

    NetworkGame.instance.showError("You've been kicked from the game");
  }
  
  // ===========================================================================
  // ===========================================================================
  // coroutines
  
  IEnumerator sendPingTimes() {
    WaitForSeconds pauseTime = new WaitForSeconds(3);
    
    while(true) {
      yield return pauseTime;
      
      if (Network.isServer) {
	foreach (NetPlayer np in NetPlayer.players) {
	  np.ping = Network.GetAveragePing(np.networkView.owner);
	  networkView.RPC("C_setPing", RPCMode.All, np.networkView.viewID, np.ping);
	}
      }
    }
  }
  

  /// <summary>
  /// Polls every 0.25 seconds with no time limit until the joining connection's NetPlayer exists,
  /// then generates its token and sends it only to that connection. Next it replays each known
  /// player's profile, team, ready flag, stats and class to everyone so the newcomer catches up,
  /// skipping players with no profile yet, and finally sends the match info.
  /// </summary>
  IEnumerator sendWelcome(NetworkPlayer player) {
    NetPlayer newPlayer = null;

    // aspetta finche' il NetPlayer non viene istanziato
    while (newPlayer == null) {
      yield return new WaitForSeconds(0.25f);
      
      foreach (NetPlayer np in NetPlayer.players) {
	if (np.networkView.viewID.owner == player) {
	  newPlayer = np;
	  break;
	}
      }
    }

    newPlayer.stok = NetPlayer.generateStok();
    
    networkView.RPC("C_welcome", player, newPlayer.stok);

    // per ogni giocatore, richiedo un setProfile
    foreach (NetPlayer np in NetPlayer.players)
    {
      if (np.profile.public_session_token == string.Empty)
      {
	 continue;
      }
      
      
      S_setProfile(np.networkView.viewID, np.stok,
		   np.profile.serializePublicXML());

      networkView.RPC("C_setTeam", RPCMode.All, np.networkView.viewID, np.team);
      networkView.RPC("C_setReady", RPCMode.All, np.networkView.viewID, np.isReady);
      
      networkView.RPC("C_updateStats", RPCMode.All, np.networkView.viewID, np.deaths, np.kills, np.profile.level);
      
      networkView.RPC("C_setClassIndex", RPCMode.All, np.networkView.viewID, np.classIndex);
    }

    do_sendMatchInfo();
  }

  
  /// <summary>
  /// Returns early while any player is still loading, so only the last S_levelLoaded, or a
  /// disconnect during load, starts the match. Spawn indices are reset to -1 so the previous
  /// match's picks do not block _getFreeSpawnPointIndex.
  /// </summary>
  IEnumerator Server_startMatchWhenAllReady() {
    if (!Network.isServer) {
      Debug.LogError("solo il server lo puo usare!");
      yield break;
    }
    
    foreach (NetPlayer np in NetPlayer.players) {
      if (!np.isLevelLoaded)
	yield break; // I can't start the match because some clients aren't ready
    }

    if (!(GameState.instance.currentState is LoadingMapState)) {
      Debug.LogError("non sono in loading! " + GameState.instance.currentState);
      yield break;
    }
    
    
    
    
    GameState.instance.gameMode.onMatchStart();

    
    // Il server e' pronto - puo' dire a tutti "si parte!"
    
    // inizializza posizioni spawn
    
    foreach (NetPlayer np in NetPlayer.players) {
      np.spawnPointIndex.val = -1;
    }
    
    // Genero uno spawn point per ogni giocatore
    
    foreach (NetPlayer np in NetPlayer.players) {
      int spawnPointIndex = _getFreeSpawnPointIndex();
      
      networkView.RPC("C_spawn", RPCMode.All, np.networkView.viewID, spawnPointIndex);
    }

    // scegli il target di questo match

    _thiefTargets.Clear();
    
    InteractiveObjectTarget[] iotList = FindObjectsOfType(typeof(InteractiveObjectTarget)) as InteractiveObjectTarget[];
    foreach (InteractiveObjectTarget iot in iotList) {
      if (iot.action == InteractiveObjectTarget.Action.THIEF_OBJECTIVE) {
	_thiefTargets.Add(iot);
      }
    }
    
    // With no targets, Debug.Break only pauses the editor; Random.Range(0, 0) returns 0 and
    // indexing the empty list then throws.
    if (_thiefTargets.Count == 0) {
      Debug.LogError("WTF? Can't fint any thief target object!");
      Debug.Break();
    }
    

    // Random.Range with ints excludes the upper bound, so each target in the list is equally
    // likely.
    InteractiveObjectTarget selectedTarget = _thiefTargets[Random.Range(0, _thiefTargets.Count)];
    
    GameState.instance.match.thiefObjectiveName = selectedTarget.param1;
    
    
    // C_startLevel looks up the icon by objective name, so the name is sent first and start
    // follows a quarter second later.
    networkView.RPC("C_setThiefTarget", RPCMode.All, GameState.instance.match.thiefObjectiveName);
	
    yield return new WaitForSeconds(0.25f);
    
    networkView.RPC("C_startLevel", RPCMode.All);
	
	
  }


  /// <summary>
  /// Makes up to 100 random picks from 0 to 9 and returns the first one no player holds. Example:
  /// with players on 3 and 7, a pick of 7 is rejected and a pick of 2 is returned. If all 100 picks
  /// are taken, for instance with ten players holding 0 to 9, it returns 0 even though that point
  /// is in use.
  /// </summary>
  public int _getFreeSpawnPointIndex() {

    int freeIndex = 0;
    
    for (int tries = 0; tries < 100; tries++) {
      int randomSpawnPoint = Random.Range(0, 10); // 10 sono gli spawn point generici !! gli altri 2 sono solo per i ladri e i poliziotti!
      
      bool isFreeSpawnPoint = true;

      foreach (NetPlayer np in NetPlayer.players) {
	if (np.spawnPointIndex.val == randomSpawnPoint) {
	  isFreeSpawnPoint = false;
	  break;
	}
      }
	
      if (isFreeSpawnPoint) {
	freeIndex = randomSpawnPoint;
	break;
      }
    }

    return freeIndex;
  }
  
  /// <summary>
  /// With both flags set the message goes to everyone; otherwise each matching player is sent it,
  /// except the host's own player, whose line is written straight to the local chat. Players on
  /// neither team receive it only when both flags are set.
  /// </summary>
  public void sendSystemChatMsg(string msg, bool toThieves, bool toGuards) {
    serverOnlyMethod();

    if (toThieves && toGuards) {
      networkView.RPC("C_sysMsg", RPCMode.All, msg);
    }
    else {
      foreach (NetPlayer np in NetPlayer.players) {
	if (toThieves && np.team == NetworkGame.TEAM_THIEVES) {

	  if (Network.isServer && np.networkView.isMine)
	    _chat.addLine(-1, string.Empty, msg, false);
	  else
	    networkView.RPC("C_sysMsg", np.networkView.owner, msg);
	  
	} else if (toGuards && np.team == NetworkGame.TEAM_GUARDS) {
	  
	  if (Network.isServer && np.networkView.isMine)
	    _chat.addLine(-1, string.Empty, msg, false);
	  else	  
	    networkView.RPC("C_sysMsg", np.networkView.owner, msg);
	}
      }
    }
    
  }
  
  /// <summary>
  /// Posts the match results XML as the form field mr, waits for the reply, logs a transport error
  /// or hands the body to _parseMatchResults.
  /// </summary>
  IEnumerator _sendResultsToWebServer(bool guardsWin) {
    Debug.LogWarning("Sending match results to webservice");
    GameState.instance.match.blueTeamWin = guardsWin;
    
    WWWForm form = new WWWForm();
    form.AddField("mr", GameState.instance.match.getResultsXML());

    WWW www = new WWW("http://www.gamestudio.example/games/ogat/mr", form);
    
    yield return www;
    
    if (www.error != null) {
      Debug.Log("errore nell'invio");
      Debug.LogError(www.error);
    }
    else {
      
      _parseMatchResults(www.text);

    }
  }

  /// <summary>
  /// XmlResolver is null, so external resources referenced by the reply are not fetched. Each
  /// /res/u node is matched to a connected player by username; int.Parse throws on a non-numeric
  /// value and a missing attribute throws when read, which stops the loop. Example: a reply with 3
  /// matched users sends 3 C_setMatchResults and 3 match info broadcasts.
  /// </summary>
  void _parseMatchResults(string xmlData) {
    XmlDocument doc = new XmlDocument();
    doc.XmlResolver = null;
    doc.LoadXml(xmlData);

    XmlNodeList list = doc.SelectNodes("/res/u");
    for (int i = 0; i < list.Count; i++) {
      XmlNode node = list.Item(i);

      string username = node.Attributes["u"].InnerText;
      Debug.Log("Match results: aggiorno user profile di " + username);

      NetPlayer np = null;
      
      foreach (NetPlayer mp in NetPlayer.players) {
	if (mp.profile.username == username) {
	  np = mp;
	  break;
	}
      }
      // A player who has left gets no results.
      if (np == null)
	continue;
	
      int nPlays_guard = int.Parse(node.Attributes["npg"].InnerText);
      int nPlays_thief = int.Parse(node.Attributes["npt"].InnerText);
      int nWins_guard = int.Parse(node.Attributes["nwg"].InnerText);
      int nWins_thief = int.Parse(node.Attributes["nwt"].InnerText);
      int rating = int.Parse(node.Attributes["rt"].InnerText);
      
      networkView.RPC("C_setMatchResults", RPCMode.All, np.networkView.viewID, nPlays_guard, nPlays_thief, nWins_guard, nWins_thief, rating);

      do_sendMatchInfo();
    }
  }
  
	   
}
