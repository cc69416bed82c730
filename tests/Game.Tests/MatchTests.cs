using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The match, results, replay, guard bot, pooled bullets, portal login and the match's rules,
/// played by a host with its own player and, where a rule needs another player, a second game
/// process joining it (PeerProcess).</summary>
public class MatchTests
{
	const string ServerName = "MatchHost";
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	static NetPlayer Me { get { return NetPlayer.myNetPlayer; } }
	static NetPlayer Other { get { return NetPlayer.players.First(np => np != Me); } }
	static Vector3 Pos(NetPlayer np) { return np.actor.transform.position; }

	/// <summary>From the client's main scene to the lobby of a game hosted here: as a guest, or as a
	/// new account user (password "pw").</summary>
	static void ToLobby(string user = null)
	{
		PeerProcess.AssertInLan();
		ServersFixture.Start();
		Config.serverPort = ServersFixture.FreePort();
		// The players of an earlier test's world (its objects were dropped without OnDisable).
		NetPlayer.players.Clear();
		Play.StartIn("_main");
		Play.Until("Play as guest");
		if (user == null) {
			Play.Do("click Play as guest");
		} else {
			ServersFixture.AddUser(user, "pw");
			Play.Do("type 0 " + user);
			Play.Do("type 1 pw");
			Play.Do("click Login");
		}
		PeerProcess.LiveUntil("Start playing");
		Play.Do("click Start playing");
		Play.Until("Host a new game");
		Play.Do("click Host a new game");
		Play.Until("Host game");
		Play.Do("type 0 " + ServerName);
		Play.Do("click Host game");
		Play.Until("I'm ready!");
	}

	/// <summary>A second client joining the lobby as a guest, or as a new account user; a thief
	/// after switching team; ready.</summary>
	static PeerProcess Join(bool thief, string user = null)
	{
		PeerProcess peer = user == null ? PeerProcess.Guest("peer") : new PeerProcess(user);
		try {
			if (user != null) {
				ServersFixture.AddUser(user, "pw");
				peer.Click("Start game");
				peer.Until("Play as guest");
				peer.Send("type 0 " + user);
				peer.Send("type 1 pw");
				peer.Send("click Login");
				peer.Click("Start playing");
			}
			peer.Join(ServerName);
			// Its profile reaches the host once the host has given it its token.
			peer.Until("Player connected: " + (user ?? peer.Name));
			if (thief) { peer.Send("click Switch team"); peer.Send("wait 1"); }
			peer.Send("click I'm ready!");
			PeerProcess.Live(() => NetPlayer.players.Count == 2 && Other.isReady && Other.team == (thief ? 1 : 0), 20, () => "the peer never got ready:\n" + peer.Screen);
		} catch {
			peer.Dispose();
			throw;
		}
		return peer;
	}

	/// <summary>The host (a thief after switching team) gets ready and starts the match.</summary>
	static void StartMatch(bool thief, PeerProcess peer = null)
	{
		if (thief) Play.Do("click Switch team");
		Play.Do("click I'm ready!");
		Play.Do("click Start match!");
		PeerProcess.LiveUntil("Press T to write a chat message to your team");
		if (peer != null) peer.Until("Press T to write a chat message to your team");
	}

	/// <summary>Steps the game for the seconds in real time (a peer plays along).</summary>
	static void Real(float seconds)
	{
		Stopwatch w = Stopwatch.StartNew();
		PeerProcess.Live(() => w.Elapsed.TotalSeconds >= seconds, seconds + 5, () => "");
	}

