using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>
/// The servers stand-in (stubs/Servers, built into the tests' folder) for the whole test run: web
/// and chat on free ports, data under Play.Dir, started on first use and killed when the tests
/// end. The game is pointed at it as the module loads, since the web client reads HTTP_PROXY
/// once per process: HTTP_PROXY, CHAT_PORT, and the netsh stand-in on PATH with its own rules file.
/// </summary>
static class ServersFixture
{
	public static readonly string Data = Path.Combine(Play.Dir, "servers");
	public static readonly string Root = FindRoot();
	public static int WebPort, ChatPort;
	static Process web;

	[ModuleInitializer]
	internal static void PointTheGameAtIt()
	{
		WebPort = FreePort();
		ChatPort = FreePort();
		Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:" + WebPort);
		Environment.SetEnvironmentVariable("NO_PROXY", "10.77.0.1");
		Environment.SetEnvironmentVariable("CHAT_PORT", ChatPort.ToString());
		Environment.SetEnvironmentVariable("NETSH_RULES", Path.Combine(Play.Dir, "netsh-rules"));
		Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
		AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
	}

	public static void Start()
	{
		if (web != null && !web.HasExited) return;
		web = Launch("--data", Data, "--http", "" + WebPort, "--chat", "" + ChatPort);
		if (web == null) throw new InvalidOperationException("the servers stand-in did not start");
	}

	public static void Stop() { Kill(web); }

	/// <summary>The servers on port 80 with this data folder: the Updater fetches its .upd files
	/// there past the proxy. Waits while another one holds the port.</summary>
	public static Process OnPort80(string data)
	{
		for (int i = 0; i < 30; i++, Thread.Sleep(2000))
		{
			Process p = Launch("--data", data, "--http", "80", "--chat", "" + FreePort());
			if (p != null) return p;
		}
		throw new InvalidOperationException("port 80 stayed taken");
	}

	public static void AddUser(string name, string password)
	{
		Process p = Process.Start(Psi("--data", Data, "--add-user", name, password));
		p.WaitForExit();
	}

	public static void Kill(Process p)
	{
		if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(); }
	}

	/// <summary>Runs the stand-in until it says it runs; null when it ended first.</summary>
	static Process Launch(params string[] args)
	{
		Process p = Process.Start(Psi(args));
		ManualResetEventSlim up = new ManualResetEventSlim();
		p.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("Servers running")) up.Set(); };
		p.ErrorDataReceived += (s, e) => { };
		p.BeginOutputReadLine();
		p.BeginErrorReadLine();
		for (int i = 0; !up.Wait(100); i++) if (p.HasExited || i > 200) { Kill(p); return null; }
		return p;
	}

	static ProcessStartInfo Psi(params string[] args)
	{
		ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
		psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Servers.dll"));
		foreach (string a in args) psi.ArgumentList.Add(a);
		return psi;
	}

	public static int FreePort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	static string FindRoot()
	{
		for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
			if (File.Exists(Path.Combine(d.FullName, "stubs", "lan"))) return d.FullName;
		throw new DirectoryNotFoundException("stubs/lan above " + AppContext.BaseDirectory);
	}
}
