using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in is one process-wide world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as Program does, on a fixed clock, and steps it frame by frame.</summary>
static class Play
{
	public static readonly string Dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);

	/// <summary>Program's own start for these arguments, without the player loop; scene, when
	/// given, is loaded in place of the first one.</summary>
	public static void Start(params string[] args) { StartIn(null, args); }
	public static void StartIn(string scene, params string[] args)
	{
		Network.Reset();
		Engine.Reset();
		Engine.fixedClock = true;
		Directory.CreateDirectory(Dir);
		Environment.SetEnvironmentVariable("GAME_PREFS_FILE", Path.Combine(Dir, "prefs.txt"));
		Environment.SetEnvironmentVariable("MASTER_SERVER_DIR", Path.Combine(Dir, "masterserver"));
		PlayerPrefs.Reload();
		string first = Program.Setup(args);
		Engine.QuitAction = () => Quitted = true;
		Quitted = false;
		Engine.LoadLevelNow(scene ?? first);
	}
	public static bool Quitted;

	public static void Frames(int n = 1)
	{
		for (int i = 0; i < n; i++) Engine.Step(1f / 30f);
	}

	/// <summary>Steps until the screen shows the text, failing after the given game seconds.</summary>
	public static void Until(string text, float seconds = 10)
	{
		for (float t = 0; t < seconds; t += 1f / 30f)
		{
			Engine.Step(1f / 30f);
			if (Screen.Contains(text)) return;
		}
		Assert.Fail("'" + text + "' never showed; the screen:\n" + Screen);
	}

	public static string Screen { get { return GUI.LastScreen; } }

	/// <summary>A terminal command, then two frames for it to take effect.</summary>
	public static void Do(string command)
	{
		Assert.True(Terminal.Execute(command), command);
		Frames(2);
	}
}
