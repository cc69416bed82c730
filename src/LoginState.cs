/*
 * Draws a centered login panel every GUI frame and sends the entered username and password through
 * a coroutine that posts a form and acts on the reply. A password saved in player prefs under "up"
 * fills the field on enable and turns the remember toggle on. The loginInProgress flag is set by
 * the coroutine and cleared when it ends or when the component is disabled, and it swaps the Login
 * button for a disabled placeholder. A successful reply is loaded into the user profile and
 * switches the game state to "news"; the register and guest buttons change state directly.
 */
using UnityEngine;
using System.Collections;

public class LoginState : MonoBehaviour
{
	public GUISkin guiSkin;
	public string loginError = string.Empty;
	public string login_pwd = string.Empty;
	
	//- login refs
	public NetworkGame _netGame;
	public UserProfile _userProfile;
	public bool loginInProgress = false;
	public bool login_remember = false;
	

	private void OnEnable()
	{

		// An empty stored value means no saved password, because the login coroutine writes an
		// empty string when remember is off; in that case the field and toggle keep their current
		// values.
		if(PlayerPrefs.GetString("up", string.Empty) != string.Empty)
		{
			login_pwd = PlayerPrefs.GetString("up");
			login_remember = true;
		}
	}
	
	
	private void OnDisable()
	{
		// Stopping coroutines drops any pending login request, and clearing the flag lets the
		// normal Login button show when the state is enabled again.
		StopAllCoroutines();
		loginInProgress = false;
	}	
	
	
	private void OnEnterState(string oldStateName)
	{
	}

	
	void OnExitState(string newStateName)
	{
		Debug.Log("On exit state " + name);
	}
	
	
	private void OnGUI()
	{
	
		GUI.skin = guiSkin;
		// The background is drawn before the layout groups so the panel renders over it.
		_netGame.drawBGImage();
		
		//- vertical
		GUILayout.BeginVertical(GUILayout.Height(Screen.height));
	
			// Flexible space on both sides inside full-screen vertical and horizontal groups
			// centers the fixed 600-wide panel on both axes.
			GUILayout.FlexibleSpace();
			//- horizontal
			GUILayout.BeginHorizontal(GUILayout.Width(Screen.width));
			//- flexible
			GUILayout.FlexibleSpace();
			//- drawing window
			_drawLoginMenuNew();
			//- flexible end
			GUILayout.FlexibleSpace();
			//- horizontal end
			GUILayout.EndHorizontal();
			
			GUILayout.FlexibleSpace();
			
		//- vertical end
		GUILayout.EndVertical();
	}
	