	/// <summary>Holds the movement keys (of the peer, when given) toward the target, one axis at a
	/// time, watching the player here.</summary>
	static void WalkTo(NetPlayer np, Vector3 target, PeerProcess peer = null)
	{
		for (int i = 0; i < 20 && GameState.instance.currentState is InGameState; i++) {
			Vector3 d = target - Pos(np);
			if (Mathf.Abs(d.x) < 0.5f && Mathf.Abs(d.z) < 0.5f) return;
			bool x = Mathf.Abs(d.x) > Mathf.Abs(d.z);
			float dist = Mathf.Abs(x ? d.x : d.z);
			string hold = string.Format(Inv, "hold {0} {1}", x ? (d.x > 0 ? "D" : "A") : (d.z > 0 ? "W" : "S"), Mathf.Max(0.03f, dist / 5f - 0.1f));
			if (peer != null) { peer.Send(hold); Real(dist / 5f + 0.8f); }
			else if (NetPlayer.players.Count > 1) { Terminal.Execute(hold); Real(dist / 5f + 0.4f); }
			else { Terminal.Execute(hold); Play.Frames(Mathf.CeilToInt(dist * 6) + 10); }
		}
	}

	/// <summary>The pointer on the floor 3 units from the player toward the target: the screen is
	/// centered on the player, 20 units high (as the camera sees it from above).</summary>
	static string Aim(Vector3 from, Vector3 target)
	{
		Vector3 d = (target - from).normalized * 3 * (Screen.height / 20f);
		return string.Format(Inv, "mouse {0} {1}", Screen.width / 2f + d.x, Screen.height / 2f + d.z);
	}

	static void Shoot(Vector3 target)
	{
		Play.Do(Aim(Pos(Me), target));
		Play.Do("button 0");
		Real(0.3f);
	}

	static InteractiveObjectTarget Objective(bool theTarget)
	{
		string name = GameState.instance.match.thiefObjectiveName;
		return UnityEngine.Object.FindObjectsOfType<InteractiveObjectTarget>().First(t => (t.param1 == name) == theTarget);
	}

	static Vector3 Exit { get { return UnityEngine.Object.FindObjectOfType<ThiefExitPoint>().transform.position; } }

	static List<string> Log()
	{
		List<string> lines = new List<string>();
		UnityEngine.Debug.Logged += l => { lock (lines) lines.Add(l); };
		return lines;
	}

	// ---- the match ----

	[Fact]
	public void GuardSeesTheHudAndMovesAimsShootsReloadsAndUsesTheMenus()
	{
		ToLobby();
		StartMatch(false);
		Assert.Contains("The thieves are going to steal something precious, defend the map!", Play.Screen);
		Assert.Contains("Defend the precious object!\n05:\n00", Play.Screen);
		Assert.Contains("12\nInf", Play.Screen);
		Assert.Contains("+\n100", Play.Screen);

		Vector3 start = Pos(Me);
		Play.Do("hold W 1");
		Play.Frames(30);
		Assert.InRange(Pos(Me).z - start.z, 4.5f, 6f);

		// The pointer right of the player turns it east; a shot uses a round, R reloads.
		Play.Do("mouse 900 384");
		Assert.Equal(90f, Me.actor.rotYTarget.val, 1f);
		Play.Do("button 0");
		Assert.Contains("11\nInf", Play.Screen);
		Play.Frames(60);
		Play.Do("key R");
		Assert.Contains("12\nInf", Play.Screen);
		Assert.True(Me.localPlayer.spotlightEnabled);
		Play.Do("key F");
		Assert.False(Me.localPlayer.spotlightEnabled);
		// The door in the east stops guards (its north face is at z 0.5).
		WalkTo(Me, new Vector3(40, 0, 10));
		Play.Do("hold S 4");
		Play.Frames(120);
		Assert.Equal(1f, Pos(Me).z, 0.1f);

		Play.Do("hold Tab 0.5");
		Assert.Contains(Me.profile.username + "  Pistol  -  -  0/0", Play.Screen);
		Assert.Contains("Mode:  Guards and Thieves  Map:  Warehouse  Friendly Fire:  ON  Double Damage:  OFF", Play.Screen);

		Play.Do("key T");
		Play.Do("type 0 hold the door");
		Play.Do("key Return");
		Assert.Contains("[TEAM] " + Me.profile.username + ": hold the door", Play.Screen);

		Play.Do("key Escape");
		Play.Do("slide 0 0.8");
		Assert.Equal(0.8f, PlayerPrefs.GetFloat("gamma", 1f));
		Play.Do("click Close server");
		Play.Until("Start playing");
	}

