using UnityEngine;
using System.Collections;

/// <summary>
/// Main component on the root kept across level loads (with GameState, UserProfile, Chat and
/// GlobalChat): the window every menu screen is drawn in, the shared error message, the footer,
/// the news text and the GUI helpers the states share.
/// </summary>
public class NetworkGame : MonoBehaviour
{
	public const int TEAM_GUARDS = 0;
	public const int TEAM_THIEVES = 1;
	
	public static NetworkGame instance = null;
	
	public GUISkin guiSkin;
	public Texture2D allWhiteTex;
	public Texture2D bgImage;
	public Texture2D cursorTex;
	
	public string newsText = "Loading news...";
	
	/// <summary>
	/// Set by the hardware check's Quit; the game quits on the next Update.
	/// </summary>
	public bool _mustQuit = false;
	
	private string _errorMsg = string.Empty;
	private bool _customCursor = false;
	private UserProfile _userProfile;
	
	
	private void Awake()
	{
		instance = this;
		DontDestroyOnLoad(transform.root.gameObject);
		
		_userProfile = GetComponent<UserProfile>();
		// LoginState saves the name on every login; the remembered password goes with it.
		_userProfile.username = PlayerPrefs.GetString("username", string.Empty);
	}
	
	private void Start()
	{
		StartCoroutine(_downloadNews());
	}
	
	private void Update()
	{
		if(_mustQuit)
		{
			Application.Quit();
		}
	}
	
	private void OnGUI()
	{
		if(_customCursor)
		{
			GUI.depth = -100;
			Vector3 mousePos = Input.mousePosition;
			GUI.DrawTexture(new Rect(mousePos.x - 16, Screen.height - mousePos.y - 16, 32, 32), cursorTex);
		}
	}
	
	IEnumerator _downloadNews()
	{
		WWW www = new WWW(Config.URL_news);
		yield return www;
		
		if(www.error != null)
		{
			Debug.LogError("Error downloading the news. " + www.error);
			newsText = "News not available";
		}
		else
		{
			newsText = www.text;
		}
	}
	
	/// <summary>
	/// Errors that come together (kicked, then the lost connection) are all shown until dismissed.
	/// </summary>
	public void showError(string msg)
	{
		Debug.LogWarning("[NetworkGame] " + msg);
		if(!_errorMsg.Contains(msg))
		{
			_errorMsg = _errorMsg == string.Empty ? msg : _errorMsg + "\n" + msg;
		}
	}
	
	/// <summary>
	/// In the match the system cursor is hidden and a crosshair is drawn at the pointer.
	/// </summary>
	public void useCustomCursor(bool use)
	{
		_customCursor = use;
		Screen.showCursor = !use;
	}
	
