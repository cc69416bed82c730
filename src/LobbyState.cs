using UnityEngine;
using System.Collections.Generic;

public class LobbyState : MonoBehaviour
{	    
	public GUISkin guiSkin;
	public GameState _gameState;	
	public AudioListener menuAudioListener;
	public GlobalChat _globalChat;
		
	private int startMatchCountdown = 0;
	private bool showMapSelection = false;
		
	private NetPlayer mouseOverPlayer;	
	
	private GUIContent txt_friendlyFire = new GUIContent("Friendly fire",
		"btn:If on, players can damage their teammates.");

	private GUIContent txt_doubleDamage = new GUIContent("Double damage",
		"btn:If on, doubles all weapon damage.");
		
	private GUIContent txt_unlockTeams = new GUIContent("Unlock teams", 
		"btn:Teams are locked.\nOnly the host can choose the teams.");
		
	private GUIContent txt_lockTeams = new GUIContent("Lock teams", 
		"btn:Teams are unlocked.\nEveryone can choose which team to use.");

	private GUIContent txt_forceTeamSwitch = new GUIContent(string.Empty, 
		"Force a team switch");
		
	private GUIContent txt_kickPlayer = new GUIContent(string.Empty, 
		"Kick the player out of this match");

    private GUIContent txt_switchAll = new GUIContent("Switch all",
        "btn:Switch teams.\nEveryone move to the other team.");

    private GUIContent txt_shuffleAll = new GUIContent("Shuffle all",
        "btn:Shuffle all players.\nThe number of players in each team is preserved.");

	/// <summary>
	/// GUILayout options so we don't generate garbage.
	/// Scoreboard options
	/// </summary>
	GUILayoutOption narrowColumnWidth = GUILayout.Width(20f);

    Vector2 gameModeScroll = Vector2.zero;
    Vector2 mapScroll = Vector2.zero;
				
	void OnEnable()
	{ 	
		menuAudioListener.enabled = false;
	}
	
	void OnDisable()
	{
		StopAllCoroutines();
	}
	
	void OnEnterState(string oldStateName)
	{
		showMapSelection = false;

		_globalChat.mode = GlobalChat.Mode.MATCH_VIEW;
		if( oldStateName != _gameState.state_results.name )
			_globalChat.resetMatchChat();

		NetPlayer.myNetPlayer.isReady = false;
		GA.API.Design.NewEvent("Player:EnterLobby");
	}
	
	void OnExitState(string newStateName)
	{
		if( newStateName != "loadMap" )
		{
			menuAudioListener.enabled = true;
			Network.Disconnect();
			_gameState.destroyAllNetPlayers();
			Application.LoadLevel("_empty");
		}

		_globalChat.mode = GlobalChat.Mode.CHAT_VIEW;
	}

    void Update()
    {
        if (Network.isServer && Network.incomingPassword == string.Empty && !_gameState.dedicatedServer)
        {
            // This is a single player match, so count idle seconds
            _gameState.autoQuitCountdown.val -= Time.deltaTime;
            if (_gameState.autoQuitCountdown.val < 0)
            {
#if !UNITY_EDITOR
                Debug.LogError("Idle server. Disconnecting...");
                _gameState.quitServer();
#endif
            }
        }
    }

	void OnGUI()
	{
		GUI.skin = guiSkin;
		
		NetworkGame.instance.beginWindow(true);

        GUILayout.BeginHorizontal();
		
		GUILayout.BeginVertical();
		if( showMapSelection )
		{
			_drawMapSelector();
			GUILayout.Space(5);
		}
		else
			_drawLobbyMenu();
			
		GUILayout.EndVertical();
		
		GUILayout.BeginVertical();
        if (!showMapSelection)
			_drawPlayerClass();
		
		_globalChat.draw();

		if( showMapSelection )
			GUILayout.Space(5);
		GUILayout.EndVertical();
		
		GUILayout.EndHorizontal();
		
		NetworkGame.instance.endWindow();

		_globalChat.handleTooltips();
		_handleTooltips();
	}
	
