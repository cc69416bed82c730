using System;
using UnityEngine;

/// <summary>
/// The start: does what the engine's player and scene files would do. Registers the scenes and
/// prefabs (Scenes.cs) with the engine stand-in and runs it. No argument: the client, from the
/// launcher scene. `dedicated`: the dedicated server. `scene NAME`: a debug screen.
/// </summary>
public static class Program
{
	static readonly string[] debugScreens = { "SafeNumbersTest", "TestAnimazioni", "Instructions", "MapEditor" };

	public static int Main(string[] args)
	{
		string first = Setup(args);
		if (first == null) {
			Console.Error.WriteLine("usage: Game [dedicated | scene " + string.Join("|", debugScreens) + "]");
			return 2;
		}
		GUI.printScreens = true;
		Engine.QuitAction = () => Environment.Exit(0);
		Engine.Run(first);
		return 0;
	}

	/// <summary>
	/// Registers the scenes and prefabs for these arguments and gives the first scene, or null
	/// when the arguments are not understood.
	/// </summary>
	public static string Setup(string[] args)
	{
		string first = null;
		bool dedicated = args.Length == 1 && args[0] == "dedicated";
		if (args.Length == 0) {
			first = "_updater";
		} else if (dedicated) {
			first = "_main";
		} else if (args.Length == 2 && args[0] == "scene" && Array.IndexOf(debugScreens, args[1]) >= 0) {
			first = args[1];
			Engine.RegisterScene(first, () => Scenes.DebugScreen(args[1]));
		}
		if (first != null) {
			Scenes.Register(dedicated);
		}
		return first;
	}
}
