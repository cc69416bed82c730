/*
 * Drives the game client through Play commands and on-screen text to check the launcher, login,
 * registration, news, credits, global chat, firewall rules and restart, with servers run by
 * ServersFixture. xUnit builds a new instance for each test. The constructor starts the servers,
 * deletes prefs.txt and calls Dispose, so each test begins with an empty Updates folder and a
 * fresh Game_Data folder exported in GAME_DATA_PATH. Each test writes files or adds users first,
 * then starts the client and alternates Play.Do actions with Wait. Wait steps frames until the
 * expected text appears, and Log records Debug output inside a using block for later checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;
using Xunit;
using Debug = UnityEngine.Debug;

/// <summary>The launcher, account screens, news, credits, global chat, firewall and restart,
/// against the servers stand-in; the launcher's update files come from it on port 80.</summary>
public class AccountTests : IDisposable
{
	/// <summary>
	/// A file written under Updates is what the port 80 server offers as a newer version, while
	/// GameDir holds the local copy that the launcher compares against it.
	/// </summary>
	static readonly string GameDir = Path.Combine(Play.Dir, "game"), Updates = Path.Combine(ServersFixture.Data, "updates");
	/// <summary>
	/// The firewall tests delete this file and expect it to be written again, so the variable must
	/// be set: File.Delete throws on a null path.
	/// </summary>
	static readonly string Rules = Environment.GetEnvironmentVariable("NETSH_RULES");

	public AccountTests()
	{
		ServersFixture.Start();
		// Removes remembered logins and settings left by an earlier test; File.Delete does nothing
		// when the file is absent.
		File.Delete(Path.Combine(Play.Dir, "prefs.txt"));
		// Dispose is reused to clear GameDir and Updates before the test as well as after it.
		Dispose();
		Directory.CreateDirectory(Path.Combine(GameDir, "Game_Data"));
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", Path.Combine(GameDir, "Game_Data"));
	}

	/// <summary>Leaves no update for the other tests' launchers.</summary>
	public void Dispose()
	{
		// The recursive delete removes every earlier update, and Updates is then recreated empty
		// so the folder exists but offers nothing.
		foreach (string d in new[] { GameDir, Updates }) if (Directory.Exists(d)) Directory.Delete(d, true);
		Directory.CreateDirectory(Updates);
	}

	[Fact]
	public void LauncherStartsTheGameThenInstallsAChangedFileAndAsksForARestart()
	{
		string local = Write(GameDir, "Game_Data/level.dat", "old level");
		// Deleting the rules file first means the assertion after the first screen shows the
		// launcher's firewall check wrote it again.
		File.Delete(Rules);
		Play.Start();
		Wait("Start game");
		Assert.True(File.Exists(Rules)); // the firewall check ran the netsh stand-in
		Play.Do("click Start game");
		Wait("Play as guest");
		Assert.Equal("_main", Application.loadedLevelName);

		// The update is written only after the first run, so that run found the game current and
		// this second launcher run finds the changed file.
		Write(Updates, "Game_Data/level.dat", "new level");
		Launcher(ServersFixture.Data, "Restart game");
		// After the install the new text replaces the file, the previous text is kept beside it as
		// .old, and the .upd download file is removed.
		Assert.Equal("new level", File.ReadAllText(local));
		Assert.Equal("old level", File.ReadAllText(local + ".old"));
		Assert.False(File.Exists(local + ".upd"));
	}

	[Fact]
	public void LoginNeedsBothFieldsAndKeepsTheRememberedPassword()
	{
		ServersFixture.AddUser("carol", "pw-carol");
		StartAtLogin();
		Play.Do("type 0 carol");
		// With only the username typed, the Login button shows as [b2-], which is disabled; it
		// needs both fields.
		Assert.Contains("[b2-] Login", Play.Screen);
		Play.Do("type 1 pw-carol");
		// To the register screen while the login is on its way, and back: the button is free again.
		Play.Do("click Login");
		Play.Do("click Create new account");
		Play.Do("click Back to login");
		// The newline right after Login shows the button without the '-' mark, so it is enabled
		// again.
		Assert.Contains("[b2] Login\n", Play.Screen);
		// Ticking Remember password is what stores the password under the "up" key asserted below.
		Play.Do("toggle 0");
		Play.Do("click Login");
		Wait("carol - Level 1 - Rating 1500");
		Assert.Equal("pw-carol", PlayerPrefs.GetString("up"));

		StartAtLogin();
		// A fresh start fills in the remembered username, masks the password with asterisks and
		// keeps the box ticked.
		Assert.Contains("[t0] carol", Play.Screen);
		Assert.Contains("[t1] ********  [b1] Forgot password?\n[x0] Remember password\n[b2] Login", Play.Screen);
	}

	[Fact]
	public void RegisteredAccountLogsIn()
	{
		Register("erin", "pw-erin", "erin@example.com");
		// After registering, the client returns to the login screen with the new username already
		// filled in.
		Wait("Play as guest");
		Assert.Contains("[t0] erin", Play.Screen);
		Play.Do("type 1 pw-erin");
		Play.Do("click Login");
		Wait("erin - Level 1 - Rating 1500");
	}

	[Fact]
	public void GuestGoesToTheNews()
	{
		StartAsGuest();
		// A guest gets Guest_ followed by four digits, with level 0 and rating 0.
		Assert.Matches(@"Guest_\d{4} - Level 0 - Rating 0", Play.Screen);
	}

	[Fact]
	public void ForgotPasswordOpensTheResetPage()
	{
		using (Log log = new Log())
		{
			StartAtLogin();
			Play.Do("type 0 al ice");
			Play.Do("click Forgot password?");
			// The space in "al ice" reaches the reset page as a '+' in the query string.
			Assert.True(log.Has("OpenURL: http://www.games-portal.example/games/ogat/resetPassword?reset=1&u=al+ice"));
		}
	}

	[Fact]
	public void NewsShowsTheWebsTextAndItsLinks()
	{
		// news.txt in the server data becomes the news text shown to the client.
		File.WriteAllText(Path.Combine(ServersFixture.Data, "news.txt"), "Season two has begun");
		using (Log log = new Log())
		{
			StartAsGuest();
			Wait("Season two has begun");
			Play.Do("click Help us get on steam!");
			Play.Do("click Write to us");
			Assert.True(log.Has("OpenURL: " + Config.URL_greenlight) && log.Has("OpenURL: " + Config.URL_sendMsgToDevs));
		}
		Play.Do("click Start playing");
		Wait("Host a new game");
	}

	[Fact]
	public void CreditsAndMapEditorFromTheFooter()
	{
		StartAsGuest();
		// Each step reads "button to click/text to wait for", and splitting at '/' gives the two
		// halves.
		foreach (string step in new[] { "Credits/Northwind Studio", "Back/Start playing", "Map editor/New map", "New map/Map editor mode", "Save and exit/My maps list" })
		{
			Play.Do("click " + step.Split('/')[0]);
			Wait(step.Split('/')[1]);
			if (step.StartsWith("New map")) Assert.Equal("emptyMap", Application.loadedLevelName);
		}
	}

	/// <summary>The game's client and a raw one (one engine world per process) on fresh servers.</summary>
	[Fact]
	public void GlobalChatCarriesLinesBothWaysWithMotdAndProfiles()
	{
		// Restarting the servers clears users from earlier tests, so the online count below is
		// exactly 2.
		ServersFixture.Stop();
		ServersFixture.Start();
		// A motd line is "text|link": the text appears in the chat and clicking it opens the link.
		File.WriteAllText(Path.Combine(ServersFixture.Data, "motd.txt"), "Read the rules|http://rules.example/\n");
		ServersFixture.AddUser("alice", "pw-alice");
		ServersFixture.AddUser("bob", "pw-bob");
		WWWForm form = new WWWForm();
		form.AddField("u", "bob");
		form.AddField("p", "pw-bob");
		WWW login = new WWW(Config.URL_login, form);
		SpinWait.SpinUntil(() => login.isDone, 10000);
		// The login reply is XML whose t and uid elements supply the token and id for bob's chat
		// login line.
		XElement p = XElement.Parse(login.text);
		// With ReceiveTimeout set, ReadLine fails with an IOException after 10 seconds without
		// data instead of hanging.
		using (TcpClient bob = new TcpClient("127.0.0.1", ServersFixture.ChatPort) { ReceiveTimeout = 10000 })
		using (StreamReader bobIn = new StreamReader(bob.GetStream()))
		using (Log log = new Log())
		{
			Send(bob, "/login|bob|" + (string)p.Element("t") + "|IT|" + (string)p.Element("uid"));
			// The server's first line to a new chat client must start with sys|welcome|1|.
			Assert.StartsWith("sys|welcome|1|", bobIn.ReadLine());
			LogIn("alice", "pw-alice");
			Play.Do("click Start playing");
			Wait("Players online  2");
			Wait("Read the rules");
			Send(bob, "say|0|hi alice");
			Wait("bob :  hi alice");
			Play.Do("type 1 hello bob");
			Play.Do("key Return");
			string line;
			// Other lines may reach bob before alice's message, so lines are read until one ends
			// with her text.
			do line = bobIn.ReadLine(); while (!line.EndsWith("|hello bob"));
			Assert.Matches(@"^say\|\d+\|alice\|hello bob$", line);

			Play.Do("click Read the rules");
			Assert.True(log.Has("OpenURL: http://rules.example/"));
			// Clicking a chat line opens the sender's profile, which offers a way back to the
			// chatroom.
			Play.Do("click bob :  hi alice");
			Wait("Level: 1");
			Assert.Matches(@"Back to chatroom\s+bob", Play.Screen);
		}
	}

	[Fact]
	public void FirewallRuleIsAddedFoundAndRemovedAndSetExeMarksAFileExecutable()
	{
		File.Delete(Rules);
		Firewall firewall = new Firewall();
		Assert.False(firewall.isFirewallRulePresent());
		firewall.addFirewallRule();
		Assert.True(firewall.isFirewallRulePresent());
		// The added rule names the running program, which is the first command-line argument.
		Assert.Contains("program=" + Environment.GetCommandLineArgs()[0], File.ReadAllText(Rules));
		firewall.removeFirewallRule();
		Assert.False(firewall.isFirewallRulePresent());

		// Process.Start can run this script directly only once setExe has made it executable, and
		// exit code 3 proves the script itself ran.
		string exe = Write(GameDir, "my game", "#!/bin/sh\nexit 3\n");
		Restarter.setExe(exe);
		Process run = Process.Start(exe);
		run.WaitForExit();
		Assert.Equal(3, run.ExitCode);
	}

	/// <summary>The client as a process: Restart game starts it again on the same terminal, and
	/// the new one finds the game up to date.</summary>
	[Fact]
	public void RestartGameStartsTheClientAgain()
	{
		Write(Updates, "Game_Data/level.dat", "new level");
		Process port80 = ServersFixture.OnPort80(ServersFixture.Data);
		// The client runs as a separate dotnet process with redirected streams, so the test reads
		// its screen and types commands on its standard input.
		ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Game.dll") + "\"")
			{ RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		psi.Environment["GAME_PREFS_FILE"] = Path.Combine(GameDir, "prefs.txt");
		StringBuilder output = new StringBuilder();
		bool ended = false;
		Process client = Process.Start(psi);
		Func<string, bool> shown = text => { lock (output) return output.ToString().Contains(text); };
		try
		{
			// A null e.Data marks the end of standard output. The restarted client writes to the
			// same pipe, so ended turns true only after it quits as well.
			client.OutputDataReceived += (s, e) => { lock (output) { ended = e.Data == null; output.AppendLine(e.Data); } };
			// Standard error is read and discarded so its pipe cannot fill up and block the
			// client.
			client.ErrorDataReceived += (s, e) => { };
			client.BeginOutputReadLine();
			client.BeginErrorReadLine();
			Assert.True(SpinWait.SpinUntil(() => shown("Restart game"), 20000), "no Restart game:\n" + output);
			// Clearing the output means the later wait for "[b0] Start game" can only match what
			// the restarted client prints.
			lock (output) output.Clear();
			client.StandardInput.WriteLine("click Restart game");
			Assert.True(client.WaitForExit(10000));
			Assert.True(SpinWait.SpinUntil(() => shown("[b0] Start game"), 20000), "not restarted:\n" + output);
			client.StandardInput.WriteLine("quit");
			Assert.True(SpinWait.SpinUntil(() => ended, 10000), "the restarted client did not quit");
		}
		finally
		{
			ServersFixture.Kill(port80);
			// If the restarted client may still be running, it is asked to quit first; an
			// IOException means the pipe is already closed.
			if (!ended) try { client.StandardInput.WriteLine("quit"); } catch (IOException) { }
			ServersFixture.Kill(client);
		}
	}

	// ---- rules and error paths ----

	[Fact]
	public void LoginRefusesAWrongPasswordAndAnUnknownUser()
	{
		ServersFixture.AddUser("dave", "pw-dave");
		// A wrong password and an unknown user both get the same message, and each leaves Login
		// enabled.
		foreach (string[] user in new[] { new[] { "dave", "wrong" }, new[] { "nobody", "pw-dave" } })
		{
			StartAtLogin();
			Play.Do("type 0 " + user[0]);
			Play.Do("type 1 " + user[1]);
			Play.Do("click Login");
			Wait("Wrong username or password");
			Assert.Contains("[b2] Login", Play.Screen);
		}
	}

	[Fact]
	public void RegisterShowsWhyTheServerRefused()
	{
		ServersFixture.AddUser("frank", "pw-frank");
		Register("frank", "pw", "frank@example.com");
		Wait("Username already taken");
		// The register screen keeps its fields: field 0 is the username and field 2 the email.
		Play.Do("type 0 frank2");
		Play.Do("type 2 no-email");
		Play.Do("click Create account");
		Wait("Please enter a valid email address");
	}

	[Fact]
	public void MalformedProfileXmlIsRefused()
	{
		UserProfile profile = new GameObject("profile").AddComponent<UserProfile>();
		string good = "<p><u>x</u><uid>1</uid><xp>0</xp><lv>1</lv><npg>0</npg><npt>0</npt><nwg>0</nwg><nwt>0</nwt><clan/><rt>1500</rt></p>";
		// ThrowsAny accepts XmlException or any subtype for the unclosed element.
		Assert.ThrowsAny<XmlException>(() => profile.loadFromServerXML("<p><u>x</p>"));
		// A missing rt element surfaces as a NullReferenceException, and a non-numeric lv as a
		// FormatException.
		Assert.Throws<NullReferenceException>(() => profile.loadFromServerXML(good.Replace("<rt>1500</rt>", "")));
		Assert.Throws<FormatException>(() => profile.loadFromServerXML(good.Replace("<lv>1</lv>", "<lv>one</lv>")));
	}

	[Fact]
	public void LauncherShowsTheErrorAndQuitsWhenTheServersAreDown()
	{
		// With the servers stopped, the file list download fails; the finally block starts them
		// again for later tests.
		ServersFixture.Stop();
		try
		{
			Play.Start();
			Wait("Quit");
			Assert.Contains("Error downloading filelist from server", Play.Screen);
			Play.Do("click Quit");
			Assert.True(Play.Quitted);
		}
		finally { ServersFixture.Start(); }
	}

	/// <summary>Port 80 serves another file than the list names, of another size or of the same
	/// size with another hash, or closes before the whole file: each is refused.</summary>
	[Fact]
	public void LauncherRefusesACorruptedDownload()
	{
		string local = Write(GameDir, "Game_Data/level.dat", "old level"), other = Path.Combine(Play.Dir, "corrupt");
		// The list names "level one", 9 characters long. Port 80 serves the files in "other",
		// first a longer text, which is a size mismatch.
		Write(Updates, "Game_Data/level.dat", "level one");
		Write(other, "updates/Game_Data/level.dat", "a much longer level");
		Launcher(other, "Quit");
		Assert.Contains("Downloaded file is corrupted: /Game_Data/level.dat", Play.Screen);
		Assert.Equal("old level", File.ReadAllText(local));

		// "level two" is also 9 characters, so the sizes match and only the hash check can refuse
		// it.
		Write(other, "updates/Game_Data/level.dat", "level two");
		using (Log log = new Log())
		{
			Launcher(other, "Quit");
			Assert.True(log.Has("HASH DIFFER"));
		}
		Assert.Contains("Downloaded file is corrupted: /Game_Data/level.dat", Play.Screen);
		Assert.Equal("old level", File.ReadAllText(local));

		TcpListener port80 = new TcpListener(IPAddress.Loopback, 80);
		port80.Start();
		Task.Run(() =>
		{
			using (Socket s = port80.AcceptSocket())
			{
				s.ReceiveTimeout = 30000;
				s.Receive(new byte[4096]);
				// The reply promises 1000 bytes but sends 5, then closes its sending side so the
				// client sees the file end early.
				s.Send(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 1000\r\n\r\nlevel"));
				s.Shutdown(SocketShutdown.Send);
				// Draining until the client closes keeps the socket open while the client reads;
				// the 30-second receive timeout ends the task if the client never closes.
				while (s.Receive(new byte[4096]) > 0) { }
			}
		});
		try { Play.Start(); Wait("Quit"); }
		finally { port80.Stop(); }
		Assert.Contains("Downloaded file is corrupted: /Game_Data/level.dat", Play.Screen);
	}

	[Fact]
	public void ChatShowsItIsOfflineWhenItsServerIsDown()
	{
		// CHAT_PORT points at a free port where nothing listens, so connecting to chat fails. The
		// finally block restores the real port.
		Environment.SetEnvironmentVariable("CHAT_PORT", "" + ServersFixture.FreePort());
		try
		{
			using (Log log = new Log())
			{
				StartAsGuest();
				Play.Do("click Start playing");
				Wait("Chat server is offline");
				// The online count shows -1 while the chat is unreachable.
				Assert.Contains("Players online  -1", Play.Screen);
				// A match is played all the same (without the players of an earlier test's world).
				NetPlayer.players.Clear();
				// A fresh port keeps the hosted game clear of any server left by an earlier test.
				Config.serverPort = ServersFixture.FreePort();
				Play.Do("click Host a new game");
				Play.Do("type 0 Offline");
				foreach (string step in new[] { "Host game/I'm ready!", "I'm ready!/Start match!", "Start match!/Press T" })
				{
					Play.Do("click " + step.Split('/')[0]);
					Wait(step.Split('/')[1]);
				}
				// Two more frames let the match run with the chat offline, and no logged line may
				// come from GlobalChat._sendMsg.
				Play.Frames(2);
				Assert.False(log.Has("at GlobalChat._sendMsg"));
			}
		}
		finally { Environment.SetEnvironmentVariable("CHAT_PORT", "" + ServersFixture.ChatPort); }
	}

	// ---- helpers ----

	/// <summary>Steps frames, pausing a little for the servers' answers, until the screen shows the text.</summary>
	static void Wait(string text, int seconds = 20)
	{
		for (Stopwatch watch = Stopwatch.StartNew(); ; Thread.Sleep(2))
		{
			// The time check runs before each frame, so at least one frame runs and a timeout
			// fails with the current screen.
			Assert.True(watch.Elapsed.TotalSeconds < seconds, "'" + text + "' never showed; the screen:\n" + Play.Screen);
			Play.Frames();
			if (Play.Screen.Contains(text)) return;
		}
	}

	/// <summary>The launcher until the text shows, its update files served on port 80 from data.</summary>
	static void Launcher(string data, string text)
	{
		// The port 80 process is killed in finally even when Wait fails, so it never holds the
		// port for the next test.
		Process port80 = ServersFixture.OnPort80(data);
		try { Play.Start(); Wait(text); }
		finally { ServersFixture.Kill(port80); }
	}

	static void StartAtLogin() { Play.StartIn("_main"); Wait("Play as guest"); }
	static void StartAsGuest() { StartAtLogin(); Play.Do("click Play as guest"); Wait("Start playing"); }

	static void LogIn(string user, string password)
	{
		StartAtLogin();
		Play.Do("type 0 " + user);
		Play.Do("type 1 " + password);
		Play.Do("click Login");
		Wait(user + " - Level");
	}

	static void Register(string user, string password, string email)
	{
		StartAtLogin();
		Play.Do("click Create new account");
		Play.Do("type 0 " + user);
		Play.Do("type 1 " + password);
		Play.Do("type 2 " + email);
		Play.Do("click Create account");
	}

	static string Write(string dir, string name, string text)
	{
		string path = Path.Combine(dir, name);
		// Names with folders, such as Game_Data/level.dat, need their parent directories created
		// first.
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
		return path;
	}

	/// <summary>
	/// Chat messages are UTF-8 lines ended by "\n".
	/// </summary>
	static void Send(TcpClient c, string line) { c.GetStream().Write(Encoding.UTF8.GetBytes(line + "\n")); }

	/// <summary>
	/// Subscribes to Debug.Logged when created and unsubscribes on Dispose. Add and Has lock the
	/// list, so lines logged from another thread can arrive while a test reads it.
	/// </summary>
	sealed class Log : IDisposable
	{
		readonly List<string> lines = new List<string>();
		public Log() { Debug.Logged += Add; }
		void Add(string line) { lock (lines) lines.Add(line); }
		public bool Has(string text) { lock (lines) return lines.Any(l => l.Contains(text)); }
		public void Dispose() { Debug.Logged -= Add; }
	}
}