	void _handleTooltips()
	{
		// Make sure NetPlayers are not marked as 'mouse over'
		if( Event.current != null && Event.current.type == EventType.repaint )
			mouseOverPlayer = null;

		if(string.Empty != GUI.tooltip)
		{
			Vector2 mousePos = GUIUtility.ScreenToGUIPoint(Input.mousePosition);
			
			if(GUI.tooltip.StartsWith("user:"))
			{
				// Find the player...
				string uid = GUI.tooltip.Substring(5);
				NetPlayer tooltipPlayer = NetPlayer.findNetPlayerByUID(uid);
				mouseOverPlayer = tooltipPlayer;
				
				UserProfile user = tooltipPlayer.profile;
				if(user.public_session_token != "guest")
				{
					Rect textRect = new Rect(mousePos.x+10f, Screen.height-mousePos.y+15f, 260f, 115f);
					textRect.x = Mathf.Min(Screen.width - textRect.width, textRect.x);
					
					GUI.Label(textRect, string.Empty, "tooltip");
					
					textRect.x += 10f;
					textRect.y += 10f;
					textRect.height = 20f;
					textRect.width -= 20f;
					GUI.Label(textRect, string.Format("<b>{0}</b>", user.username), "Mini label");
					GUI.Label(textRect, string.Format("<b>R:{0}</b>", user.rating), "Mini label right");
					
					textRect.y += 25f;
					NetworkGame._drawProgressbar_GUI(textRect, string.Format("Total victories: {0}/{1}", user.nWins, user.nPlays), user.nWins, user.nPlays);
					
					textRect.y += 25f;
					NetworkGame._drawProgressbar_GUI(textRect, string.Format("Guard victories: {0}/{1}", user.nWins_guard, user.nPlays_guard), user.nWins_guard, user.nPlays_guard);
					
					textRect.y += 25f;
					NetworkGame._drawProgressbar_GUI(textRect, string.Format("Thief victories: {0}/{1}", user.nWins_thief, user.nPlays_thief), user.nWins_thief, user.nPlays_thief);
				}				
			}
			else if(GUI.tooltip.StartsWith("btn:"))
			{
				string tooltipText = GUI.tooltip.Substring(4);
				
				Rect textRect = new Rect(mousePos.x+10f, Screen.height-mousePos.y+15f, 300f, 60f);
				textRect.x = Mathf.Min(Screen.width - textRect.width, textRect.x);
				textRect.y = Mathf.Min(Screen.height - textRect.height, textRect.y);
				
				GUI.Label(textRect, tooltipText, "tooltip");
			}
		}
	}
	    
	void _drawLobbyMenu()
	{				
		if(NetPlayer.myNetPlayer == null) 
			return;
		
		GUILayout.BeginVertical();
		
		GUILayout.BeginHorizontal();
		GUILayout.Space(5f); // left padding
		
		_drawServerTitle();
        GUILayout.Space(5f);

		GUILayout.EndHorizontal();
		
		GUILayout.BeginVertical();
		
		GUILayout.BeginHorizontal();		

		GUILayout.Label(_gameState.nWin_guardsTeam.ToString(), "Lobby Blue score");	
		GUI.Label(GUILayoutUtility.GetLastRect(), _gameState.blueTeamLabel, "Blue team label");		
		GUILayout.Label(_gameState.nWin_thievesTeam.ToString(), "Lobby Red score");	
		GUI.Label(GUILayoutUtility.GetLastRect(), _gameState.redTeamLabel, "Red team label");		
		
		GUILayout.EndHorizontal();
		
		GUILayout.BeginHorizontal();
		
		_drawTeam(NetworkGame.TEAM_GUARDS);
		_drawTeam(NetworkGame.TEAM_THIEVES);
		
		GUILayout.EndHorizontal();
		
		GUILayout.EndVertical();

		GUILayout.EndVertical();
        GUILayout.FlexibleSpace();

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical("Panel");
        _drawServerSettings();
        GUILayout.EndVertical();
        GUILayout.BeginVertical(GUILayout.Width(200));
        _drawPlayerCommands();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
	}
	
