/*
 * Draws the in-match IMGUI overlay for the local player and applies a brightness (gamma) setting.
 * Update turns input into two flags, showInGameMenu and showQuickChat, which OnGUI reads. OnGUI
 * draws either the HUD or the pause menu, then the quick-chat wheel if it is held, then the
 * watermark. The HUD reads the local player's state from NetPlayer.myNetPlayer and match data from
 * _gameState. The gamma value is loaded from PlayerPrefs, changed by the menu slider, and pushed
 * to a global shader float each time it changes.
 */
using UnityEngine;
using System;

public class InGameState : MonoBehaviour {

	public GUISkin guiSkin;
	public GameState _gameState;
	public Watermark _watermark;
	public Texture2D allWhiteTex;
	
	public bool showInGameMenu;
	public bool showQuickChat;
	/// <summary>
	/// Cached so the slider can detect a change; kept in sync with the "gamma" PlayerPrefs key and
	/// the SG_GammaCorrection shader global.
	/// </summary>
	float gamma = 1.0f;
	
	void OnEnable() {
		// Restores the saved brightness (default 1) and applies it at once, so shaders use it
		// before the menu is ever opened.
		gamma = PlayerPrefs.GetFloat("gamma", 1f);
		Shader.SetGlobalFloat("SG_GammaCorrection", gamma);
	}
	
	void OnDisable() {
		StopAllCoroutines();
	}
	
	void OnEnterState (string oldStateName) {
		
	}
	
	void OnExitState (string newStateName) {
		
	}
	
	void Update () {
		
		// Held rather than toggled: the wheel is visible only while the middle mouse button is
		// down.
		showQuickChat = Input.GetMouseButton(2);
		
		if(Input.GetKeyDown(KeyCode.Escape)) {
			// Escape toggles the menu. While it is open, _drawInGameHUD draws the menu in place of
			// the whole HUD.
			showInGameMenu = !showInGameMenu;
		}
	}
	
	void OnGUI () {
		GUI.skin = guiSkin;
		
		_drawInGameHUD();
		
		if(showQuickChat) {
			_drawQuickChat();
		}
		
		_watermark.drawGUI();
	}
	   
	/// <summary>
	/// Places a 50x50 button centred on a point 100 px from center. Angle 0 is straight up and
	/// angles increase clockwise. At 0, dx=0 and dy=100, so the rect is at (cx-25, cy-125). At 90,
	/// dx=100 and dy=0, so the rect is at (cx+75, cy-25).
	/// </summary>
	void _drawQuickChatBtn(Vector2 center, float angle, string text) {
		float dx = Mathf.Sin(Mathf.Deg2Rad * angle)*100f;
		float dy = Mathf.Cos(Mathf.Deg2Rad * angle)*100f;
		Rect r = new Rect(center.x+dx-25, center.y-dy-25, 50, 50);
		GUI.Button(r, text);
	}
	    
	void _drawQuickChat() {
		
		int btns = 8;
		Vector2 center = new Vector2(Screen.width/2, Screen.height/2);
		float angle = 0;
		
		for(int i=0; i<btns; i++) {
			_drawQuickChatBtn(center, angle, i.ToString());
			// 360/8 is integer division giving 45, so the eight buttons labelled 0 to 7 sit at 0,
			// 45, ..., 315 degrees.
			angle += 360/btns;
		} 
	}
	
	
	
