/*
 * Draws the updater screen each OnGUI frame: a height-fitted background, a centered 900x600 panel
 * with a progress bar and one action button, a character texture and a watermark. All shown state
 * is read from the UniPatcher.Updater on the same GameObject, and the button is picked from its
 * error, done and restart flags. Awake fetches that updater and the Watermark and enforces a
 * minimum window size, and Start jumps straight to "_main" on debug builds. On the Windows player,
 * if _firewall.isFirewallRulePresent() was true at enable time, a button calling
 * removeFirewallRule replaces Start game until it is pressed.
 */
using UnityEngine;

/// <summary>
///   Updater UI class
///   Use this to define your own look and feel for updater UI
/// </summary>
public class UpdaterUI : MonoBehaviour {
	private UniPatcher.Updater _updater;
	private Watermark _watermark;
	
	public GUISkin guiSkin;
	public Texture2D gameBackground;
	public GUIStyle style_progressMsg;
	public GUIStyle style_progressBG;
	public GUIStyle style_progressFG;
	public GUIStyle style_startGame;
	public Texture2D charactersTex;
	public float charScaling = 0.5f;
	public Vector2 charOffset = Vector2.zero;
	
	private Firewall _firewall;
	private bool needFirewallRule;
	private int openFWTries;
	private bool needFirewallRemove;
	
	public GUIStyle style_message;
	
	void OnEnable() {
		_firewall = new Firewall();
		// Read once per enable; pressing the fix button clears it, so the Start button then takes
		// its place.
		needFirewallRemove = _firewall.isFirewallRulePresent();
	}
	
	void Awake() {
		_updater = GetComponent<UniPatcher.Updater>();
		_watermark = FindObjectOfType(typeof(Watermark)) as Watermark;
		
		// The panel in OnGUI is a fixed 900x600, so if either dimension is smaller, both are reset
		// to that size.
		if (Screen.width < 900 || Screen.height < 600) {
			Screen.SetResolution(900, 600, Screen.fullScreen);
		}
	}
	
	void Start() {
		if (Debug.isDebugBuild) {
			Debug.Log("Debug build, skipping auto-update");
			Application.LoadLevel("_main");
		}
	}

	private void drawStartBtn() {
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		
		// Branch order sets priority: an error shows Quit even when done or needRestart is also
		// set, and restart wins over starting the game.
		if (_updater.hasError) {
			if (GUILayout.Button("Quit", style_startGame)) {
				Application.Quit();
			}
		} else if (!_updater.done) {
			GUILayout.Label("Updating game...", style_message);
		} else if (_updater.needRestart) {
			if (_updater.needRestartAsAdmin) {
				if (GUILayout.Button("Restart to update", style_startGame)) {
					// Both restart branches pass the same flag to Restarter; only the button text
					// differs.
					Restarter.restartApp(_updater.needRestartAsAdmin);
				}
			} else {
				if (GUILayout.Button("Restart game", style_startGame)) {
					Restarter.restartApp(_updater.needRestartAsAdmin);
				}
			}
		} else if (Application.platform == RuntimePlatform.WindowsPlayer) {
			if (needFirewallRemove) {
				if (GUILayout.Button("Fix firewall\n<size=12>Will ask for admin privileges</size>", style_startGame)) {
					needFirewallRemove = false;
					_firewall.removeFirewallRule();
				}
			} else {
				if (GUILayout.Button("Start game", style_startGame)) {
					Application.LoadLevel(_updater.mainSceneName);
				}
			}
		} else {
			if (GUILayout.Button("Start game", style_startGame)) {
				Application.LoadLevel(_updater.mainSceneName);
			}
		}
		
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}
	
    void OnGUI() {
		GUI.skin = guiSkin;
		// background
		float factor = (float)Screen.height / gameBackground.height;
		float bgWidth = gameBackground.width * factor;
		Rect rBG = new Rect(0, 0, bgWidth, Screen.height);
		rBG.x = (Screen.width - rBG.width) / 2;
		GUI.DrawTexture(rBG, gameBackground, ScaleMode.ScaleToFit, true);
		
		// main window
		Rect r = new Rect(0, 0, 900, 600);
		r.x = (Screen.width - r.width) / 2;
		r.y = (Screen.height - r.height) / 2;
		GUILayout.BeginArea(r);
		GUILayout.BeginVertical("Panel");
		GUILayout.Label("Checking for updates...", "Panel header dark");
		GUILayout.BeginVertical("Panel footer dark");
		
        // Pushes the progress bar and button down the panel, below the area where the character
        // texture is drawn.
        GUILayout.Space(350);
        _drawProgressbar();
		GUILayout.Space(20);		
		drawStartBtn();

        GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
        GUILayout.EndVertical();
        GUILayout.EndArea();
		
		// characters
		float scale = Screen.height / 1080f;
		scale = 1f;
		Rect r2 = new Rect(0, 0, charactersTex.width * charScaling * scale, charactersTex.height * charScaling * scale);
		// Centers the character texture on screen, then shifts it by charOffset times scale.
		r2.x = (Screen.width - r2.width) / 2 + charOffset.x * scale;
		r2.y = (Screen.height - r2.height) / 2 + charOffset.y * scale;
		GUI.DrawTexture(r2, charactersTex, ScaleMode.ScaleToFit, true);
		
		// watermark
		_watermark.drawGUI();
	}

	private void _drawProgressbar() {
		// Guards against division by zero before any operations are counted, e.g. 3 of 12
		// operations gives 0.25.
		float progress = _updater.numTotalOperations == 0 ? 0f : ((float)_updater.currentOpIndex / _updater.numTotalOperations);
		GUILayout.BeginHorizontal();
		GUILayout.Label(_updater.progressAction, style_progressMsg, GUILayout.Width(140));
		GUILayout.Label(_updater.progressDetails, style_progressMsg);
		GUILayout.EndHorizontal();
		// The empty label reserves a layout rect drawn as the bar background, and GetLastRect
		// reads its size for the fill.
		GUILayout.Label("", style_progressBG);		// easier width/height calc
		Rect r = GUILayoutUtility.GetLastRect();
		// Fill width is the progress share of the background, but at least 10 pixels, e.g. 400
		// wide at 0.25 gives 100 and 0 gives 10.
		r.width = Mathf.Clamp(r.width * progress, 10, r.width);
		GUI.Label(r, "", style_progressFG);
	}
}