	void _drawPlayerClass()
	{
		GUI.enabled = !NetPlayer.myNetPlayer.isReady;
		
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical("Panel", GUILayout.Height(150));
		
		GUILayout.Label("Player class", "Panel header dark", GUILayout.Height(30));
		
		GUILayout.BeginHorizontal();
		
		if(NetPlayer.myNetPlayer.team == NetworkGame.TEAM_GUARDS)
		{
			for(int i=0;i<NetPlayer.myNetPlayer.prefab_guardClasses.Length;i++)
			{
                PlayerClass pc = NetPlayer.myNetPlayer.prefab_guardClasses[i];
				if(GUILayout.Button(pc.weapon_primary.name, (i==NetPlayer.myNetPlayer.classIndex)?"button_small_font_selected":"button_small_font", GUILayout.Width(144)))
				{
					NetPlayer.myNetPlayer.classIndex = i;
				}
			}			
		}
		else
		{
			for(int i=0;i<NetPlayer.myNetPlayer.prefab_thiefClasses.Length;i++)
			{
                PlayerClass pc = NetPlayer.myNetPlayer.prefab_thiefClasses[i];
				if(GUILayout.Button(pc.weapon_primary.name, (i==NetPlayer.myNetPlayer.classIndex)?"button_small_font_selected":"button_small_font", GUILayout.Width(144)))
				{
					NetPlayer.myNetPlayer.classIndex = i;
				}
			}
		}
		
		GUILayout.EndHorizontal();
		
		GUILayout.Space(10);
		
		PlayerClass playerClass = null;
		if(NetPlayer.myNetPlayer.team == NetworkGame.TEAM_GUARDS)
			playerClass = NetPlayer.myNetPlayer.prefab_guardClasses[NetPlayer.myNetPlayer.classIndex];
		else
			playerClass = NetPlayer.myNetPlayer.prefab_thiefClasses[NetPlayer.myNetPlayer.classIndex];
	
		NetworkGame._drawProgressbar_layout(
			"Max HP", 
			playerClass.max_hp.val, 
			100f, false, false);
		NetworkGame._drawProgressbar_layout(
			"Damage", 
			playerClass.weapon_primary.damage.val, 
			100f, false, false);
		NetworkGame._drawProgressbar_layout(
			"Shot speed", 
			playerClass.weapon_primary.minTimeBetweenShots.val*1000f, 
			300f, false, false);
		
		
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		
		GUI.enabled = true;
	}
	
	void _drawPlayerCommands()
	{
		GUILayout.Space(5);
		
		if(_gameState.match.opt_lockedTeams && !Network.isServer)
		{
			GUI.enabled = false;
			GUILayout.Button("Teams locked", "button_small_font");
			GUI.enabled = true;
		}
		else
		{
			GUI.enabled = !NetPlayer.myNetPlayer.isReady;
			
			if(GUILayout.Button("Switch team", "button_small_font"))
			{
				// Request a team switch
				Server.setTeam(NetPlayer.myNetPlayer, (NetPlayer.myNetPlayer.team==NetworkGame.TEAM_GUARDS)?NetworkGame.TEAM_THIEVES:NetworkGame.TEAM_GUARDS);
			}
			
			GUI.enabled = true;
		}
		
		
		// 'I'm Ready!' Button
		if(NetPlayer.myNetPlayer.isReady)
		{
			if(GUILayout.Button("I'm not ready, wait!"))
			{
				NetPlayer.myNetPlayer.isReady = false;
			}
		}
		else
		{
			if(GUILayout.Button("I'm ready!"))
			{
				NetPlayer.myNetPlayer.isReady = true;
			}
		}
		
		if(Network.isServer)
		{
			bool everybody_is_ready = true;
			foreach(NetPlayer player in NetPlayer.players)
			{
				if(!player.isReady)
				{
					everybody_is_ready = false;
					break;
				}
			}
			
			if(startMatchCountdown == 0)
			{
				GUI.enabled = everybody_is_ready;
				
				if(GUILayout.Button("Start match!", "button_small_font"))
				{
					_startMatch();
				}
			}
			else
			{
				GUI.enabled = false;
				GUILayout.Button(string.Format("Starting in {0}", startMatchCountdown), "button_small_font");
			}
			
			GUI.enabled = true;
		}
	}
	