	[Fact]
	public void AStabAndShotsBetweenTwoPlayersKillAndTheVictimRespawns()
	{
		ToLobby();
		using (PeerProcess thief = Join(true)) {
			StartMatch(false, thief);
			NetPlayer victim = Other;
			// The guard walks up to the thief, whose knife stabs it (the thief's pointer north).
			WalkTo(Me, Pos(victim) + new Vector3(0, 0, 1.6f));
			thief.Send(Aim(Pos(victim), Pos(Me)));
			thief.Send("button 0");
			PeerProcess.LiveUntil("+\n50");

			Shoot(Pos(victim));
			thief.Until("+\n55");
			for (int i = 0; i < 3; i++) Shoot(Pos(victim));
			string kill = Me.profile.username + " killed " + thief.Name;
			PeerProcess.LiveUntil(kill);
			PeerProcess.Live(() => thief.Screen.Contains(kill) && thief.Screen.Contains("Killed by " + Me.profile.username + " / Respawn in"), 5, () => thief.Screen);
			Assert.Equal(1, Me.kills);
			Assert.Equal(1, victim.deaths);
			thief.Until("+\n80", 15);
			Assert.Equal(80f, victim.hp);
		}
	}

	[Fact]
	public void ThievesPassTheGuardDoorAndSlowDownInTheZone()
	{
		ToLobby();
		StartMatch(true);
		WalkTo(Me, new Vector3(40, 0, -5));
		WalkTo(Me, new Vector3(40, 0, 5));
		Assert.Equal(5f, Pos(Me).z, 0.5f);
		WalkTo(Me, new Vector3(-23, 0, -10));
		Assert.True(Me.actor.slowdown);
		float z = Pos(Me).z;
		Play.Do("hold S 1");
		Play.Frames(30);
		Assert.InRange(z - Pos(Me).z, 0.1f, 1f);
	}

	// ---- results ----

	[Fact]
	public void ThiefStealsTheObjectiveAndEscapesThenTheResultsAndTheNewRatingShow()
	{
		ToLobby("thief14");
		StartMatch(true);
		string objective = GameState.instance.match.thiefObjectiveName;
		Assert.Contains("Match objective: steal the " + objective + " and escape", Play.Screen);
		WalkTo(Me, Objective(true).transform.position);
		Assert.Contains("Press [E] to steal the " + objective, Play.Screen);
		Play.Do("key E");
		Assert.Contains("Win the match by reaching one escape point!", Play.Screen);
		WalkTo(Me, Exit);
		PeerProcess.LiveUntil("Thieves win!");
		Assert.Contains("Thieves: 1", Play.Screen);
		// Alone against no guards the rating moves by 32 * (1 - 0.5).
		PeerProcess.LiveUntil("thief14  0/0  1516");
		Play.Until("Back to the lobby in 1", 12);
		Play.Until("I'm ready!", 2);
	}

	// ---- replay ----

	[Fact]
	public void ReplaySamplesEveryHalfSecondOfTheMatchAndResetsAtTheNextStart()
	{
		ToLobby();
		StartMatch(false);
		MatchReplay replay = GameState.instance.GetComponent<MatchReplay>();
		Play.Frames(150);
		Assert.InRange(replay.samples_total, 10, 11);
		GameState.instance.countdown.val = 0.1f;
		Play.Until("Back to the lobby in", 2);
		Play.Until("I'm ready!", 12);
		Assert.InRange(replay.samples_total, 10, 11);
		StartMatch(false);
		Assert.InRange(replay.samples_total, 0, 2);
	}

	// ---- guard bot ----

