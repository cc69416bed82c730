/*
 * Drives the server browser menu. A coroutine asks the master server for the host list every three
 * seconds while not connected, and Update merges each polled batch into serverList between
 * startUpdate and endUpdate. OnGUI draws the list beside the global chat, and each row is filtered
 * by name, revision and privacy before drawServerButton draws it. Clicking an open server stores
 * its host data on the game state and switches to the connect state. OnEnable sets the Color
 * fields that drawServerButton reads to tint row text.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class ServerListState : MonoBehaviour
{
    public GUISkin guiSkin;
    public bool showNatType;
    public GlobalChat _globalChat;
    public GameState _gameState;
    public VersionInfo versionInfoPrefab;
    public AudioListener menuAudioListener;

    /// <summary>
    /// True while the filter text field holds keyboard focus; it drives the caret handling near the
    /// end of _drawServerList.
    /// </summary>
    public bool focus_on_filter = false;

    /// <summary>
    /// When false, password protected servers are left out of the list.
    /// </summary>
    public bool showPrivateServers = true;
    /// <summary>
    /// Case-insensitive substring matched against each server's game name; empty shows every
    /// server.
    /// </summary>
    public string serverFilter = string.Empty;

    Vector2 serverlistScrollbar = Vector2.zero;
    public ServerList serverList = new ServerList();

    /// <summary>
    /// Row text tints: normal for enabled rows not under the mouse, inactive for disabled rows,
    /// inactiveHover for disabled rows under the mouse.
    /// </summary>
    Color serverListItemTxt_normal;
    Color serverListItemTxt_inactive;
    Color serverListItemTxt_inactiveHover;

    /// <summary>
    /// Used for enabled rows under the mouse: active while the left button is held, activeHover
    /// otherwise; both hold the same value.
    /// </summary>
    Color serverListItemTxt_active;
    Color serverListItemTxt_activeHover;

    // Use this for initialization
    void OnEnable()
    {
        serverListItemTxt_normal = new Color32(220, 216, 205, 255);
        serverListItemTxt_inactive = new Color32(137, 130, 124, 255);
        serverListItemTxt_inactiveHover = new Color32(177, 170, 164, 255);

        serverListItemTxt_active = new Color32(30, 30, 30, 255);
        serverListItemTxt_activeHover = new Color32(30, 30, 30, 255);

        // Polling starts on enable, and OnDisable stops it along with any other coroutine on this
        // component.
        StartCoroutine(refreshServerList());
    }
    void OnDisable()
    {
        StopAllCoroutines();
    }
    void OnEnterState(string oldStateName)
    {
        menuAudioListener.enabled = true;
    }
    void OnExitState(string newStateName)
    {
    }
    void Update()
    {
        // Polled hosts are merged in a single update pass and the host list is then cleared, so
        // the same batch is not added again on the next frame.
        if (MasterServer.PollHostList().Length > 0)
        {
            serverList.startUpdate();

            foreach (HostData host in MasterServer.PollHostList())
            {
                serverList.addServer(host);
            }

            serverList.endUpdate();

            MasterServer.ClearHostList();
        }
    }
    void OnMasterServerEvent(MasterServerEvent ev)
    {
        // An empty host list never reaches Update: the servers that went away are dropped here.
        if (ev == MasterServerEvent.HostListReceived && MasterServer.PollHostList().Length == 0)
        {
            serverList.startUpdate();
            serverList.endUpdate();
        }
    }
    void OnGUI()
    {
        GUI.skin = guiSkin;

        // The server list and chat sit side by side inside the shared window, with the footer
        // after them; each Begin call must stay paired with its End.
        NetworkGame.instance.beginWindow(true, string.Empty, false, true);

        GUILayout.BeginHorizontal();

        GUILayout.BeginVertical();
        _drawServerList();
        GUILayout.EndVertical();

        GUILayout.Space(5);

        _globalChat.draw();

        GUILayout.EndHorizontal();

        NetworkGame.instance.drawFooter();
        NetworkGame.instance.endWindow();

        _globalChat.handleTooltips();
    }

    void _drawServerList()
    {
        GUILayout.BeginVertical("Panel");

        GUILayout.BeginHorizontal("Panel header dark");

        if (GUILayout.Button("Host a new game", "button_small_font", GUILayout.Width(150)))
        {
            _gameState.useState("createServer");
        }

        string globalPlayersNumberString = string.Empty;

        GUILayout.FlexibleSpace();

        GUILayout.Label("Active servers", "ServerList info");
        GUILayout.Label(string.Format("<color={0}>{1}</color>", Config.color_orangeText, serverList.serverCount), "ServerList info number");

        GUILayout.FlexibleSpace();

        GUILayout.Label("Players online", "ServerList info");
        GUILayout.Label(string.Format("<color={0}>{1}{2}</color>", Config.color_orangeText, globalPlayersNumberString, _globalChat.numPlayersInChat), "ServerList info number");
        
        GUILayout.FlexibleSpace();

        GUILayout.EndHorizontal();

        serverlistScrollbar = GUILayout.BeginScrollView(serverlistScrollbar, false, true);

        // Stays true if every server is skipped, so "No servers found" shows both when none exist
        // and when all are filtered out.
        bool noServerFound = true;
        for (int i = 0; i < serverList.serverCount; i++)
        {
            ServerInfo server = serverList.getServer(i);

            if (serverFilter != string.Empty)
            {
                if (!server.hostData.gameName.ToLower().Contains(serverFilter.ToLower()))
                    continue;
            }
  
            // Host comment is a '|' separated record: token 0 is "r" plus the revision, token 3
            // the country, token 5 the max players, token 6 the NAT type.
            string[] tokens = server.hostData.comment.Split('|');
            string special = string.Empty;
            // Rows from other revisions are hidden before any other check; e.g. with revision 42
            // only a first token of exactly "r42" passes.
            if(tokens[0] != "r" + versionInfoPrefab.revisionNumber)
                continue;
            // With fewer than four tokens there is no country token, so the row is skipped.
            if (tokens.Length < 4)
                continue;

            string country = tokens[3];

            // -1 means the max players was absent or unparsable and is shown as such.
            int maxPlayers = -1;
            // With no token 5, maxPlayers stays -1. For a non-dedicated server the parsed value is
            // raised by one, so a token of "8" shows as 9.
            if (tokens.Length > 5)
            {
                if (int.TryParse(tokens[5], out maxPlayers))
                {
                    if (!server.isDedicated)
                        maxPlayers++;
                }
                else
                {
                    // TryParse sets its out value to 0 on failure, so -1 is restored here.
                    maxPlayers = -1;
                }
            }

            if (server.hostData.passwordProtected && !showPrivateServers)
                continue;

            noServerFound = false;

            // Full or in-game rows draw disabled, so their button can't be clicked and
            // drawServerButton picks the inactive tints.
            GUI.enabled = !(server.isFull || server.inGame);

            string serverName = server.hostData.gameName.Trim();
            if(serverName.Length > Config.maxServerNameLength)
                serverName = serverName.Substring(0, Config.maxServerNameLength);
            // With showNatType on, the name column shows the host's NAT type from token 6 in place
            // of the server name; a missing or unparsable token shows "-".
            if (showNatType)
            {
                int natType;
                if (tokens.Length > 6 && int.TryParse(tokens[6], out natType))
                {
                    // Values not listed fall to the enum's ToString, which gives the member name,
                    // or the number itself if no member has that value.
                    ConnectionTesterStatus type = (ConnectionTesterStatus)natType;
                    switch (type)
                    {
                        case ConnectionTesterStatus.LimitedNATPunchthroughPortRestricted:
                            serverName = "Port restricted";
                            break;
                        case ConnectionTesterStatus.LimitedNATPunchthroughSymmetric:
                            serverName = "Symmetric";
                            break;
                        case ConnectionTesterStatus.NATpunchthroughAddressRestrictedCone:
                            serverName = "Address restricted cone";
                            break;
                        case ConnectionTesterStatus.NATpunchthroughFullCone:
                            serverName = "Full cone";
                            break;
                        case ConnectionTesterStatus.PublicIPIsConnectable:
                            serverName = "Public ip";
                            break;
                        case ConnectionTesterStatus.PublicIPPortBlocked:
                            serverName = "Public ip, port blocked";
                            break;
                        default:
                            serverName = type.ToString();
                            break;
                    }
                }
                else
                {
                    serverName = "-";
                }
            }

            if (server.inGame)
            {
                // Time left is match start plus five minutes minus now; e.g. a match started 2:30
                // ago shows 2:30. Once past the end both parts go negative or zero, and the checks
                // hold the display at 0:00.
                DateTime matchEndTime = server.matchStartTime.Add(new TimeSpan(0, 5, 0));
                TimeSpan matchEndCountdownTs = matchEndTime - DateTime.UtcNow;
                int min = matchEndCountdownTs.Minutes;
                int sec = Mathf.Max(0, matchEndCountdownTs.Seconds);
                if (sec < 0 || min < 0)
                {
                    sec = 0;
                    min = 0;
                }
                
                // The click result is ignored for in-game and full rows, so only open rows lead to
                // a connection.
                drawServerButton(string.Format("{0} {1}", serverName, special), string.Format("{0}:{1:00}", min, sec), server.isDedicated, server.hostData.passwordProtected, server.hostData.connectedPlayers, maxPlayers, country);
            }
            else if (server.isFull)
            {
                drawServerButton(string.Format("{0} {1}", serverName, special), "Full", server.isDedicated, server.hostData.passwordProtected, server.hostData.connectedPlayers, maxPlayers, country);
            }
            else
            {
                // A click copies the host data onto the connect state before switching to it, so
                // that state knows which server to join.
                if (drawServerButton(string.Format("{0} {1}", serverName, special), "Open", server.isDedicated, server.hostData.passwordProtected, server.hostData.connectedPlayers, maxPlayers, country))
                {
                    _gameState.state_connectToServer.hostData = server.hostData;
                    _gameState.useState("connect");
                }
            }

            // Reset after each row so a disabled row does not carry over to the next one.
            GUI.enabled = true;
        }

        GUI.enabled = true;

        if (noServerFound)
        {
            GUILayout.Label("No servers found", "Small heading");
        }

        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal("Panel footer dark");

        GUI.SetNextControlName("FilterByName");
        serverFilter = GUILayout.TextField(serverFilter, GUILayout.Width(150), GUILayout.Height(26));

        // While the filter has focus, the caret is pushed to the end of the text with nothing
        // selected, so typing appends rather than replacing the text. Focus moved elsewhere ends it.
        if (focus_on_filter && GUI.GetNameOfFocusedControl() != "FilterByName")
            focus_on_filter = false;
        if (focus_on_filter)
        {
            GUI.FocusControl("FilterByName");
            TextEditor te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            if (te != null)
            {
                te.pos = 100000;
                te.SelectNone();
            }
        }

        // Focus gained by clicking the field turns the flag on, and the caret handling above then
        // runs from the next GUI pass.
        if (GUI.GetNameOfFocusedControl() == "FilterByName" && !focus_on_filter)
        {
            focus_on_filter = true;
            Debug.Log("Focus on filter!");
        }

        // The placeholder is drawn over the text field's rect, taken from the last layout control,
        // only while the filter is empty.
        if(serverFilter == string.Empty)
        {
            Rect rect = GUILayoutUtility.GetLastRect();
            GUI.Label(rect, "<i>Filter by name</i>", "TextField help");
        }

        
        
        GUILayout.FlexibleSpace();
        if (showPrivateServers)
        {
            if (GUILayout.Button("Hide private", "button_small_font", GUILayout.Width(110)))
            {
                showPrivateServers = false;
            }
        }
        else
        {
            if (GUILayout.Button("Show private", "button_small_font", GUILayout.Width(110)))
            {
                showPrivateServers = true;
            }
        }

        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Draws one row as an empty button and overlays its columns as labels at fixed offsets: name
    /// 320 wide, then players as n/max, status and country, 50 wide each. It returns whether the
    /// button was clicked. The text tint depends on GUI.enabled, hover and the left mouse button,
    /// and GUI.color is reset to white before returning.
    /// </summary>
    bool drawServerButton(string text, string status, bool isDedicated, bool needPassword, int nPlayer, int maxPlayers, string country)
    {
        bool retVal = GUILayout.Button(string.Empty, "Server list item");
        Rect lastRect = GUILayoutUtility.GetLastRect();
        // Input.mousePosition has its origin at the bottom left, so y is flipped into GUI space
        // before the hover test.
        Vector2 adjustedMousePos = GUIUtility.ScreenToGUIPoint(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
        bool hover = lastRect.Contains(adjustedMousePos);
        // The rect is nudged 3 right and 5 down for the lock icon, and y is restored before the
        // text columns are placed.
        lastRect.x += 3;
        lastRect.y += 5;

        if (needPassword)
        {
            GUI.color = new Color(1, 1, 1, 0.5f);
            GUI.Label(lastRect, string.Empty, "Locked");
            GUI.color = Color.white;
        }

        lastRect.y -= 5;
        if (hover)
        {
            if (GUI.enabled)
            {
                if (Input.GetMouseButton(0))
                {
                    GUI.color = serverListItemTxt_active;
                }
                else
                {
                    GUI.color = serverListItemTxt_activeHover;
                }
            }
            else
            {
                GUI.color = serverListItemTxt_inactiveHover;
            }
        }
        else
        {
            if (GUI.enabled)
            {
                GUI.color = serverListItemTxt_normal;
            }
            else
            {
                GUI.color = serverListItemTxt_inactive;
            }
        }

        // Relative to the row's left edge, the name starts at 18, players at 339, status at 390
        // and country at 441.
        lastRect.x += 15;
        lastRect.width = 320;
        GUI.Label(lastRect, text, "Server list item text");

        lastRect.x += 321;
        lastRect.width = 50;
        // A maxPlayers of -1 shows as e.g. "3/-1".
        GUI.Label(lastRect, string.Format("{0}/{1}", nPlayer, maxPlayers), "Server list item text center");

        lastRect.x += 51;
        GUI.Label(lastRect, status, "Server list item text center");

        lastRect.x += 51;
        GUI.Label(lastRect, country, "Server list item text center");

        GUI.color = Color.white;

        return retVal;
    }

    /// <summary>
    /// Waits one second, then every three seconds requests the hosts registered under
    /// Config.serverID, but only while this instance is neither client nor server. Clearing first
    /// means Update only sees the reply to the new request.
    /// </summary>
    IEnumerator refreshServerList()
    {
        yield return new WaitForSeconds(1);

        while (true)
        {
            if (!Network.isClient && !Network.isServer)
            {
                MasterServer.ClearHostList();
                MasterServer.RequestHostList(Config.serverID);
            }

            yield return new WaitForSeconds(3);
        }
    }
}
