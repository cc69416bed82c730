/*
 * Runs the multiplayer flows in the in-process game, stepping it through Play, with extra game
 * processes from PeerProcess for the other side; while a peer runs, the in-process game is stepped
 * in real time. Most tests start at login through Start, walk to the server list and either host
 * through the form or call Server_start directly. Registration is checked by asking MasterServer
 * for the host list, and opened ports by reading the router's mappings file under the fixture
 * root. The later tests check server-side rules and how the server list parses host comments.
 * Players, port and auto-quit time are static, so each test resets or restores them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>The server list, join, host, lobby, errors, NAT test, dedicated server and UPnP
/// across game processes (PeerProcess), then the rules they rest on.</summary>
public class NetworkTests
{
	static GameState Gs { get { return GameState.instance; } }
	/// <summary>
	/// Flattened so that layout line breaks and spacing don't matter to Contains; Play.Screen is
	/// the raw text.
	/// </summary>
	static string Screen { get { return PeerProcess.Flat(Play.Screen); } }
	static void Mapped(int port)
	{
		Assert.Contains("\tUDP\t" + port + "\t10.77.0.2:" + port + "\t", File.ReadAllText(Path.Combine(ServersFixture.Root, ".run", "router", "mappings.txt")));
	}

	/// <summary>The in-process game at login, the last test's players gone.</summary>
	static void Start()
	{
		// Players left from the last test would still count on the new server.
		NetPlayer.players.Clear();
		NetPlayer.myNetPlayer = null;
		Play.StartIn("_main");
		Play.Frames(1);
		Play.Until("Play as guest");
	}
	static void ToServerList() { Start(); ToList(); }
	static void ToList()
	{
		Play.Do("click Play as guest");
		Play.Do("click Start playing");
		Play.Until("Host a new game");
	}

	/// <summary>Hosts through CreateServerState (it opens the port by UPnP) on a free port.</summary>
	static void Host(params string[] form)
	{
		PeerProcess.AssertInLan();
		// Set before hosting so the server binds this port; a fixed port could still be held by
		// the last test.
		Config.serverPort = ServersFixture.FreePort();
		ToServerList();
		Play.Do("click Host a new game");
		Play.Until("Host game");
		// Each form command runs in order, such as "type 0 name" or "toggle 0".
		foreach (string c in form) Play.Do(c);
		Play.Do("click Host game");
		Play.Until("I'm ready!");
	}
	static NetPlayer HostNow()
	{
		Config.serverPort = ServersFixture.FreePort();
		Start();
		// Skips the host form; the NetPlayer read two frames later may be null if none was made by
		// then.
		Gs.Server_start("Rules", string.Empty);
		Play.Frames(2);
		return NetPlayer.myNetPlayer;
	}
	static HostData Registered(string name)
	{
		MasterServer.RequestHostList("SG_stealth");
		Play.Frames(1);
		// SingleOrDefault gives null when no host has the name and throws when two do.
		return MasterServer.PollHostList().SingleOrDefault(h => h.gameName == name);
	}
	static void JoinListed(string server)
	{
		// Waits in real time for the row to show, then clicks the button drawn just before
		// "Dedicated server", whatever text was waited for.
		PeerProcess.LiveUntil(server);
		Play.Do(PeerProcess.ButtonBefore(Play.Screen, "Dedicated server"));
	}

	// ---- the jobs ----

	[Fact]
	public void ServerListShowsTheDedicatedServerFiltersByNameAndJoinsIt()
	{
		PeerProcess.AssertInLan();
		using (PeerProcess ded = new PeerProcess("dedicated", "dedicated"))
		{
			ToServerList();
			PeerProcess.LiveUntil("Dedicated server 0/7 Open");
			// Field 0 filters by name; "zzz" matches no server.
			Play.Do("type 0 zzz");
			Assert.Contains("No servers found", Screen);
			Play.Do("type 1 hi");
			// Typing in field 1 must move focus to the global chat field.
			Assert.Equal("GlobalChatTextField", GUI.GetNameOfFocusedControl());
			// Upper case must still keep the row, or JoinListed below never finds it.
			Play.Do("type 0 DEDIC");
			JoinListed("Dedicated server");
			PeerProcess.LiveUntil("Server: Dedicated server 1/8");
			// Reads the dedicated server's own screen for the new guest's line.
			ded.Until("ms - Guest_");
		}
	}

	[Fact]
	public void JoiningAPrivateServerAsksItsPasswordShowsAWrongOneAndGivesUpOnASilentHost()
	{
		// Toggle 0 makes the room private and field 1 takes its password.
		Host("type 0 Private room", "toggle 0", "type 1 letmein");
		using (PeerProcess peer = PeerProcess.Guest("joiner"))
		{
			// A wrong password first, then the right one, each through a fresh join.
			foreach (string password in new[] { "guess", "letmein" })
			{
				peer.Join("Private room 1/8");
				peer.Until("This server is private.");
				peer.Send("type 0 " + password);
				// Waits for the peer to echo the typed text before pressing OK, so the password is
				// in the field.
				peer.Until("[t0] " + password);
				// Takes the number of the last OK button on the peer's screen.
				peer.Send("click " + Regex.Matches(peer.Screen, @"\[b(\d+)\] OK").Last().Groups[1].Value);
			}
			peer.Until("Wrong server password");
			peer.Until("Server: Private room 2/8");
			PeerProcess.LiveUntil(peer.Name + " (Pistol)");
		}

		// Port 0 lets the system pick; the listener accepts connections but never answers as a
		// game server would.
		TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		Start();
		Gs.state_connectToServer.hostData = new HostData { ip = new[] { "127.0.0.1" }, port = ((IPEndPoint)silent.LocalEndpoint).Port };
		Gs.useState("connect");
		Play.Until("Waiting for server connection (10)");
		// The countdown starts at 10, so 11 seconds leaves room for it to run out.
		Play.Until("No response from the server. Try another", 11);
		Play.Until("Host a new game", 5);
		silent.Stop();
	}

	[Fact]
	public void HostingCleansTheNameSetsPasswordAndPlayersOpensThePortAndRegisters()
	{
		// The pipes and the doubled space must go; "click 1" picks a limit of 4, as asserted
		// below.
		Host("type 0 My||  game", "toggle 0", "type 1 pw", "click 1");
		Assert.Contains("Server: My game 1/4", Screen);
		HostData h = Registered("My game");
		Assert.Equal((true, 1, 4), (h.passwordProtected, h.connectedPlayers, h.playerLimit));
		// The host comment starts with revision r1 and carries H as the kind of server.
		Assert.StartsWith("r1|", h.comment);
		Assert.Contains("|H|", h.comment);
		Mapped(Config.serverPort);
	}

	[Fact]
	public void LobbyControlsReachTheOtherPlayerAndLeavingOrIdlingEndsTheServer()
	{
		Host("type 0 Lobby");
		using (PeerProcess peer = PeerProcess.Guest("guest"))
		{
			peer.Join("Lobby 1/8");
			peer.Until("Server: Lobby 2/8");
			string guest = peer.Name;
			PeerProcess.LiveUntil(guest + " (Pistol)");
			peer.Click("Switch team");
			PeerProcess.LiveUntil(guest + " (Knife)");
			peer.Click("Revolver");
			PeerProcess.LiveUntil(guest + " (Revolver)");
			peer.Send("type 0 hello host");
			peer.Send("key Return");
			PeerProcess.LiveUntil(guest + " : hello host");

			Play.Do("toggle 1");
			peer.Until("[x1] Double damage");
			Play.Do("click Lock teams");
			peer.Until("-] Teams locked");
			// Captures the two buttons after the guest's row: group 1 kicks (used after the match
			// starts) and group 2 moves the player.
			var row = Regex.Match(Screen, Regex.Escape(guest) + @" \(\w+\) \S+ \S+ \[b(\d+)\] \[b(\d+)\]");
			Play.Do("click " + row.Groups[2].Value);
			peer.Until("Admin moved " + guest + " to Guards");
			Play.Do("click Switch all");
			peer.Until("Admin switched all players");
			Play.Do("click Guards and Thieves");
			Play.Do("click Warehouse");
			Play.Do("click OK");

			peer.Send("click I'm ready!");
			Play.Do("click I'm ready!");
			// Start match! shows only once both players are ready; it needs real time, since the
			// peer must send its ready state.
			PeerProcess.Live(() => Regex.IsMatch(Play.Screen, @"\[b\d+\] Start match!"), 10, () => Play.Screen);
			Play.Do("click " + row.Groups[1].Value);
			peer.Until("You've been kicked from the game / Lost server connection.");
			PeerProcess.LiveUntil("Server: Lobby 1/8");
		}
		Play.Do("click Leave");
		Play.Until("Start playing");
		// Leaving on purpose must not be shown as a lost connection.
		Assert.DoesNotContain("Lost server connection.", Screen);
		// Leaving also takes the server off the master server list.
		Assert.Null(Registered("Lobby"));

		// An idle public host quits after the auto-quit time.
		Config.autoQuitTime.val = 2;
		Config.serverPort = ServersFixture.FreePort();
		try
		{
			Play.Do("click Start playing");
			Play.Do("click Host a new game");
			Play.Until("Host game");
			Play.Do("click Host game");
			Play.Until("Server: Lobby");
			// Within three seconds the idle host has quit back to the menu.
			Play.Until("Start playing", 3);
			Assert.False(Network.isServer);
		}
		finally { Config.autoQuitTime.val = 600; }
	}

	[Fact]
	public void ErrorsShowLostConnectionAndAnUnreachableMasterServer()
	{
		PeerProcess.AssertInLan();
		using (PeerProcess ded = new PeerProcess("dedicated", "dedicated"))
		{
			ToServerList();
			JoinListed("Dedicated server");
			PeerProcess.LiveUntil("Server: Dedicated server");
		}
		// Killing the dedicated server leaves the client with this error.
		PeerProcess.LiveUntil("Error: LostConnection / Lost server connection.");
		Assert.Contains("Host a new game", Screen);

		Play.Do("click OK");
		// A file path in place of a folder makes the master server unreachable.
		Environment.SetEnvironmentVariable("MASTER_SERVER_DIR", Path.Combine(Play.Dir, "prefs.txt"));
		Play.Until("Error: Could not connect to master server / ConnectionFailed", 5);
		Assert.Contains("Start playing", Screen);
	}

	[Fact]
	public void NatTestFindsAPublicAddressAndTheHostRegistersWithoutNat()
	{
		HostNow();
		NATConnectionTest nat = Gs.GetComponent<NATConnectionTest>();
		Assert.Equal((true, false, false), (nat.doneTesting, nat.useNat, nat.enabled));
		HostData h = Registered("Rules");
		Assert.False(h.useNat);
		// The comment ends with the NAT tester's status as a number.
		Assert.EndsWith("|" + (int)ConnectionTesterStatus.PublicIPIsConnectable, h.comment);
	}

	[Fact]
	public void DedicatedServerRegistersStartsWithFourReadyPlayersAndReturnsToTheLobby()
	{
		PeerProcess.AssertInLan();
		Start();
		ServersFixture.Start();
		PeerProcess ded = new PeerProcess("dedicated", "dedicated");
		// Three clients named player1 to player3.
		PeerProcess[] peers = Enumerable.Range(1, 3).Select(i => new PeerProcess("player" + i)).ToArray();
		try
		{
			foreach (PeerProcess p in peers) p.ToServerList();
			ded.Until("Game state: lobby");
			int port = int.Parse(Regex.Match(ded.Screen, @"Server port: (\d+)").Groups[1].Value);
			// The dedicated server picks its port from 5780 to 5879.
			Assert.InRange(port, 5780, 5879);
			Mapped(port);
			foreach (PeerProcess p in peers)
			{
				p.Join("Dedicated server");
				p.Until("Player connected: " + p.Name);
				p.Send("click I'm ready!");
			}
			ToList();
			// The three peers fill 3 of the 7 places, so the in-process player joins as the
			// fourth.
			JoinListed("Dedicated server 3/7 Open");
			PeerProcess.LiveUntil("Player connected: " + Gs.GetComponent<UserProfile>().username);
			Play.Do("click I'm ready!");
			ded.Until("Game state: InGame");
			PeerProcess.Live(() => Application.loadedLevelName == "level_warehouse", 10, () => Play.Screen);
			// The peers leave before the host disconnects; the server must still go back to the
			// lobby and empty level.
			foreach (PeerProcess p in peers) p.Dispose();
			Play.Do("key Escape");
			Play.Do("click Disconnect from server");
			ded.Until("Game state: lobby");
			ded.Until("Loaded level: _empty");
			PeerProcess.LiveUntil("Host a new game", 5);
			Assert.DoesNotContain("Lost server connection.", Screen);
		}
		finally { foreach (PeerProcess p in peers.Append(ded)) p.Dispose(); }
	}

	[Fact]
	public void UPnPAddsThePortMappingOnTheRouter()
	{
		PeerProcess.AssertInLan();
		int port = ServersFixture.FreePort();
		UPnP upnp = new UPnP();
		upnp.OpenFirewallPort(port);
		Assert.True(upnp.upnpSuccess);
		Mapped(port);
	}

	// ---- the rules ----

	[Fact]
	public void ServerTakesOnlyThePlayersOrTheHostsTokenAlsoWithoutAPlayerOfItsOwn()
	{
		NetPlayer me = HostNow();
		NetworkView server = Server._instance.networkView;
		// A wrong token is ignored and the team stays 0.
		server.RPC("S_setTeam", RPCMode.Server, me.networkView.viewID, me.stok + 1, 1);
		Assert.Equal(0, me.team);
		server.RPC("S_setTeam", RPCMode.Server, me.networkView.viewID, me.stok, 1);
		Assert.Equal(1, me.team);
		// The server must still take the player's own token with no local player.
		NetPlayer.myNetPlayer = null; // as on the dedicated server
		server.RPC("S_setTeam", RPCMode.Server, me.networkView.viewID, me.stok, 0);
		Assert.Equal(0, me.team);
	}

	[Fact]
	public void ChatDropsMarkupJoinsLinesAndCutsLongMessages()
	{
		NetPlayer me = HostNow();
		Server.sendChatMsg(me, "<b>bold</b>", false);
		Server.sendChatMsg(me, " two\nlines\r ", false);
		Server.sendChatMsg(me, new string('x', 200), false);
		Play.Frames(1);
		Assert.DoesNotContain("bold", Screen);
		// Line breaks and surrounding spaces are removed: " two\nlines\r " becomes "twolines".
		Assert.Contains(": twolines", Screen);
		// 200 characters are cut to 128.
		Assert.Contains(" " + new string('x', 128) + " ", Screen);
		// Exactly one of the three messages counts as an error against the player.
		Assert.Equal(1, me.nErrors);
	}

	[Fact]
	public void LockedTeamsTravelInTheMatchInfoAndLeaveTheHostItsSwitch()
	{
		HostNow();
		Play.Do("click Lock teams");
		Assert.Matches(@"Unlock teams \[b\d+\] Switch team", Screen);
		string info = Gs.serializeMatchInfo();
		// Flipping the flag in the serialized info and reading it back must unlock the teams.
		Gs.deserializeMatchInfo(info.Replace("<lockedTeams>1", "<lockedTeams>0"));
		Play.Frames(1);
		Assert.Matches(@"] Lock teams \[b\d+\] Switch team", Screen);
	}

	static void List(params HostData[] hosts)
	{
		ServerList list = Gs.state_serverList.serverList;
		// One refresh: hosts not added between startUpdate and endUpdate drop out of the list.
		list.startUpdate();
		foreach (HostData h in hosts) list.addServer(h);
		list.endUpdate();
		Play.Frames(1);
	}
	static HostData Row(string name, string comment, int players, int limit, bool locked = false)
	{
		// The comment is "r1|date|" then kind|country|state|limit; the port is the name's length.
		return new HostData { gameName = name, comment = "r1|01/01/2020 10:00:00|" + comment, connectedPlayers = players, playerLimit = limit, passwordProtected = locked, ip = new[] { "127.0.0.1" }, port = name.Length };
	}

	[Fact]
	public void ServerListReadsRevisionKindCountryStateAndLimitFromTheHostComment()
	{
		ToServerList();
		HostData old = Row("Older build", "H|IT|L|3", 1, 4);
		// Swaps the revision for r0, so the row counts from an older build.
		old.comment = "r0" + old.comment.Substring(2);
		List(Row("Open", "H|IT|L|3", 1, 4), Row("Running", "D|DE|G|7", 2, 7), Row("Full game", "H|FR|L|3", 4, 4), Row("Private game", "H|ES|L|3", 1, 4, true), old, Row("Short", "H", 1, 4));
		// All six rows count, though Short and Older build are not drawn.
		Assert.Contains("Active servers 6", Screen);
		Assert.DoesNotContain("Short", Screen);
		Assert.Matches(@"\[b\d+\] Open 1/4 Open IT", Screen);
		// "-]" marks a disabled button; a running game shows its time, 0:00, in place of Open.
		Assert.Matches(@"\[b\d+-\] Running 2/7 0:00 DE", Screen);
		Assert.Matches(@"\[b\d+-\] Full game 4/4 Full FR", Screen);
		Assert.Matches(@"\[b\d+\] Private game 1/4 Open ES", Screen);
		Assert.DoesNotContain("Older build", Screen);
		Play.Do("click Hide private");
		Assert.DoesNotContain("Private game", Screen);
	}

	[Fact]
	public void ServerListDropsHostsMissingFromTheLatestListAndUpdatesTheOthers()
	{
		ToServerList();
		List(Row("Stays", "H|IT|L|3", 1, 4), Row("Goes away", "H|IT|L|3", 1, 4));
		Assert.Contains("Goes away", Screen);
		List(Row("Stays", "H|IT|L|3", 3, 4));
		Assert.Contains("Active servers 1", Screen);
		Assert.Contains("Stays 3/4", Screen);
		Assert.DoesNotContain("Goes away", Screen);

		// From the master server: once its last host is gone, the list is empty.
		string host = Path.Combine(Directory.CreateDirectory(Environment.GetEnvironmentVariable("MASTER_SERVER_DIR")).FullName, "lone.host");
		File.WriteAllLines(host, new[] { "gameType=SG_stealth", "gameName=Lone", "comment=r1|01/01/2020 10:00:00|H|IT|L|3", "connectedPlayers=1",
			"playerLimit=4", "passwordProtected=False", "useNat=False", "ip=127.0.0.1", "port=1", "pid=" + Environment.ProcessId });
		Play.Until("Lone", 5);
		File.Delete(host);
		// Deleting the file removes the list's last host, and the list must empty.
		Play.Until("No servers found", 5);
	}
}