	[Fact]
	public void GuardBotWalksToPoisAndTurnsToALitThiefInView()
	{
		ToLobby();
		using (PeerProcess thief = Join(true)) {
			StartMatch(false, thief);
			// The bot picks a guard POI within a second and walks to it; input is its own.
			Me.localPlayer.isBot = true;
			Assert.False(UnityEngine.Object.FindObjectOfType<PlayerInput>().enabled);
			Real(1.5f);
			PatrolBehaviour bot = Me.localPlayer.GetComponent<PatrolBehaviour>();
			Vector3 poi = bot._targetPOI.transform.position;
			float before = Vector3.Distance(Pos(Me), poi);
			Real(1);
			Assert.True(Vector3.Distance(Pos(Me), poi) < before - 3);

			// North of the lamp over the gold bars, the bot sees the thief once it stands in the light.
			Me.localPlayer.isBot = false;
			Vector3 lamp = new Vector3(0, 0, 10);
			WalkTo(Other, lamp + new Vector3(2, 0, -2), thief);
			Assert.True(Other.actor.inLight > 0);
			WalkTo(Me, lamp + new Vector3(0, 0, 11));
			Me.localPlayer.isBot = true;
			PeerProcess.LiveUntil("Enemy: " + thief.Name, 5);
			Real(1);
			Assert.Equal(Vector3.zero, Me.actor.movDir);
			Assert.InRange(Me.actor.rotYTarget.val, 160, 190);
			// A few steps east, out of the light but still in view, it is no enemy.
			thief.Send("hold D 1");
			PeerProcess.Live(() => Play.Screen.Contains("Near: " + thief.Name) && !Play.Screen.Contains("Enemy: " + thief.Name), 4, () => Play.Screen);
			Assert.Equal(0, Other.actor.inLight);
		}
	}

	// ---- pooled bullets ----

	[Fact]
	public void PooledBulletsHitThePlayerOrTheLevelAndReturnToThePool()
	{
		List<string> log = Log();
		ToLobby();
		using (PeerProcess guard = Join(false)) {
			StartMatch(false, guard);
			BulletManager bullets = BulletManager.instance;
			Assert.Equal(32, bullets.bulletsPool.Count);
			// A bullet flies along x: one at the other player, one at the east wall.
			bullets.shoot(Me.actor.collider, -1, Pos(Other) + new Vector3(4, 1, 0), ShotDirection.RIGHT, 0);
			bullets.shoot(Me.actor.collider, -1, new Vector3(40, 1, 20), ShotDirection.LEFT, 0);
			Assert.True(bullets.bulletsPool[0].gameObject.activeSelf && bullets.bulletsPool[1].gameObject.activeSelf);
			Real(1);
			lock (log) {
				Assert.Contains(log, l => l.Contains("Il player " + guard.Name + " e' stato colpito dal bullet"));
				Assert.Contains(log, l => l.Contains("Ho colpito il livello"));
			}
			Assert.False(bullets.bulletsPool[0].alive);
			Real(2.2f);
			Assert.DoesNotContain(bullets.bulletsPool, b => b.gameObject.activeSelf);
		}
	}

	// ---- web portal login ----

	[Fact]
	public void PortalLoginFromTheWebPageAndItsHelpers()
	{
		List<string> log = Log();
		ServersFixture.Start();
		Play.StartIn("_main");
		Play.Until("Play as guest");
		KongregateAPI kong = KongregateAPI.instance;
		Assert.False(kong.enabled);

		// What the page script calls back with once the portal's API is up: the news at once, and
		// the login sent (over https, which no stand-in here answers).
		kong.gameObject.SendMessage("OnKongregateAPILoaded", "4242|kong_ann|t0ken");
		Play.Until("kong_ann - Level");
		Assert.True(kong.isKongregate);
		lock (log) Assert.Contains(log, l => l.EndsWith("Auto-login per kong"));
		UserProfile prof = NetworkGame.instance.GetComponent<UserProfile>();
		prof.nPlays_guard = 4; prof.nWins_guard = 3; prof.nPlays_thief = 1; prof.nWins_thief = 0;
		kong.SendVictoryRatio(prof);
		lock (log) Assert.Contains(log, l => l.EndsWith("kongregate.stats.submit(VictoryRatio, 60)"));

		Dictionary<string, string> q = KongregateAPI.ParseQueryString("kongregate_user_id=4242&name=ann+b%26c");
		Assert.Equal("ann b&c", q["name"]);
		Assert.Equal("?kongregate_user_id=4242&name=ann+b%26c", KongregateAPI.QueryString(q));
		Assert.Empty(KongregateAPI.GetQueryParams());
	}