	private void _drawLoginMenuNew()
	{
		GUILayout.BeginVertical("Panel", GUILayout.Width(600));
		//- header
		GUILayout.Label("Login", "Panel header dark");
		//- panel content
		GUILayout.BeginVertical("Panel footer dark");
		
			// The 29-high error label and the 30-pixel space take about the same height, so the
			// fields barely move when an error appears or clears.
			if(loginError != string.Empty)
			{
				GUI.color = Color.red;
				GUILayout.Label(loginError, "Small heading", GUILayout.Height(29));
				GUI.color = Color.white;
			}
			else GUILayout.Space(30);
			
			GUILayout.Space(10);
			GUILayout.BeginHorizontal();
				GUILayout.Space(20);
				GUILayout.Label("Username", "Login Small heading");
				_userProfile.username = GUILayout.TextField(_userProfile.username, "Text Field Centered", GUILayout.Width(200));
				
				//- username hint
				if(_userProfile.username.Trim() == string.Empty)
				{
					// GetLastRect, called right after the text field, returns the field's rect, so
					// the hint is drawn inside the empty field; the check trims, so a name of only
					// spaces also shows it.
					Rect lastRect = GUILayoutUtility.GetLastRect();
					GUI.Label(lastRect, "<i>Insert your username here</i>", "TextField help");
				}
				
				GUILayout.FlexibleSpace();
				if(GUILayout.Button("Create new account (free!)", "button_small_font", GUILayout.Width(200)))
				{
					// Clearing the error keeps an old message from showing when the player comes
					// back from registration.
					loginError = string.Empty;
					GameState.instance.useState("register");
				}
				GUILayout.Space(15);
			GUILayout.EndHorizontal();
			
			GUILayout.Space(10);
			GUILayout.BeginHorizontal();
				GUILayout.Space(20);
				GUILayout.Label("Password", "Login small heading");
				login_pwd = GUILayout.PasswordField(login_pwd, '*', "Text Field Centered", GUILayout.Width(200));
				
				//- pass hint
				if(login_pwd == string.Empty)
				{
					Rect lastRect = GUILayoutUtility.GetLastRect();
					GUI.Label(lastRect, "<i>Insert your password here</i>", "TextField help");
				}
				
				GUILayout.FlexibleSpace();
				if(GUILayout.Button("Forgot password?", "button_small_font", GUILayout.Width(200)))
				{
					// The username is URL-escaped so spaces or symbols in it don't break the query
					// string.
					Application.OpenURL(string.Format("{0}?reset=1&u={1}", "http://www.games-portal.example/games/ogat/resetPassword", WWW.EscapeURL(_userProfile.username)));
				}
				GUILayout.Space(15);
			GUILayout.EndHorizontal();
			
			GUILayout.Space(5);
			
			GUILayout.BeginHorizontal();
					GUILayout.Space(125);
					NetworkGame._drawToggle(ref login_remember, "Remember password");
			GUILayout.EndHorizontal();
			
			GUILayout.Space(10);
			GUILayout.BeginHorizontal();
				GUILayout.Space(125);
				if(loginInProgress)
				{
					GUI.enabled = false;
					if(GUILayout.Button("Login in progress", GUILayout.Width(200)))
					{
						StartCoroutine(_login());
					}
					GUI.enabled = true;
				}
				else
				{
					// Login is clickable only when both fields are non-empty; unlike the hint
					// check, this one does not trim, so a name of spaces still enables it.
					GUI.enabled = _userProfile.username != string.Empty && login_pwd != string.Empty;
					if(GUILayout.Button("Login", GUILayout.Width(200)))
					{
						StartCoroutine(_login());
					}
					GUI.enabled = true;
				}
			GUILayout.EndHorizontal();
			
			GUILayout.Space(30);
			// The low-alpha grey tint applies only to the separator and is reset to white right
			// after so later controls are not tinted.
			GUI.color = new Color(0.5f, 0.5f, 0.5f, 0.1f);
			GUILayout.Label("----------", "Separator");
			GUI.color = Color.white;
			GUILayout.Space(30);
			
			//- play as guest
			GUILayout.BeginHorizontal();
			GUILayout.Space(125);
				if(GUILayout.Button("Play as guest - no registration required", "button_small_font"))
				{
					Debug.LogWarning("Play as guest");
					// Integer Random.Range excludes its upper bound, so guest names run from
					// Guest_1000 to Guest_9998; the guest tokens are set locally and no server
					// request is made.
					_userProfile.username = "Guest_" + Random.Range(1000, 9999);
					_userProfile.session_token = "guest";
					_userProfile.public_session_token = "guest";
					_userProfile.uid = _userProfile.username;
					GameState.instance.useState("news");
				}
			GUILayout.Space(125);
			GUILayout.EndHorizontal();
			
			GUILayout.Space(40);
	
			//- panel end
			GUILayout.EndVertical();
		GUILayout.EndVertical();
	}
	
	/// <summary>
	/// Sends the login credentials to the server and loads the user profile from the reply.
	/// </summary>
	IEnumerator _login()
	{
		// The flag is set before the half-second wait so the button switches to its placeholder on
		// the next frame.
		loginInProgress = true;
		yield return new WaitForSeconds(0.5f);
		
		Debug.Log("invio login");
		
		WWWForm form = new WWWForm();
		form.AddField("u", _userProfile.username);
		form.AddField("p", login_pwd);
		WWW www = new WWW("http://www.games-portal.example/games/ogat/login", form);
		yield return www;

		// Both a transport error and the literal reply "err" only set a message; the password
		// field and the stored prefs are left as they were.
		if(www.error != null)
		{
			Debug.LogError("Error in login. " + _userProfile.username);
			loginError = "Error during login request";
		}
		else if(www.text == "err")
		{
			Debug.LogError("Error in login. " + _userProfile.username);
			loginError = "Wrong username or password";
		}
		else
		{
			
			// The remember choice is saved only after a successful login; turning it off
			// overwrites the stored password with an empty string, which OnEnable treats as none.
			if(login_remember) PlayerPrefs.SetString("up", login_pwd);
			else PlayerPrefs.SetString("up", string.Empty);
			
			login_pwd = string.Empty;
			
			PlayerPrefs.SetString("username", _userProfile.username);
			// The profile is filled before the state switch, so the news state starts with the
			// loaded profile.
			_userProfile.loadFromServerXML( www.text );
			
			
			GameState.instance.useState("news");
		}
		// Reached after every reply branch; if the component is disabled mid-request, OnDisable
		// clears the flag instead.
		loginInProgress = false;
	}

}