	bool _drawFolderOpen(string prefix, string btnText)
	{
		bool btnPressed = false;
		
		GUILayout.BeginHorizontal(GUILayout.MinWidth(250));
		
		GUILayout.Space(5);
		GUILayout.Label(prefix, "Paragraph", GUILayout.Width(50));
		btnPressed = GUILayout.Button(btnText, "Folder open");
		
		GUILayout.EndHorizontal();
		
		return btnPressed;
	}
	
	void _drawServerSettings()
	{
		GUILayout.Label("Server settings", "Panel header dark", GUILayout.Height(30));
		
		GUILayout.BeginHorizontal();
		
		GUI.enabled = Network.isServer;
		
		GUILayout.BeginHorizontal();
		GUILayout.Space(5); // left padding
		GUILayout.BeginVertical();	
		GUILayout.Space(5f);
		
		if( _drawFolderOpen("Mode", _gameState.gameModes[_gameState.match.selectedGameModeIndex].name_en) )
			showMapSelection = true;
		
		GUILayout.Space(5f);
		if( _drawFolderOpen("Map", _gameState.currentMap.name_en) )
			showMapSelection = true;
		
		GUILayout.BeginVertical();
		if(NetworkGame._drawToggle(ref _gameState.match.opt_friendlyFire, txt_friendlyFire))
			Server.do_sendMatchInfo();
		if(NetworkGame._drawToggle(ref _gameState.match.opt_doubleDamage, txt_doubleDamage))
			Server.do_sendMatchInfo();

		GUILayout.Space(15);
		GUILayout.EndVertical();

		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		
		GUI.enabled = true;
		
		// Server stuff like kick, balance, etc.
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();

        if (Network.isServer)
        {
            if (GUILayout.Button(txt_shuffleAll, "button_small_font", GUILayout.Width(100)))
            {
                _shuffleAll();
            }

            if (GUILayout.Button(txt_switchAll, "button_small_font", GUILayout.Width(100)))
            {
                foreach (NetPlayer player in NetPlayer.players)
                {
                    Server.setTeam(player, (player.team == NetworkGame.TEAM_GUARDS) ? NetworkGame.TEAM_THIEVES : NetworkGame.TEAM_GUARDS);
                }
                Server._instance.sendSystemChatMsg("Admin switched all players", true, true);
            }

            if (_gameState.match.opt_lockedTeams)
            {
                if (GUILayout.Button(txt_unlockTeams, "button_small_font", GUILayout.Width(100)))
                {
                    _gameState.match.opt_lockedTeams = false;
                    Server.do_sendMatchInfo();
                }
            }
            else
            {
                if (GUILayout.Button(txt_lockTeams, "button_small_font", GUILayout.Width(100)))
                {
                    _gameState.match.opt_lockedTeams = true;
                    Server.do_sendMatchInfo();
                }
            }
        }

		GUILayout.EndVertical();
		GUILayout.Space(5f);		
		GUILayout.EndHorizontal();
	}
	
	void _drawServerTitle()
	{
        GUILayout.BeginHorizontal("Panel header dark", GUILayout.Height(30));

        string serverName = string.Format("Server: {0}", _gameState.connectedServerName);
        GUILayout.Label(serverName, "Lobby server name");

        string playersCount = string.Format("{0}/{1}", NetPlayer.players.Count, _gameState.match.maxNumConnections.val+1); // +1 for the server
        GUILayout.Label(playersCount, "Lobby server info");
		
		GUILayout.EndHorizontal();
	}
	