	void _drawInGameHUD() {
		
		if(showInGameMenu == false) {
			
			
			
			if(NetPlayer.myNetPlayer.team == NetworkGame.TEAM_GUARDS) {
				Rect r = new Rect(5, 5, 500, 300);
				
				// Drop-shadow pattern used throughout: draw the text in black 2 px down and right,
				// restore the rect, then draw it in white on top.
				GUI.color = Color.black;
				r.x += 2; r.y += 2;
				GUI.Label(r, "Defend the precious object!", "Objective text");
				GUI.color = Color.white;
				r.x -= 2; r.y -= 2;
				GUI.Label(r, "Defend the precious object!", "Objective text");
				
			}
			else if (NetPlayer.myNetPlayer.team == NetworkGame.TEAM_THIEVES) {
				Rect r = new Rect(5, 5, 48, 48);
				GUI.color = new Color(1.0f, 1.0f, 1.0f, 0.75f);
				GUI.Label(r, string.Empty, "Time left bg");
				GUI.color = Color.white;
				
				// The objective icon is drawn over the same 48x48 rect as the translucent
				// background.
				GUI.DrawTexture(r, _gameState.match.thiefObjectiveIcon);
				
				r = new Rect(60, 8, 500, 48);
				
				string txt = string.Format("Steal the {0}", _gameState.match.thiefObjectiveName);
				string txt_colored = string.Format("<color={0}>Steal the</color> <color={1}>{2}</color>", "#969696", Config.color_orangeText, _gameState.match.thiefObjectiveName);
				
				GUI.color = Color.black;
				r.x += 2; r.y += 2;
				GUI.Label(r, txt, "Objective text");
				GUI.color = Color.white;
				r.x -= 2; r.y -= 2;
				GUI.Label(r, txt_colored, "Objective text");
				
				if(NetPlayer.myNetPlayer.stolenObjects.Count > 0) {
					// The escape hint sits 20 px below the objective line.
					r.y += 20;
						
					foreach(InteractiveObjectTarget objTarget in NetPlayer.myNetPlayer.stolenObjects) {
						
						// An object counts as the objective when its param1 equals the objective
						// name. The break stops the hint from being drawn twice if more than one
						// stolen object matches.
						if(_gameState.match.thiefObjectiveName == objTarget.param1) {
							GUI.color = Color.black;
							r.x += 2; r.y += 2;
							GUI.Label(r, string.Format("<color={0}>Win the match by reaching one escape point!</color>", Config.color_orangeText), "Objective text");
							GUI.color = Color.white;
							r.x -= 2; r.y -= 2;
							GUI.Label(r, string.Format("<color={0}>Win the match by reaching one escape point!</color>", Config.color_orangeText), "Objective text");
							break;
						}
					}
				}
			}
			
			_drawCountdown();
			
			// Ammo widgets appear only for a non-knife weapon and a living player.
			if(NetPlayer.myNetPlayer.weaponType != PlayerWeapon.WeaponType.KNIFE && NetPlayer.myNetPlayer.hp>0) {
				if((NetPlayer.myNetPlayer.bulletsPerMagazine - NetPlayer.myNetPlayer.nShotsLeftInMagazine.val) <= 0) {
					Rect r = new Rect(0, 0, 300, 50);
					r.x = (Screen.width - r.width) / 2;
					r.y = Screen.height - 150;
					GUI.color = Color.black;
					r.x += 2; r.y += 2;
					GUI.Label(r, "Press <color=#d57801>[R]</color> to reload", "InGame msg");
					GUI.color = Color.white;
					r.x -= 2; r.y -= 2;
					GUI.Label(r, "Press <color=#d57801>[R]</color> to reload", "InGame msg");
				}
				
				Rect nShotsLeftRect = new Rect(0, 0, 100, 26);
				nShotsLeftRect.x = Screen.width - nShotsLeftRect.width - 5;
				nShotsLeftRect.y = Screen.height - nShotsLeftRect.height - 40;
				GUI.color = new Color(1.0f,1.0f,1.0f, 0.75f);
				GUI.Label(nShotsLeftRect, string.Empty, "Time left bg");
				GUI.color = Color.white;
				
				// Rounded to a whole number for display. The second label beside it always reads
				// "Inf".
				int nShots = Mathf.RoundToInt(NetPlayer.myNetPlayer.bulletsPerMagazine - NetPlayer.myNetPlayer.nShotsLeftInMagazine.val);
				
				nShotsLeftRect.x += 2; nShotsLeftRect.y += 2;
				GUI.color = Color.black;
				GUI.Label(nShotsLeftRect, nShots.ToString(), "Shots left");
				GUI.Label(nShotsLeftRect, "Inf", "Shots total left");
				nShotsLeftRect.x -= 2; nShotsLeftRect.y -= 2;
				GUI.color = Color.white;
				GUI.Label(nShotsLeftRect, nShots.ToString(), "Shots left");
				GUI.Label(nShotsLeftRect, "Inf", "Shots total left");
			}
			
			Rect hpRect = new Rect(0, 0, 200, 26);
			hpRect.x = Screen.width - hpRect.width - 5;
			hpRect.y = Screen.height - hpRect.height - 5;
			// The fill and text rects start 1 px inside the 200x26 background. The fill then moves
			// in another pixel and shrinks to 22 px high and at most 196 px wide, scaled by
			// hp/maxHP.
			Rect hpFillRect = new Rect(hpRect.x+1, hpRect.y+1, hpRect.width-2, 24f);
			// Rect is a struct, so this is a separate copy. Moving the fill rect below does not
			// move the text.
			Rect hpTextRect = hpFillRect;
			GUI.color = new Color(1.0f, 1.0f, 1.0f, 0.75f);
			GUI.Label(hpRect, string.Empty, "HP bg");
			GUI.color = Color.white;
			GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.9f);
			hpFillRect.x++;
			hpFillRect.y++;
			hpFillRect.height-=2;
			hpFillRect.width = (hpFillRect.width -2) * (NetPlayer.myNetPlayer.hp / NetPlayer.myNetPlayer.maxHP);
			GUI.DrawTexture(hpFillRect, allWhiteTex);
			GUI.color = Color.white;
			GUI.color = Color.black;
			hpTextRect.x += 2;
			hpTextRect.y += 2;
			GUI.Label(hpTextRect, "+", "HP plus");
			GUI.color = Color.white;
			hpTextRect.x -= 2;
			hpTextRect.y -= 2;
			GUI.Label(hpTextRect, "+", "HP plus");
			string hpTxt = string.Format("{0}", Mathf.RoundToInt(NetPlayer.myNetPlayer.hp));
			GUI.color = Color.black;
			hpTextRect.x += 2; 
			hpTextRect.y += 2;
			GUI.Label(hpTextRect, hpTxt, "HP txt");
			GUI.color = Color.white;
			hpTextRect.x -= 2; 
			hpTextRect.y -= 2;
			GUI.Label(hpTextRect, hpTxt, "HP txt");
			
			// The scoreboard replaces nothing; it is drawn over the HUD while Tab is held, and
			// only when the menu is closed.
			if(Input.GetKey(KeyCode.Tab)) {
				_drawMatchStats();
			}
		}
		else {
			// A 350x300 menu area centred on screen.
			Rect r = new Rect(0f, 0f, 350f, 300f);
			r.x = (Screen.width - r.width) / 2;
			r.y = (Screen.height - r.height) / 2;
			
			GUILayout.BeginArea(r);
			GUILayout.FlexibleSpace();
			GUILayout.BeginVertical("Panel", GUILayout.ExpandHeight(true));
			GUILayout.Space(20);
			GUILayout.BeginHorizontal();
				GUILayout.Space(20);
				GUILayout.Label("Brightness", "Small heading");
				// The slider's left end is 1.5 and its right end is 0.5, so dragging right lowers
				// gamma. Each change is applied to the shader and saved immediately.
				float newGamma = GUILayout.HorizontalSlider(gamma, 1.5f, 0.5f, GUILayout.Width(150f));
				if(gamma != newGamma) {
					gamma = newGamma;
					Shader.SetGlobalFloat("SG_GammaCorrection", gamma);
					PlayerPrefs.SetFloat("gamma", gamma);
				}
				GUILayout.Space(20);
			GUILayout.EndHorizontal();
			
			// The host can only close the server. A client disconnects and also turns off the
			// custom cursor. Both paths hide the menu.
			if(Network.isServer) {
				GUILayout.Space(20);
				if( GUILayout.Button("Close server") ) {
					_gameState.quitServer();
					showInGameMenu = false;
				}
			}
			else {
				GUILayout.Space(10);
				if( GUILayout.Button("Disconnect from server") ) {
					_gameState.leaveServer();
					NetworkGame.instance.useCustomCursor(false);
					showInGameMenu = false;
				}
			}
			
			GUILayout.FlexibleSpace();

			GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
				if( GUILayout.Button("Back to game") ) {
					showInGameMenu = false;
				}
				GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();

			GUILayout.EndVertical();
			
			GUILayout.EndArea();
		}
		
		
	}
	
	void _drawCountdown() {
		
		// Only Repaint events draw anything here, so the countdown labels take no part in layout
		// or input events.
		if(Event.current.type != EventType.Repaint)
			return;
		
		// The cast binds before %, so 125.7 becomes 125, giving min 2 and sec 5, shown as "02:05".
		int min = (int)(_gameState.countdown.val/60);
		int sec = (int)_gameState.countdown.val%60;
		
		Rect countdownR = new Rect(Screen.width - 80f, 5, 75, 26);
		
		GUI.color = new Color(1.0f,1.0f,1.0f, 0.75f);
		GUI.Label(countdownR, string.Empty, "Time left bg");
		GUI.color = Color.white;
		
		countdownR.x += 2; countdownR.y += 2;
		GUI.color = Color.black;
		GUI.Label(countdownR, string.Format("{0:00}:",min), "Time left min");
		GUI.Label(countdownR, string.Format("{0:00}",sec), "Time left secs");
		countdownR.x -= 2; countdownR.y -= 2;
		GUI.color = Color.white;
		GUI.Label(countdownR, string.Format("{0:00}:",min), "Time left min");
		GUI.Label(countdownR, string.Format("{0:00}",sec), "Time left secs");
	}
	
	/// <summary>
	/// Builds one scoreboard column for team with GUILayout: a score header, column titles, then
	/// one row per match player on that team. GUI.color is left set to the team colour afterwards,
	/// so the caller resets it.
	/// </summary>
	void _drawTeam(int team) {
		GUILayoutOption width = GUILayout.Width(30);
		Color32 col_team = (team == NetworkGame.TEAM_GUARDS)? new Color32(49,105,156,255): new Color32(181,51,51,255);
		
		GUILayout.BeginVertical();
		
		if(team == NetworkGame.TEAM_GUARDS) {
			GUILayout.Label(_gameState.nWin_guardsTeam.ToString(), "InGame blue score");
			// Overlays the team name on the rect of the score label just laid out.
			GUI.Label(GUILayoutUtility.GetLastRect(), _gameState.blueTeamLabel, "Blue team label");
		}
		else {
			GUILayout.Label(_gameState.nWin_thievesTeam.ToString(), "InGame red score");
			GUI.Label(GUILayoutUtility.GetLastRect(), _gameState.redTeamLabel, "Red team label");
		}
		
		GUILayout.BeginVertical(team == NetworkGame.TEAM_GUARDS? "InGame blue panel":"InGame red panel");
		
		GUI.color = new Color32(152,150,138,230); 
		GUILayout.BeginHorizontal();
		GUILayout.Space(20);
		GUILayout.Label("Name", "Lobby player name", GUILayout.Width(100));
		GUILayout.Label("Class", "Lobby centered label", GUILayout.Width(100));
		GUILayout.Label("Score", "Lobby centered label", width);				
		GUILayout.Label("Lvl", "Lobby centered label", width);				
		GUILayout.Label("K/D", "Lobby centered label", GUILayout.Width(48));
		GUILayout.Width(2);
		GUILayout.Label("Ping", "Lobby centered label", width);
		GUILayout.EndHorizontal();
		
		
		foreach(MatchPlayer matchPlayer in _gameState.match.players) {
			// Rows come from the match roster, not from the connected players. This lets a player
			// who has left still appear, marked Disconnected.
			if(matchPlayer.team != team)
				continue;
			GUILayout.BeginHorizontal();
			
			NetPlayer netPlayer = NetPlayer.findNetPlayerByUID(matchPlayer.uid);
			if( netPlayer != null) {
				bool isAlive = (netPlayer.hp > 0f);
				GUI.enabled = isAlive;
				
				GUILayout.Label(isAlive? string.Empty : "D", "Lobby player name", GUILayout.Width(10));
				
				GUILayout.Space(8);
				
				// The local player's row gets a "---" marker drawn in the rect of a zero-width
				// label. Other rows use the same label so the columns stay aligned.
				if(netPlayer.networkView.isMine) {
					GUI.color = new Color(0, 0, 0, 0.3f);
					GUILayout.Label(string.Empty, "Lobby player name", GUILayout.Width(0));
					Rect r = GUILayoutUtility.GetLastRect();
					GUI.Label(r, "---", "InGame my player");
				}
				else {
					GUILayout.Label(string.Empty, "Lobby player name", GUILayout.Width(0));
				}
				
				GUI.color = col_team;
				
				// Blank or whitespace-only names fall back to the uid. Longer names are cut to
				// Config.maxBattleNameLength characters.
				string username = netPlayer.profile.username.Trim();
				if(username == string.Empty)
					username = netPlayer.profile.uid.ToString();

				if(username.Length > Config.maxBattleNameLength)
					username = username.Substring(0, Config.maxBattleNameLength);
				
				// The tooltip carries "user:" plus the uid.
				GUIContent txt = new GUIContent(username, "user:"+netPlayer.profile.uid);
				
				GUILayout.Label(txt, "Lobby player name", GUILayout.Width(100));
				GUILayout.Label(string.Format("{0}", netPlayer.playerClass.weapon_primary.name), "Lobby centered label", GUILayout.Width(100));
				GUILayout.Label("-", "Lobby centered label", width);
				
				// Guests show "-" in the level column.
				if(netPlayer.profile.public_session_token == "guest") {
					GUILayout.Label("-", "Lobby centered label", width);
				}
				else {
					GUILayout.Label(netPlayer.profile.level.ToString(), "Lobby centered label", width);
				}
				
				GUILayout.Label(string.Format("{0}/{1}", netPlayer.kills, netPlayer.deaths), "Lobby centered label", GUILayout.Width(50));
				// A ping of zero or below is shown as "0".
				string ping = netPlayer.ping > 0? netPlayer.ping.ToString(): "0";
				GUILayout.Label(ping, "Lobby centered label", width);
				
				GUI.enabled = true;
			}
			else {
				GUILayout.Label(string.Empty, "Lobby player name", GUILayout.Width(10));
							
				GUILayout.Space(8);

				GUI.color = col_team;
	
				GUILayout.Label(matchPlayer.username, "Lobby player name", GUILayout.Width(100));
				GUILayout.Label("Disconnected", "Lobby centered label");				
			}

			GUILayout.EndHorizontal();
		}
		
		GUILayout.EndVertical();
		
		GUILayout.EndVertical();
	}
	
	/// <summary>
	/// Lays out a full-screen vertical group whose flexible spaces centre the two team columns side
	/// by side, with a row of match options beneath them.
	/// </summary>
	void _drawMatchStats() {
		
		GUI.color = new Color(1f,1f,1f,0.95f);
		
		GUILayout.BeginVertical(GUILayout.Height(Screen.height));
		GUILayout.FlexibleSpace();
		
		GUILayout.BeginHorizontal(GUILayout.Width(Screen.width));
			GUILayout.FlexibleSpace();
			// Reset before each column because _drawTeam leaves GUI.color at its team colour.
			GUI.color = new Color(1f,1f,1f,0.95f);
			_drawTeam(NetworkGame.TEAM_GUARDS);
			GUI.color = new Color(1f,1f,1f,0.95f);
			_drawTeam(NetworkGame.TEAM_THIEVES);
			GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		
		GUI.color = new Color(1f,1f,1f,0.95f);
		
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal("InGame match options");
		
			GUI.color = new Color32(152,150,138,230); 
			GUILayout.Label("Mode:", "Lobby player name");
			GUILayout.Space(5);
			// The mode name comes from gameModes indexed by the match's selectedGameModeIndex.
			GUILayout.Label(_gameState.gameModes[_gameState.match.selectedGameModeIndex].name_en, "Lobby player name");
			GUILayout.FlexibleSpace();
			GUILayout.Label("Map:", "Lobby player name");
			GUILayout.Space(5);
			GUILayout.Label(_gameState.currentMap.name_en, "Lobby player name");
			GUILayout.FlexibleSpace();
			GUILayout.Label("Friendly Fire:", "Lobby player name");
			GUILayout.Space(5);
			GUILayout.Label((_gameState.match.opt_friendlyFire)?"ON":"OFF", "Lobby player name");
			GUILayout.FlexibleSpace();
			GUILayout.Label("Double Damage:", "Lobby player name");
			GUILayout.Space(5);
			GUILayout.Label((_gameState.match.opt_doubleDamage)?"ON":"OFF", "Lobby player name");
			
			GUI.color = Color.white;
		
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		
		GUILayout.EndHorizontal();
		
		
		
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		
		GUI.color = Color.white;
	}
}
