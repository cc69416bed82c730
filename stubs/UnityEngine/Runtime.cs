// Stand-in for the game engine's runtime services (UnityEngine): Time, Application, Debug,
// PlayerPrefs (kept in a file), Screen, SystemInfo, QualitySettings and Shader globals.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Runtime services kept in the process: clock values the engine loop sets, fixed answers for
	/// platform and hardware, log lines to stderr and the Logged event, and preferences read once
	/// from a tab-separated file of escaped keys and values.
	/// </summary>
	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float fixedDeltaTime = 0.02f;
		public static int frameCount { get; internal set; }
		public static float realtimeSinceStartup { get { return Engine.RealTime; } }
	}

	public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, OSXWebPlayer, OSXDashboardPlayer, WindowsWebPlayer, WindowsEditor, LinuxPlayer }

	public static class Application
	{
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static bool isEditor { get { return false; } }
		public static bool isWebPlayer { get { return false; } }
		public static string absoluteURL { get { return ""; } }
		public static string srcValue { get { return ""; } }
		public static int targetFrameRate = -1;
		public static string loadedLevelName { get; internal set; } = "";
		public static int loadedLevel { get; internal set; } = -1;
		/// <summary>The setting GAME_DATA_PATH, else Game_Data beside the executable.</summary>
		public static string dataPath
		{
			get { return Environment.GetEnvironmentVariable("GAME_DATA_PATH") ?? Path.Combine(AppContext.BaseDirectory, "Game_Data"); }
		}
		public static void LoadLevel(string name) { Engine.RequestLevel(name); }
		public static void LoadLevel(int index) { Engine.RequestLevel(Engine.SceneNames[index]); }
		public static void Quit() { Debug.Log("Application.Quit"); Engine.QuitAction(); }
		/// <summary>
		/// Only logs the address, where Unity opens it in the browser.
		/// </summary>
		public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }
		public static void ExternalCall(string function, params object[] args)
		{
			Debug.Log("Application.ExternalCall: " + function + "(" + string.Join(", ", args.Select(a => "" + a)) + ")");
		}
		public static void ExternalEval(string script) { Debug.Log("Application.ExternalEval: " + script); }
	}

	public static class Debug
	{
		/// <summary>Every log line, also written to stderr.</summary>
		public static event Action<string> Logged;
		public static bool isDebugBuild { get { return false; } }
		static void Write(string kind, object message)
		{
			string line = string.Format("[{0,8:F2}] {1}{2}", Time.time, kind, message);
			Console.Error.WriteLine(line);
			Logged?.Invoke(line);
		}
		public static void Log(object message) { Write("", message); }
		public static void Log(object message, Object context) { Write("", message); }
		public static void LogWarning(object message) { Write("Warning: ", message); }
		public static void LogWarning(object message, Object context) { Write("Warning: ", message); }
		public static void LogError(object message) { Write("Error: ", message); }
		public static void LogError(object message, Object context) { Write("Error: ", message); }
		public static void LogException(Exception e) { Write("Exception: ", e); }
		/// <summary>
		/// The Draw methods do nothing here, where Unity draws the lines in the Scene view.
		/// </summary>
		public static void DrawLine(Vector3 a, Vector3 b) { }
		public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
		public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
		public static void DrawRay(Vector3 a, Vector3 d) { }
		public static void DrawRay(Vector3 a, Vector3 d, Color c) { }
		public static void DrawRay(Vector3 a, Vector3 d, Color c, float t) { }
		/// <summary>
		/// Only logs, where Unity pauses the editor.
		/// </summary>
		public static void Break() { Write("", "Debug.Break"); }
	}

	/// <summary>Preferences kept in a file: the setting GAME_PREFS_FILE, else .run/playerprefs.txt.</summary>
	public static class PlayerPrefs
	{
		static Dictionary<string, string> values;
		static string FilePath
		{
			get { return Environment.GetEnvironmentVariable("GAME_PREFS_FILE") ?? Path.Combine(".run", "playerprefs.txt"); }
		}
		static Dictionary<string, string> Values
		{
			get
			{
				if (values != null) return values;
				values = new Dictionary<string, string>();
				if (File.Exists(FilePath))
					foreach (string line in File.ReadAllLines(FilePath))
					{
						int tab = line.IndexOf('\t');
						if (tab > 0) values[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
					}
				return values;
			}
		}
		/// <summary>
		/// Each set rewrites the whole file at once, where Unity keeps changes in memory until Save
		/// or quit.
		/// </summary>
		static void Set(string key, string value) { Values[key] = value; Save(); }
		public static void Save()
		{
			string dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
			Directory.CreateDirectory(dir);
			File.WriteAllLines(FilePath, Values.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
		}
		/// <summary>Forgets what was read, so the file is read again (tests change the setting).</summary>
		public static void Reload() { values = null; }
		public static void SetString(string key, string value) { Set(key, value); }
		public static void SetFloat(string key, float value) { Set(key, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); }
		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string def) { string v; return Values.TryGetValue(key, out v) ? v : def; }
		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int def) { int i; return int.TryParse(GetString(key, null), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out i) ? i : def; }
		public static float GetFloat(string key) { return GetFloat(key, 0); }
		public static float GetFloat(string key, float def) { float f; return float.TryParse(GetString(key, null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : def; }
	}

	public static class Screen
	{
		public static int width = 1024, height = 768;
		public static bool fullScreen;
		public static bool showCursor = true;
		public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
	}

	public static class SystemInfo
	{
		public static int graphicsShaderLevel { get { return 30; } }
		public static bool supportsImageEffects { get { return true; } }
		public static bool supportsRenderTextures { get { return true; } }
		public static bool supportsShadows { get { return true; } }
	}

	public static class QualitySettings { public static int vSyncCount = 1; }

	public class Shader : Object
	{
		internal static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
		public static void SetGlobalFloat(string name, float value) { globals[name] = value; }
		/// <summary>
		/// Gives a new Shader for any name, where Unity returns null for a shader it cannot find.
		/// </summary>
		public static Shader Find(string name) { return new Shader { name = name }; }
	}
}
