// Stand-in for the game engine's immediate-mode GUI (UnityEngine: GUI, GUILayout, GUIStyle,
// GUISkin, GUIContent, Event) drawn as a text screen: one line per control in draw order, a
// horizontal group on one line (a vertical one inside it breaks it into lines); `[b3] Login` is button 3 (`[b3-]` disabled), `[t0] text` text
// field 0, `[x2]`/`[ 2]` toggle 2, `[s0] 1.0` slider 0. Terminal (Input.cs) feeds the clicks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
	/// <summary>
	/// Renders each immediate-mode GUI call as text rather than pixels. Rects, styles, layout
	/// options and images are ignored, and each control is numbered by its draw order so that
	/// queued input in the pending tables can reach it. OnGUI gets only KeyUp and Repaint events
	/// here, with no Layout or mouse events, unlike Unity, which sends a Layout event ahead of each
	/// other event.
	/// </summary>
	public class Texture : Object { public int width = 1, height = 1; }
	public class Texture2D : Texture
	{
		public Texture2D(int w, int h) { width = w; height = h; }
		public Texture2D() { }
	}
	public class Font : Object { }
	public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
	public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

	public class GUIContent
	{
		public string text = "", tooltip = "";
		public Texture image;
		public GUIContent() { }
		public GUIContent(string text) { this.text = text; }
		public GUIContent(Texture image) { this.image = image; }
		public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
		public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
		public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
		public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
		public static GUIContent none { get { return new GUIContent(); } }
	}

	[Serializable] public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }
	[Serializable] public class RectOffset { public int left, right, top, bottom; public int horizontal { get { return left + right; } } public int vertical { get { return top + bottom; } } }

	[Serializable]
	public class GUIStyle
	{
		public string name = "";
		public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
		public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
		public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
		public Font font;
		public int fontSize;
		public FontStyle fontStyle;
		public TextAnchor alignment;
		public bool wordWrap, richText = true, stretchWidth, stretchHeight;
		public float fixedWidth, fixedHeight;
		public ImagePosition imagePosition;
		public GUIStyle() { }
		/// <summary>
		/// Copies only the name, font size and style, alignment and wordWrap, and shares the normal
		/// state object with other instead of copying it. Unity's copy constructor copies the whole
		/// style.
		/// </summary>
		public GUIStyle(GUIStyle other) { if (other != null) { name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; normal = other.normal; } }
		public static GUIStyle none { get { return new GUIStyle(); } }
		public static implicit operator GUIStyle(string name) { return GUI.skin.GetStyle(name); }
	}

	public class GUISkin : Object
	{
		public Font font;
		public GUIStyle box = new GUIStyle { name = "box" }, label = new GUIStyle { name = "label" }, button = new GUIStyle { name = "button" };
		public GUIStyle textField = new GUIStyle { name = "textfield" }, textArea = new GUIStyle { name = "textarea" }, toggle = new GUIStyle { name = "toggle" };
		public GUIStyle window = new GUIStyle { name = "window" }, horizontalSlider = new GUIStyle { name = "horizontalslider" }, horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
		public GUIStyle verticalScrollbar = new GUIStyle { name = "verticalscrollbar" }, horizontalScrollbar = new GUIStyle { name = "horizontalscrollbar" };
		public GUIStyle[] customStyles = new GUIStyle[0];
		public GUIStyle FindStyle(string styleName)
		{
			// The scrollbar and slider-thumb styles are not searched, so their names give null
			// here and GetStyle then adds a new custom style. Unity's FindStyle finds every
			// built-in style of the skin.
			foreach (GUIStyle s in new[] { box, label, button, textField, textArea, toggle, window, horizontalSlider }.Concat(customStyles))
				if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
			return null;
		}
		/// <summary>A style the skin lacks is added to it under that name (the stand-in has no art to miss).</summary>
		public GUIStyle GetStyle(string styleName)
		{
			GUIStyle s = FindStyle(styleName);
			// Unity's GetStyle adds nothing to the skin: it logs a warning and returns the skin's
			// error style.
			if (s == null) { s = new GUIStyle { name = styleName }; customStyles = customStyles.Concat(new[] { s }).ToArray(); }
			return s;
		}
	}

	public class GUILayoutOption { internal string kind; internal float value; }

	public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, DragUpdated, DragPerform, DragExited, Ignore, Used, repaint = Repaint, layout = Layout }

	public class Event
	{
		public static Event current;
		public EventType type = EventType.Repaint;
		public KeyCode keyCode;
		public char character;
		public Vector2 mousePosition;
		public int button;
		public void Use() { type = EventType.Used; }
	}

	public class TextEditor
	{
		public int pos, selectPos;
		public string content = "";
		public void SelectNone() { selectPos = pos; }
	}

	public static class GUIUtility
	{
		public static int keyboardControl, hotControl;
		static readonly Dictionary<string, object> states = new Dictionary<string, object>();
		public static object GetStateObject(Type t, int controlID)
		{
			string key = t.FullName + controlID;
			object o;
			if (!states.TryGetValue(key, out o)) states[key] = o = Activator.CreateInstance(t);
			return o;
		}
		public static Vector2 ScreenToGUIPoint(Vector2 p) { return p; }
	}

	public static class GUILayoutUtility
	{
		/// <summary>
		/// Gives GUI.lastRect, which starts at 0,0,100,20 and is not updated by any control drawn
		/// in this file. Unity returns the rect of the last layout control.
		/// </summary>
		public static Rect GetLastRect() { return GUI.lastRect; }
	}

	public static class GUI
	{
		static GUISkin currentSkin = new GUISkin { name = "default" };
		/// <summary>Set to null, the skin goes back to the default one.</summary>
		public static GUISkin skin
		{
			get { return currentSkin; }
			set { currentSkin = value ?? new GUISkin { name = "default" }; }
		}
		public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
		public static bool enabled = true, changed;
		public static string tooltip = "";
		public static int depth;
		internal static Rect lastRect = new Rect(0, 0, 100, 20);

		// ---- the screen of this pass ----
		static readonly List<string> lines = new List<string>();
		/// <summary>Open layout groups, innermost last: a line being filled for a horizontal one,
		/// null for a vertical one.</summary>
		static readonly List<StringBuilder> groups = new List<StringBuilder>();
		static StringBuilder group { get { return groups.Count > 0 ? groups[groups.Count - 1] : null; } }
		static int nButton, nText, nToggle, nSlider;
		static readonly List<string> buttonLabels = new List<string>(), fieldNames = new List<string>();
		static string nextControlName, focused = "";
		/// <summary>The last screen drawn, and the labels and field names of its controls.</summary>
		public static string LastScreen { get; private set; } = "";
		internal static List<string> LastButtons = new List<string>(), LastFields = new List<string>();
		internal static readonly Dictionary<int, bool> pendingClicks = new Dictionary<int, bool>();
		internal static readonly Dictionary<int, string> pendingText = new Dictionary<int, string>();
		internal static readonly Dictionary<int, float> pendingSlide = new Dictionary<int, float>();
		internal static readonly HashSet<int> pendingToggle = new HashSet<int>();
		/// <summary>Prints each changed screen to stdout (the player); tests leave it off.</summary>
		public static bool printScreens;

		static string Plain(string s) { return Regex.Replace(s ?? "", "<[^<>]*>", "").Replace("\r", "").Replace("\n", " / ").Trim(); }
		static void Put(string text)
		{
			if (string.IsNullOrEmpty(text)) return;
			if (group != null) { if (group.Length > 0) group.Append("  "); group.Append(text); }
			else lines.Add(text);
		}
		internal static void BeginGroup(bool horizontal)
		{
			if (!horizontal) Flush();
			groups.Add(horizontal ? new StringBuilder() : null);
		}
		internal static void EndGroup(bool horizontal)
		{
			int i = groups.FindLastIndex(g => (g != null) == horizontal);
			if (i < 0) return;
			while (groups.Count > i + 1) groups.RemoveAt(groups.Count - 1);
			StringBuilder g = group;
			groups.RemoveAt(i);
			if (g != null) Put(g.ToString());
		}
		/// <summary>A column inside a row: what the open rows hold so far becomes lines of its own.</summary>
		static void Flush()
		{
			foreach (StringBuilder g in groups)
				if (g != null && g.Length > 0) { lines.Add(g.ToString()); g.Clear(); }
		}
		internal static void Text(string text) { Put(Plain(text)); }
		internal static bool Button(string text)
		{
			// Returns true in whichever pass first draws button n while a click is queued for it,
			// so when a key went up the KeyUp pass takes the click. Unity's button reports true on
			// the mouse-up event.
			int n = nButton++;
			buttonLabels.Add(Plain(text));
			Put(string.Format("[b{0}{1}] {2}", n, enabled ? "" : "-", Plain(text)).TrimEnd());
			bool clicked = enabled && pendingClicks.Remove(n);
			if (clicked) changed = true;
			return clicked;
		}
		internal static string Field(string text, bool password, int maxLength)
		{
			int n = nText++;
			fieldNames.Add(nextControlName);
			nextControlName = null;
			string typed;
			if (enabled && pendingText.TryGetValue(n, out typed))
			{
				pendingText.Remove(n);
				text = maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
				changed = true;
			}
			Put(string.Format("[t{0}] {1}", n, password ? new string('*', (text ?? "").Length) : text).TrimEnd());
			return text;
		}
		internal static bool Toggle(bool value, string text)
		{
			int n = nToggle++;
			if (enabled && pendingToggle.Remove(n)) { value = !value; changed = true; }
			Put(string.Format("[{0}{1}] {2}", value ? "x" : " ", n, Plain(text)).TrimEnd());
			return value;
		}
		internal static float Slider(float value, float min, float max)
		{
			int n = nSlider++;
			float v;
			if (enabled && pendingSlide.TryGetValue(n, out v)) { pendingSlide.Remove(n); value = Mathf.Clamp(v, Mathf.Min(min, max), Mathf.Max(min, max)); changed = true; }
			Put(string.Format(System.Globalization.CultureInfo.InvariantCulture, "[s{0}] {1:0.0##}", n, value));
			return value;
		}

		/// <summary>Runs the frame's OnGUI passes: a KeyUp pass when a key went up, then the Repaint
		/// pass whose lines make the screen.</summary>
		internal static void Frame(List<MonoBehaviour> behaviours)
		{
			Terminal.Frame();
			KeyCode? up = Input.TakeKeyUp();
			if (up.HasValue) Pass(behaviours, new Event { type = EventType.KeyUp, keyCode = up.Value });
			Pass(behaviours, new Event { type = EventType.Repaint, mousePosition = Input.mousePosition });
			pendingClicks.Clear(); pendingText.Clear(); pendingSlide.Clear(); pendingToggle.Clear();
			string screen = string.Join("\n", lines);
			LastButtons = new List<string>(buttonLabels);
			LastFields = new List<string>(fieldNames);
			if (screen != LastScreen)
			{
				LastScreen = screen;
				if (printScreens) Print();
			}
		}
		internal static void Print()
		{
			if (!Console.IsOutputRedirected) Console.Write("\x1b[2J\x1b[H");
			Console.WriteLine(LastScreen);
			Console.WriteLine("----");
		}
		static void Pass(List<MonoBehaviour> behaviours, Event e)
		{
			lines.Clear(); buttonLabels.Clear(); fieldNames.Clear();
			groups.Clear(); nButton = nText = nToggle = nSlider = 0;
			skin = null; enabled = true; color = Color.white; tooltip = ""; depth = 0;
			foreach (MonoBehaviour b in behaviours)
			{
				if (!b.isActiveAndEnabled) continue;
				Event.current = e;
				Engine.Call(b, "OnGUI");
				Flush();
				groups.Clear();
			}
			Event.current = null;
		}

		/// <summary>Gives keyboard focus to a named field, as typing into it does.</summary>
		internal static void FocusField(int n) { if (n < LastFields.Count && LastFields[n] != null) focused = LastFields[n]; }

		public static void SetNextControlName(string name) { nextControlName = name; }
		public static void FocusControl(string name) { focused = name ?? ""; }
		public static string GetNameOfFocusedControl() { return focused; }

		/// <summary>A label drawn again at once at another place (a shadow or outline) is one line.</summary>
		static void RectLabel(string text)
		{
			string line = Plain(text);
			if (group == null && lines.Count > 0 && lines[lines.Count - 1] == line) return;
			Put(line);
		}
		/// <summary>
		/// Every Rect and GUIStyle argument from here down is ignored, and each call only adds text
		/// to the screen. Unity draws the control at the rect with the style.
		/// </summary>
		public static void Label(Rect r, string text) { RectLabel(text); }
		public static void Label(Rect r, string text, GUIStyle style) { RectLabel(text); }
		public static void Label(Rect r, GUIContent c) { RectLabel(c.text); }
		public static void Label(Rect r, GUIContent c, GUIStyle style) { RectLabel(c.text); }
		public static void Box(Rect r, string text) { Text(text); }
		public static void Box(Rect r, string text, GUIStyle style) { Text(text); }
		public static void Box(Rect r, GUIContent c) { Text(c.text); }
		public static void Box(Rect r, GUIContent c, GUIStyle style) { Text(c.text); }
		public static bool Button(Rect r, string text) { return Button(text); }
		public static bool Button(Rect r, string text, GUIStyle style) { return Button(text); }
		public static bool Button(Rect r, GUIContent c) { return Button(c.text); }
		public static bool Button(Rect r, GUIContent c, GUIStyle style) { return Button(c.text); }
		public static bool Button(Rect r, Texture t) { return Button(""); }
		public static bool Button(Rect r, Texture t, GUIStyle style) { return Button(""); }
		public static string TextField(Rect r, string text) { return Field(text, false, -1); }
		public static string TextField(Rect r, string text, GUIStyle style) { return Field(text, false, -1); }
		public static bool Toggle(Rect r, bool value, string text) { return Toggle(value, text); }
		public static float HorizontalSlider(Rect r, float value, float min, float max) { return Slider(value, min, max); }
		/// <summary>
		/// Draws nothing. Unity draws the texture into the rect.
		/// </summary>
		public static void DrawTexture(Rect r, Texture t) { }
		public static void DrawTexture(Rect r, Texture t, ScaleMode m) { }
		public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) { }
		public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect) { }
		/// <summary>
		/// Opens no group, so the controls that follow are neither clipped nor offset as they are
		/// in Unity.
		/// </summary>
		public static void BeginGroup(Rect r) { }
	}

	public static class GUILayout
	{
		/// <summary>
		/// The options are built, but every GUILayout control below ignores them, so widths,
		/// heights and expansion have no effect.
		/// </summary>
		static GUILayoutOption O(string k, float v) { return new GUILayoutOption { kind = k, value = v }; }
		public static GUILayoutOption Width(float w) { return O("Width", w); }
		public static GUILayoutOption Height(float h) { return O("Height", h); }
		public static GUILayoutOption MinWidth(float w) { return O("MinWidth", w); }
		public static GUILayoutOption ExpandWidth(bool e) { return O("ExpandWidth", e ? 1 : 0); }
		public static GUILayoutOption ExpandHeight(bool e) { return O("ExpandHeight", e ? 1 : 0); }

		public static void Label(string text, params GUILayoutOption[] o) { GUI.Text(text); }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) { GUI.Text(text); }
		public static void Label(GUIContent c, params GUILayoutOption[] o) { GUI.Text(c.text); }
		public static void Label(GUIContent c, GUIStyle style, params GUILayoutOption[] o) { GUI.Text(c.text); }
		public static void Label(Texture t, params GUILayoutOption[] o) { }
		public static void Label(Texture t, GUIStyle style, params GUILayoutOption[] o) { }
		public static void Box(string text, params GUILayoutOption[] o) { GUI.Text(text); }
		public static void Box(string text, GUIStyle style, params GUILayoutOption[] o) { GUI.Text(text); }
		public static void Box(GUIContent c, GUIStyle style, params GUILayoutOption[] o) { GUI.Text(c.text); }
		public static bool Button(string text, params GUILayoutOption[] o) { return GUI.Button(text); }
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) { return GUI.Button(text); }
		public static bool Button(GUIContent c, params GUILayoutOption[] o) { return GUI.Button(c.text); }
		public static bool Button(GUIContent c, GUIStyle style, params GUILayoutOption[] o) { return GUI.Button(c.text); }
		public static bool Button(Texture t, params GUILayoutOption[] o) { return GUI.Button(""); }
		public static bool Button(Texture t, GUIStyle style, params GUILayoutOption[] o) { return GUI.Button(""); }
		public static string TextField(string text, params GUILayoutOption[] o) { return GUI.Field(text, false, -1); }
		public static string TextField(string text, int maxLength, params GUILayoutOption[] o) { return GUI.Field(text, false, maxLength); }
		public static string TextField(string text, GUIStyle style, params GUILayoutOption[] o) { return GUI.Field(text, false, -1); }
		public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] o) { return GUI.Field(text, false, maxLength); }
		public static string TextArea(string text, params GUILayoutOption[] o) { return GUI.Field(text, false, -1); }
		public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] o) { return GUI.Field(text, false, -1); }
		/// <summary>
		/// Every password field shows one '*' per character whatever mask is passed, unlike Unity,
		/// which draws the given mask character.
		/// </summary>
		public static string PasswordField(string pwd, char mask, params GUILayoutOption[] o) { return GUI.Field(pwd, true, -1); }
		public static string PasswordField(string pwd, char mask, GUIStyle style, params GUILayoutOption[] o) { return GUI.Field(pwd, true, -1); }
		public static string PasswordField(string pwd, char mask, int maxLength, params GUILayoutOption[] o) { return GUI.Field(pwd, true, maxLength); }
		public static bool Toggle(bool value, string text, params GUILayoutOption[] o) { return GUI.Toggle(value, text); }
		public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] o) { return GUI.Toggle(value, text); }
		public static bool Toggle(bool value, GUIContent c, params GUILayoutOption[] o) { return GUI.Toggle(value, c.text); }
		public static bool Toggle(bool value, GUIContent c, GUIStyle style, params GUILayoutOption[] o) { return GUI.Toggle(value, c.text); }
		public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] o) { return GUI.Slider(value, min, max); }
		public static float HorizontalSlider(float value, float min, float max, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] o) { return GUI.Slider(value, min, max); }
		/// <summary>
		/// Space and FlexibleSpace add nothing to the text screen.
		/// </summary>
		public static void Space(float pixels) { }
		public static void FlexibleSpace() { }
		public static void BeginHorizontal(params GUILayoutOption[] o) { GUI.BeginGroup(true); }
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] o) { GUI.BeginGroup(true); }
		/// <summary>
		/// The text becomes the row's first entry, whereas Unity draws it as the group's background
		/// content.
		/// </summary>
		public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] o) { GUI.BeginGroup(true); GUI.Text(text); }
		public static void EndHorizontal() { GUI.EndGroup(true); }
		public static void BeginVertical(params GUILayoutOption[] o) { GUI.BeginGroup(false); }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] o) { GUI.BeginGroup(false); }
		public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] o) { GUI.BeginGroup(false); GUI.Text(text); }
		public static void EndVertical() { GUI.EndGroup(false); }
		public static void BeginArea(Rect r) { GUI.BeginGroup(false); }
		public static void BeginArea(Rect r, GUIStyle style) { GUI.BeginGroup(false); }
		public static void BeginArea(Rect r, string text) { GUI.BeginGroup(false); GUI.Text(text); }
		public static void BeginArea(Rect r, string text, GUIStyle style) { GUI.BeginGroup(false); GUI.Text(text); }
		public static void EndArea() { GUI.EndGroup(false); }
		/// <summary>
		/// Returns pos unchanged because nothing scrolls here. Unity returns the position as the
		/// user scrolled it.
		/// </summary>
		public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o) { GUI.BeginGroup(false); return pos; }
		public static Vector2 BeginScrollView(Vector2 pos, GUIStyle style, params GUILayoutOption[] o) { GUI.BeginGroup(false); return pos; }
		public static Vector2 BeginScrollView(Vector2 pos, GUIStyle h, GUIStyle v, params GUILayoutOption[] o) { GUI.BeginGroup(false); return pos; }
		public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, params GUILayoutOption[] o) { GUI.BeginGroup(false); return pos; }
		public static void EndScrollView() { GUI.EndGroup(false); }
	}
}