	// ---- the rules the match rests on ----
	[Fact]
	public void DamageFallsWithTheDistanceToTheVictim()
	{
		ToLobby();
		using (PeerProcess thief = Join(true)) {
			StartMatch(false, thief);
			NetPlayer victim = Other;
			// The pistol's 25 count in full up to 10 units, half from 30.
			WalkTo(Me, Pos(victim) + new Vector3(0, 0, 35));
			Shoot(Pos(victim));
			Assert.Equal(67.5f, victim.hp);
			WalkTo(Me, Pos(victim) + new Vector3(0, 0, 5));
			Shoot(Pos(victim));
			Assert.Equal(42.5f, victim.hp);
			thief.Until("+\n42");
		}
	}

	[Fact]
	public void TeammatesAreHurtOnlyWithFriendlyFireAndDoubleDamageDoublesIt()
	{
		ToLobby();
		using (PeerProcess guard = Join(false)) {
			Play.Do("toggle 0");
			Play.Do("toggle 1");
			Assert.Contains("[ 0] Friendly fire\n[x1] Double damage", Play.Screen);
			StartMatch(false, guard);
			NetPlayer mate = Other;
			WalkTo(Me, Pos(mate) + new Vector3(0, 0, -4));
			Shoot(Pos(mate));
			Assert.Equal(100f, mate.hp);
			Assert.Equal(1, Me.nShotsLeftInMagazine.val);
			// Friendly fire on, as the lobby sets it for the next match, on the host that applies it.
			GameState.instance.match.opt_friendlyFire = true;
			Shoot(Pos(mate));
			Assert.Equal(50f, mate.hp);
		}
	}

	[Fact]
	public void ShotsBeyondTheMagazineAreErrorsAndTooManyGetThePlayerDropped()
	{
		List<string> log = Log();
		ToLobby();
		using (PeerProcess guard = Join(false)) {
			StartMatch(false, guard);
			NetPlayer shooter = Other;
			guard.Send("mouse 600 384");
			for (int i = 0; i < 13; i++) { guard.Send("button 0"); guard.Send("wait 0.3"); }
			// The 13th click only clicks: the client knows the magazine is empty.
			PeerProcess.Live(() => shooter.nShotsLeftInMagazine.val == 12, 10, () => "shots: " + shooter.nShotsLeftInMagazine.val);
			Real(1);
			Assert.Equal(0, shooter.nErrors);
			// A client sending shots anyway: each one past the magazine is an error.
			for (int i = 0; i < 351; i++)
				Server._instance.networkView.RPC("S_shotEnv", RPCMode.Server, shooter.networkView.viewID, Vector3.zero);
			Assert.Equal(351, shooter.nErrors);
			lock (log) Assert.Contains(log, l => l.EndsWith("Out of bullets! 13/12"));
			PeerProcess.Live(() => NetPlayer.players.Count == 1, 7, () => "not dropped");
			guard.Until("Lost server connection.");
		}
	}