	public void drawBGImage()
	{
		GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), bgImage, ScaleMode.ScaleAndCrop);
	}
	
	public void beginWindow(bool drawBG)
	{
		beginWindow(drawBG, string.Empty, true, true);
	}
	
	/// <summary>
	/// Opens the full screen window: the top bar with the player's name, the title, the back button
	/// of the current state and the error message, shown until OK is pressed. Close with endWindow().
	/// </summary>
	public void beginWindow(bool drawBG, string title, bool showTopBar, bool showBackButton)
	{
		if(drawBG)
		{
			drawBGImage();
		}
		
		GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
		GUILayout.BeginVertical();
		
		GUILayout.BeginHorizontal("Panel header dark");
			if(showTopBar)
			{
				GUILayout.Label(Config.gameName, "Small heading");
			}
			if(title != string.Empty)
			{
				GUILayout.Label(title, "H1");
			}
			GUILayout.FlexibleSpace();
			if(showTopBar && _userProfile.username != string.Empty)
			{
				GUILayout.Label(string.Format("{0} - Level {1} - Rating {2}", _userProfile.username, _userProfile.level, _userProfile.rating), "Small heading");
			}
			if(showBackButton)
			{
				_drawBackButton();
			}
		GUILayout.EndHorizontal();
		
		if(_errorMsg != string.Empty)
		{
			GUILayout.BeginHorizontal("Panel");
				GUI.color = Color.red;
				GUILayout.Label(_errorMsg, "Small heading");
				GUI.color = Color.white;
				GUILayout.FlexibleSpace();
				if(GUILayout.Button("OK", "button_small_font", GUILayout.Width(100)))
				{
					_errorMsg = string.Empty;
				}
			GUILayout.EndHorizontal();
		}
	}
	
	public void endWindow()
	{
		GUILayout.EndVertical();
		GUILayout.EndArea();
	}
	
	/// <summary>
	/// The way out of the screens that have no other: leaving the lobby disconnects (the host also
	/// unregisters its server), the rest go back to the news or the server list.
	/// </summary>
	private void _drawBackButton()
	{
		GameState gs = GameState.instance;
		
		if(gs.currentState == gs.state_lobby)
		{
			if(GUILayout.Button("Leave", "button_small_font", GUILayout.Width(100)))
			{
				if(Network.isServer) gs.quitServer();
				else gs.leaveServer();
			}
		}
		else if(gs.currentState == gs.state_serverList || gs.currentState == gs.state_credits || gs.currentState == gs.state_mapEdit)
		{
			if(GUILayout.Button("Back", "button_small_font", GUILayout.Width(100)))
			{
				gs.useState("news");
			}
		}
		else if(gs.currentState == gs.state_createServer)
		{
			if(GUILayout.Button("Back", "button_small_font", GUILayout.Width(100)))
			{
				gs.useState("serverList");
			}
		}
	}
	
	public void drawFooter()
	{
		GUILayout.BeginHorizontal("Panel footer dark");
			if(GUILayout.Button("Facebook", "button_small_font"))
			{
				Application.OpenURL(Config.URL_facebook);
			}
			if(GUILayout.Button("YouTube", "button_small_font"))
			{
				Application.OpenURL(Config.URL_youtube);
			}
			if(GUILayout.Button("Steam group", "button_small_font"))
			{
				Application.OpenURL(Config.URL_steamGroup);
			}
			if(GUILayout.Button("Greenlight", "button_small_font"))
			{
				Application.OpenURL(Config.URL_greenlight);
			}
			if(GUILayout.Button("IndieDB", "button_small_font"))
			{
				Application.OpenURL(Config.URL_desura);
			}
			if(GUILayout.Button("Community", "button_small_font"))
			{
				Application.OpenURL(Config.URL_community);
			}
			if(GUILayout.Button("Write to us", "button_small_font"))
			{
				Application.OpenURL(Config.URL_sendMsgToDevs);
			}
			if(Application.isWebPlayer && GUILayout.Button("Download the game", "button_small_font"))
			{
				Application.OpenURL(Config.URL_downloadStandalone);
			}
			
			GUILayout.FlexibleSpace();
			
			if(GUILayout.Button("Map editor", "button_small_font"))
			{
				GameState.instance.useState("mapedit");
			}
			if(GUILayout.Button("Credits", "button_small_font"))
			{
				GameState.instance.useState("credits");
			}
		GUILayout.EndHorizontal();
	}
	
	/// <summary>
	/// Draws a toggle; returns true when it was clicked (value is then already changed).
	/// </summary>
	public static bool _drawToggle(ref bool value, string text)
	{
		return _drawToggle(ref value, new GUIContent(text));
	}
	
	public static bool _drawToggle(ref bool value, GUIContent content)
	{
		bool newValue = GUILayout.Toggle(value, content, "Toggle");
		if(newValue == value)
		{
			return false;
		}
		value = newValue;
		return true;
	}
	
	/// <summary>
	/// A bar filled by value/max with the label over it; showPercent adds the filled percentage,
	/// showValue the value itself (a rating bar is always full).
	/// </summary>
	public static void _drawProgressbar_layout(string label, float value, float max, bool showPercent, bool showValue)
	{
		if(showPercent)
		{
			label += string.Format(" ({0:0}%)", _fill(value, max) * 100f);
		}
		if(showValue)
		{
			label += string.Format(": {0:0}", value);
		}
		
		GUILayout.Label(string.Empty, "Progressbar bg", GUILayout.Height(20));
		_drawProgressbar_GUI(GUILayoutUtility.GetLastRect(), label, value, max);
	}
	
	public static void _drawProgressbar_GUI(Rect r, string label, float value, float max)
	{
		Rect fillRect = r;
		fillRect.width = r.width * _fill(value, max);
		
		GUI.color = new Color(0.2f, 0.2f, 0.2f, 0.8f);
		GUI.DrawTexture(r, instance.allWhiteTex);
		GUI.color = new Color(0.84f, 0.47f, 0.0f, 0.8f);
		GUI.DrawTexture(fillRect, instance.allWhiteTex);
		GUI.color = Color.white;
		
		GUI.Label(r, label, "Progressbar text");
	}
	
	/// <summary>
	/// 0..1; an empty max (no plays yet) gives an empty bar.
	/// </summary>
	private static float _fill(float value, float max)
	{
		return max > 0 ? Mathf.Clamp01(value / max) : 0;
	}
}
