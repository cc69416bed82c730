// Stand-in for the game engine's Input (UnityEngine), fed by Terminal: the commands read from
// stdin, one a line (`click N|TEXT`, `type N TEXT`, `toggle N`, `slide N VALUE`, `key KEYCODE`,
// `hold KEYCODE SECONDS`, `mouse X Y`, `button 0|1|2 [SECONDS]`, `wait SECONDS`, `screen`,
// `quit`). Tests call Terminal.Execute in-process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Members here are numbered in order from None = 0, unlike Unity's KeyCode, whose members
	/// carry fixed codes such as Backspace = 8 and Mouse0 = 323, and which has many more keys.
	/// </summary>
	public enum KeyCode
	{
		None, Backspace, Tab, Return, Escape, Space, Delete,
		Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		UpArrow, DownArrow, RightArrow, LeftArrow,
		F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
		Mouse0, Mouse1, Mouse2
	}

	public static class Input
	{
		static readonly Dictionary<KeyCode, float> held = new Dictionary<KeyCode, float>();
		static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>(), ups = new HashSet<KeyCode>();
		static readonly Queue<KeyCode> keyUpEvents = new Queue<KeyCode>();
		public static Vector3 mousePosition;

		/// <summary>Holds a key (a mouse button is Mouse0..2) for the given seconds; 0 is one frame.</summary>
		public static void Press(KeyCode k, float seconds)
		{
			pressed.Add(k);
			held[k] = Time.time + Math.Max(seconds, 0);
		}
		internal static void BeginFrame()
		{
			down.Clear(); ups.Clear();
			foreach (KeyCode k in held.Keys.ToList())
				if (!pressed.Contains(k) && held[k] <= Time.time) { held.Remove(k); ups.Add(k); keyUpEvents.Enqueue(k); }
			foreach (KeyCode k in pressed) down.Add(k);
			pressed.Clear();
		}
		internal static KeyCode? TakeKeyUp() { return keyUpEvents.Count > 0 ? keyUpEvents.Dequeue() : (KeyCode?)null; }
		public static bool GetKey(KeyCode k) { return held.ContainsKey(k); }
		public static bool GetKeyDown(KeyCode k) { return down.Contains(k); }
		public static bool GetKeyUp(KeyCode k) { return ups.Contains(k); }
		public static bool GetMouseButton(int b) { return GetKey(KeyCode.Mouse0 + b); }
		public static bool GetMouseButtonDown(int b) { return GetKeyDown(KeyCode.Mouse0 + b); }
		/// <summary>Horizontal and Vertical from WASD and the arrows: -1, 0 or 1.</summary>
		public static float GetAxis(string axis)
		{
			// The axis jumps straight to -1, 0 or 1 here, without the smoothing Unity applies to
			// these axes.
			if (axis == "Horizontal") return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1 : 0) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1 : 0);
			if (axis == "Vertical") return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1 : 0) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1 : 0);
			// Any other axis name gives 0 in this stub, unlike Unity, which throws an
			// ArgumentException for an axis that is not set up.
			return 0;
		}
	}

	public static class Terminal
	{
		static readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
		static float resumeAt;

		public static void Enqueue(string line) { queue.Enqueue(line); }
		/// <summary>Runs the queued commands that are due (a `wait` holds back the ones after it).</summary>
		internal static void Frame()
		{
			string line;
			while (Time.time >= resumeAt && queue.TryDequeue(out line)) Execute(line);
		}

		/// <summary>Runs one command; false when it is not understood.</summary>
		public static bool Execute(string line)
		{
			string[] p = (line ?? "").Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			if (p.Length == 0) return true;
			CultureInfo inv = CultureInfo.InvariantCulture;
			int n;
			float f;
			try
			{
				switch (p[0])
				{
					case "click":
						string rest = line.Trim().Substring(5).Trim();
						if (!int.TryParse(rest, out n))
						{
							n = GUI.LastButtons.IndexOf(rest);
							if (n < 0) n = GUI.LastButtons.FindIndex(b => b.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0);
							if (n < 0) { Debug.LogWarning("click: no button '" + rest + "'"); return false; }
						}
						GUI.pendingClicks[n] = true;
						return true;
					case "type":
						n = int.Parse(p[1]);
						GUI.pendingText[n] = p.Length > 2 ? p[2] : "";
						GUI.FocusField(n);
						return true;
					case "toggle": GUI.pendingToggle.Add(int.Parse(p[1])); return true;
					case "slide": GUI.pendingSlide[int.Parse(p[1])] = float.Parse(p[2], inv); return true;
					case "key": Input.Press(Key(p[1]), 0); return true;
					case "hold": Input.Press(Key(p[1]), float.Parse(p[2], inv)); return true;
					case "mouse":
						string[] xy = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						Input.mousePosition = new Vector3(float.Parse(xy[1], inv), float.Parse(xy[2], inv), 0);
						return true;
					case "button":
						Input.Press(KeyCode.Mouse0 + int.Parse(p[1]), p.Length > 2 && float.TryParse(p[2], NumberStyles.Float, inv, out f) ? f : 0);
						return true;
					case "wait": resumeAt = Time.time + float.Parse(p[1], inv); return true;
					case "screen": GUI.Print(); return true;
					case "quit": Application.Quit(); return true;
				}
			}
			catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
			{
				Debug.LogWarning("bad command '" + line + "': " + e.Message);
				return false;
			}
			Debug.LogWarning("unknown command '" + line + "'");
			return false;
		}
		static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }
	}
}