	[Fact]
	public void StolenObjectsAreDroppedWhenTheThiefDiesOrLeaves()
	{
		ToLobby();
		PeerProcess thief = Join(true);
		try {
			StartMatch(false, thief);
			NetPlayer np = Other;
			InteractiveObject gold = UnityEngine.Object.FindObjectsOfType<InteractiveObject>().First(o => o.id == "obj_gold_bars");
			for (int round = 0; round < 2; round++) {
				WalkTo(np, gold.transform.position, thief);
				thief.Send("key E");
				PeerProcess.Live(() => !gold.enabled && np.stolenObjects.Count == 1, 5, () => "not stolen in round " + round + " at " + Pos(np));
				if (round == 0) {
					WalkTo(Me, Pos(np) + new Vector3(4, 0, 0));
					for (int i = 0; i < 4; i++) Shoot(Pos(np));
					Assert.Equal(0f, np.hp);
				} else {
					thief.Dispose();
					PeerProcess.Live(() => NetPlayer.players.Count == 1, 10, () => "still there");
				}
				Assert.True(gold.enabled);
				Assert.Empty(np.stolenObjects);
				PeerProcess.LiveUntil(np.profile.username + " loses all stolen objects", 2);
				if (round == 0) {
					thief.Until("+\n0");
					// Far north, off the thief's way back from any spawn point in the south (north,
					// a few units past the gold, back south, then east or west).
					WalkTo(Me, Pos(Me) + new Vector3(0, 0, 15));
					thief.Until("+\n80", 15);
				}
			}
		} finally {
			thief.Dispose();
		}
	}

	[Fact]
	public void GuardsWinWhenTheTimeRunsOut()
	{
		ToLobby();
		StartMatch(false);
		GameState.instance.countdown.val = 1;
		Play.Until("Guards win!", 2);
		Assert.Contains("Guards: 1", Play.Screen);
		Assert.Contains("Thieves: 0", Play.Screen);
		Play.Until("I'm ready!", 12);
		Assert.Contains("The guards defended the map with success!", Play.Screen);
	}

	[Fact]
	public void AnEscapeWithoutTheObjectiveWinsNothing()
	{
		ToLobby();
		StartMatch(true);
		InteractiveObjectTarget other = Objective(false);
		WalkTo(Me, other.transform.position);
		Play.Do("key E");
		Assert.Single(Me.stolenObjects);
		Assert.DoesNotContain("Win the match by reaching one escape point!", Play.Screen);
		WalkTo(Me, Exit);
		Play.Frames(30);
		Assert.IsType<InGameState>(GameState.instance.currentState);
		Assert.Empty(Me.stolenObjects);
		Assert.Equal(0, GameState.instance.nWin_thievesTeam);
	}

	[Fact]
	public void TheResultsXmlNamesEachPlayersTeamAndScoreAndTheNewRatingsReachEveryone()
	{
		List<string> log = Log();
		ToLobby("xml_host");
		using (PeerProcess guard = Join(false, "xml_guard")) {
			StartMatch(true, guard);
			GameState.instance.countdown.val = 1;
			PeerProcess.LiveUntil("xml_guard  0/0  1516");
			Assert.Contains("xml_host  0/0  1484", Play.Screen);
			guard.Until("Guards win!");
			guard.Until("xml_host  0/0  1484");
			string xml;
			lock (log) xml = log.First(l => l.Contains("<r>"));
			Assert.Contains(string.Format("<r><h uid=\"{0}\" st=\"{1}\" />", Me.profile.uid, Me.profile.session_token), xml);
			Assert.Contains(string.Format("<p uid=\"{0}\" pst=\"{1}\" sc=\"0\" t=\"1\" />", Me.profile.uid, Me.profile.public_session_token), xml);
			Assert.Contains(string.Format("<p uid=\"{0}\" pst=\"{1}\" sc=\"1\" t=\"0\" />", Other.profile.uid, Other.profile.public_session_token), xml);
			Assert.Equal(new[] { 1, 1 }, new[] { Other.profile.nPlays_guard, Other.profile.nWins_guard });
			Assert.Equal(new[] { 1, 0 }, new[] { Me.profile.nPlays_thief, Me.profile.nWins_thief });
		}
	}
}