	void _drawMapSelector()
	{
		GUILayoutOption panelWidth = GUILayout.Width(577);
		GUILayoutOption listWidth = GUILayout.Width(180);
		
		// Game mode list
		GUILayout.BeginVertical("Panel", panelWidth);
		GUILayout.Label("Game mode", "Panel header dark", GUILayout.Height(30));
		GUILayout.Space(10);
		
		GUILayout.BeginHorizontal(GUILayout.Height(200));
		GUILayout.Space(10); // left padding on the selected game mode info
		
		// Left side with the game mode list
		GUILayout.BeginVertical(listWidth);
		
		gameModeScroll = GUILayout.BeginScrollView(gameModeScroll, false, true);
		for(int i=0;i<_gameState.gameModes.Count;i++)
		{
			GameModeInfo gameMode = _gameState.gameModes[i];
			GUI.enabled = !gameMode.locked;
			if(GUILayout.Button(gameMode.acronim+" "+gameMode.name_en, (i==_gameState.match.selectedGameModeIndex)?"List item selected":"List item"))
			{
				_gameState.match.selectedGameModeIndex = i;
			}
		}
		GUI.enabled = true;
		GUILayout.EndScrollView();
		GUILayout.Space(10);
		GUILayout.EndVertical();
		GUILayout.Space(5);

		GUILayout.BeginVertical();
		GameModeInfo selectedGameMode = _gameState.gameModes[_gameState.match.selectedGameModeIndex];
		GUILayout.Label(selectedGameMode.name_en, "H1");
		GUILayout.Label(selectedGameMode.description_en, "Paragraph");
		GUILayout.Label("Max duration: "+selectedGameMode.matchDuration, "Mini label");
		GUILayout.EndVertical();
		GUILayout.Space(10);
		
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();

		GUILayout.Space(2);
		
		// Map
		GUILayout.BeginVertical("Panel", panelWidth);
		GUILayout.Label("Map", "Panel header dark", GUILayout.Height(30));
		GUILayout.Space(10);
		
		GUILayout.BeginHorizontal(GUILayout.Height(150));
		GUILayout.Space(10); // left padding on the selected map info
		
		// Left side with the map list
		GUILayout.BeginVertical(listWidth);
		
		mapScroll = GUILayout.BeginScrollView(mapScroll);
		for(int i=0;i<_gameState.mapList.Count;i++)
		{
			MapInfo mapInfo = _gameState.mapList[i];
			GUI.enabled = !mapInfo.locked;
			if(GUILayout.Button(mapInfo.name_en, (i==_gameState.match.selectedMapIndex)?"List item selected":"List item"))
			{
				_gameState.match.selectedMapIndex = i;
				Server.do_useMap(mapInfo.levelName);
			}

		}
		GUI.enabled = true;
		GUILayout.EndScrollView();
				
		GUILayout.Space(10);
		
		GUILayout.EndVertical();
		
		// Right side with the map thumbnail and description
		GUILayout.BeginHorizontal();
		
		MapInfo selected = _gameState.currentMap;
		GUILayout.Label(selected.mapIcon, "Map Icon small");
		GUILayout.BeginVertical();
		GUILayout.Label(selected.name_en, "H1");
		GUILayout.Label(selected.description_en, "Paragraph");
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		
		GUILayout.Space(2);
		
		// Map select button
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		if(GUILayout.Button("OK", "button_small_font", GUILayout.Width(100)))
		{
			showMapSelection = false;
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}


    void _shuffleAll()
    {
        List<NetPlayer> all = new List<NetPlayer>();
        List<NetPlayer> guards = new List<NetPlayer>();
        List<NetPlayer> thieves = new List<NetPlayer>();
        foreach (NetPlayer player in NetPlayer.players)
        {
            all.Add(player);
            if (player.team == NetworkGame.TEAM_GUARDS)
                guards.Add(player);
            else
                thieves.Add(player);
        }

        int nTries = 10;
        for (int t = 0; t < nTries; t++)
        {
            all.Shuffle<NetPlayer>();

            for (int i = 0; i < all.Count; i++)
            {
                NetPlayer player = all[i];
                Server.setTeam(player, (i < guards.Count) ? NetworkGame.TEAM_GUARDS : NetworkGame.TEAM_THIEVES);
            }

            bool teamsUnchanged = true;
            foreach (NetPlayer player in guards)
            {
                if (player.team == NetworkGame.TEAM_THIEVES) { teamsUnchanged = false; break; }
            }
            foreach (NetPlayer player in thieves)
            {
                if (player.team == NetworkGame.TEAM_GUARDS) { teamsUnchanged = false; break; }
            }
            if (!teamsUnchanged) break; 
        }

        Server._instance.sendSystemChatMsg("Admin shuffled all players", true, true);
    }

	void _drawTeam( int team )
	{
		Color txtCol = (team==NetworkGame.TEAM_GUARDS)?new Color32(49,105,156,255):new Color32(181,51,51,255);
		GUI.color = new Color(1f,1f,1f,0.9f);
		GUILayout.BeginVertical((team==NetworkGame.TEAM_GUARDS)?"Lobby blue panel":"Lobby red panel");
		GUI.color = new Color32(152,150,138,255);
		
		GUILayout.BeginHorizontal();
			GUILayout.Space(14f);
			GUILayout.Label("Name", "Lobby player name", GUILayout.Width(145));
			GUILayout.Label("Lvl", "Lobby centered label", narrowColumnWidth);
			GUILayout.Label("K/D", "Lobby centered label", GUILayout.Width(28));
			GUILayout.Space(2);
			GUILayout.Label("Ping", "Lobby centered label", narrowColumnWidth);
		GUILayout.EndHorizontal();
		
		foreach(NetPlayer player in NetPlayer.players)
		{
			if(player.team != team) continue;
						
			GUILayout.BeginHorizontal(); // Base bar
			
			if(player == mouseOverPlayer)
			{
				GUI.color = new Color(1,1,1, 0.03f);
				GUILayout.Label(string.Empty, "Lobby player name", GUILayout.Width(0f));
				Rect barRect = GUILayoutUtility.GetLastRect();
				GUI.Label(barRect, "---", "Lobby my player");
			}
			else if(player.networkView.isMine)
			{
				GUI.color = new Color(0,0,0, 0.2f);
				GUILayout.Label(string.Empty, "Lobby player name", GUILayout.Width(0f));
				Rect barRect = GUILayoutUtility.GetLastRect();
				GUI.Label(barRect, "---", "Lobby my player");
			}
			else
			{
				GUILayout.Label(string.Empty, "Lobby player name", GUILayout.Width(0f));
			}
			
			GUI.color = txtCol;
			GUILayout.Label(string.Empty, (player.isReady)?"lobby ready":"lobby notready");
			GUILayout.Space(5f);
			
			string username = player.profile.username.Trim();
			if(username == string.Empty)
				username = player.profile.uid.ToString();
			if(username.Length > Config.maxBattleNameLength)
				username = username.Substring(0, Config.maxBattleNameLength);
			
			string playerName = username + " (" + player.playerClass.weapon_primary.name + ")";
			GUIContent content = new GUIContent(playerName, "user:"+player.profile.uid);
			GUILayout.Label(content, "Lobby player name", GUILayout.Width(145));
			
			if(player.profile.public_session_token == "guest")
				GUILayout.Label(string.Empty, "Lobby centered label", narrowColumnWidth);
			else
				GUILayout.Label(player.profile.level.ToString(), "Lobby centered label", narrowColumnWidth);
			GUILayout.Label(string.Format("{0}/{1}", player.kills, player.deaths), "Lobby centered label", GUILayout.Width(30));
			
			string pingStr = (player.ping > 0)?player.ping.ToString():"0";
			GUILayout.Label(pingStr, "Lobby centered label", narrowColumnWidth);

			if(Network.isServer && !player.networkView.isMine)
			{
				GUI.color = Color.white;
				if(GUILayout.Button(txt_kickPlayer, "kickBtn"))
				{
					Server.kickPlayer(player);
				}
			}
			else if(player.ping == -1)
			{
				GUILayout.Label("Adm", "Lobby centered label", GUILayout.Width(30));
			}

			if(Network.isServer && !player.networkView.isMine)
			{
				GUI.color = Color.white;
				if(GUILayout.Button(txt_forceTeamSwitch, (team==NetworkGame.TEAM_GUARDS)?"Force switch right":"Force switch left"))
				{
					// Request a team switch
					Server.setTeam(player, (team==NetworkGame.TEAM_GUARDS)?NetworkGame.TEAM_THIEVES:NetworkGame.TEAM_GUARDS);
				    Server._instance.sendSystemChatMsg(string.Format((team==NetworkGame.TEAM_GUARDS)?"Admin moved {0} to Thieves":"Admin moved {0} to Guards", player.profile.username), true, true);
                }
			}
			
			GUILayout.EndHorizontal(); // Base bar
		}

		GUILayout.EndVertical();	
		GUI.color = Color.white;
	}
	
	void _startMatch()
	{
#if !UNITY_EDITOR
		Debug.Log("Staring match");		
#endif
		Network.maxConnections = 0;
		_gameState.useState("loadMap");
	}
}
