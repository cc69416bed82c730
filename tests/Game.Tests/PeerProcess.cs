using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// A second game process (Game.dll beside the tests: the client fed commands on stdin, or
/// `dedicated`) with its own preferences file and the tests' master server folder; its printed
/// screens are read. While waiting on it the in-process game runs in real time. Killed on Dispose.
/// </summary>
sealed class PeerProcess : IDisposable
{
	readonly Process p;
	readonly StringBuilder output = new StringBuilder();
	int seen;

	public PeerProcess(string name, params string[] args)
	{
		ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Game.dll"));
		foreach (string a in args) psi.ArgumentList.Add(a);
		psi.Environment["GAME_PREFS_FILE"] = Path.Combine(Play.Dir, name + ".prefs");
		// The launcher updates the folder above the data folder: the peer's own, not the tests' folder.
		psi.Environment["GAME_DATA_PATH"] = Path.Combine(Play.Dir, name, "Game_Data");
		psi.Environment["MASTER_SERVER_DIR"] = Path.Combine(Play.Dir, "masterserver");
		p = Process.Start(psi);
		p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
		p.ErrorDataReceived += (s, e) => { };
		p.BeginOutputReadLine();
		p.BeginErrorReadLine();
		AppDomain.CurrentDomain.ProcessExit += (s, e) => Dispose();
	}

	/// <summary>A client at the server list as a guest (its launcher needs the servers stand-in).</summary>
	public static PeerProcess Guest(string name) { ServersFixture.Start(); return new PeerProcess(name).ToServerList(); }
	public PeerProcess ToServerList()
	{
		foreach (string b in new[] { "Start game", "Play as guest", "Start playing" }) Click(b);
		Until("Host a new game");
		return this;
	}

	string Output { get { lock (output) return output.ToString(); } }
	public string Name { get { return Regex.Match(Output, @"Guest_\d+").Value; } }
	public string Screen { get { string[] s = Output.Split("----\n"); return s.Length > 1 ? s[s.Length - 2] : ""; } }

	public void Send(string command) { p.StandardInput.WriteLine(command); }
	public void Click(string label, float seconds = 30) { Until(label, seconds); Send("click " + label); }
	public void Join(string server) { Until(server); Send(ButtonBefore(Screen, server)); }
	/// <summary>Clicks the unnamed button drawn right before the text (a server row).</summary>
	public static string ButtonBefore(string screen, string text) { return "click " + Regex.Match(Flat(screen), @"\[b(\d+)\] " + Regex.Escape(Flat(text))).Groups[1].Value; }

	/// <summary>Text with its spaces and line breaks as one space: a screen's layout may put
	/// controls side by side or one under the other.</summary>
	public static string Flat(string s) { return Regex.Replace(s, @"\s+", " "); }

	/// <summary>Waits for a whole screen showing the text, after the text waited for last.</summary>
	public void Until(string text, float seconds = 30)
	{
		int at = -1;
		text = Flat(text);
		Live(() =>
		{
			string o = Flat(Output);
			at = o.IndexOf(text, seen, StringComparison.Ordinal);
			if (at >= 0 && o.IndexOf("----", at + text.Length) < 0) at = -1;
			return at >= 0 || p.HasExited;
		}, seconds, () => "peer never showed '" + text + "'; it showed:\n" + Screen);
		Assert.True(at >= 0, "peer ended before showing '" + text + "'");
		seen = at + text.Length;
	}

	/// <summary>Steps the in-process game in real time until done, failing after the seconds.</summary>
	public static void Live(Func<bool> done, float seconds, Func<string> failure)
	{
		for (Stopwatch w = Stopwatch.StartNew(); !done(); Thread.Sleep(30))
		{
			if (w.Elapsed.TotalSeconds > seconds) Assert.Fail(failure());
			Engine.Step(1f / 30f);
		}
	}
	public static void LiveUntil(string text, float seconds = 20)
	{
		Live(() => Flat(Play.Screen).Contains(Flat(text)), seconds, () => "'" + text + "' never showed; the screen:\n" + Play.Screen);
	}

	/// <summary>UPnP sends to every gateway of this machine: only the lan namespace's router may be one.</summary>
	public static void AssertInLan()
	{
		foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()
			.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus != OperationalStatus.Down))
		{
			string[] gw = n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString()).ToArray();
			Assert.True(gw.Length > 0 && gw.All(a => a == "10.77.0.1"), "not inside the lan namespace (stubs/lan): " + n.Name + " " + string.Join(",", gw));
		}
	}

	public void Dispose()
	{
		try { p.Kill(); p.WaitForExit(); } catch (InvalidOperationException) { }
	}
}
