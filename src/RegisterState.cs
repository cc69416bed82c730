/*
 * Lets a player create an account. OnGUI centres a panel with name, password and email fields, and
 * the Create account button starts the _register coroutine. That coroutine posts a name check and,
 * only when it answers "ok", posts the registration form. registerInProgress swaps the button for
 * a disabled one while a request runs. A new account writes its trimmed name into the shared
 * UserProfile, clears the fields and switches to the login state; any failure keeps the fields and
 * sets registerError, which the panel shows in red.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Account creation: the name is checked first, then the form is posted; the server's error is
/// shown, and a new account goes back to the login with its name filled in.
/// </summary>
public class RegisterState : MonoBehaviour
{
	public GUISkin guiSkin;
	public string registerError = string.Empty;
	public string reg_username = string.Empty;
	public string reg_pwd = string.Empty;
	public string reg_email = string.Empty;
	public bool registerInProgress = false;
	
	
	/// <summary>
	/// A stopped coroutine never reaches its last line, so the flag is cleared here; otherwise the
	/// screen would come back showing the disabled "Creating account..." button.
	/// </summary>
	private void OnDisable()
	{
		StopAllCoroutines();
		registerInProgress = false;
	}
	
	private void OnGUI()
	{
		GUI.skin = guiSkin;
		NetworkGame.instance.drawBGImage();
		
		//- vertical
		GUILayout.BeginVertical(GUILayout.Height(Screen.height));
		
			GUILayout.FlexibleSpace();
			//- horizontal
			GUILayout.BeginHorizontal(GUILayout.Width(Screen.width));
			GUILayout.FlexibleSpace();
			_drawRegisterMenu();
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			
			GUILayout.FlexibleSpace();
		
		//- vertical end
		GUILayout.EndVertical();
	}
	
	private void _drawRegisterMenu()
	{
		GUILayout.BeginVertical("Panel", GUILayout.Width(600));
		//- header
		GUILayout.Label("Create new account", "Panel header dark");
		//- panel content
		GUILayout.BeginVertical("Panel footer dark");
		
			// The 29 pixel error label and the 30 pixel space take about the same height, so the
			// fields stay put when an error appears or is cleared.
			if(registerError != string.Empty)
			{
				GUI.color = Color.red;
				GUILayout.Label(registerError, "Small heading", GUILayout.Height(29));
				GUI.color = Color.white;
			}
			else GUILayout.Space(30);
			
			GUILayout.Space(10);
			GUILayout.BeginHorizontal();
				GUILayout.Space(20);
				GUILayout.Label("Username", "Login Small heading");
				reg_username = GUILayout.TextField(reg_username, "Text Field Centered", GUILayout.Width(200));
				GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			
			GUILayout.Space(10);
			GUILayout.BeginHorizontal();
				GUILayout.Space(20);
				GUILayout.Label("Password", "Login Small heading");
				reg_pwd = GUILayout.PasswordField(reg_pwd, '*', "Text Field Centered", GUILayout.Width(200));
				GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			
			GUILayout.Space(10);
			GUILayout.BeginHorizontal();
				GUILayout.Space(20);
				GUILayout.Label("Email", "Login Small heading");
				reg_email = GUILayout.TextField(reg_email, "Text Field Centered", GUILayout.Width(200));
				GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			
			GUILayout.Space(20);
			GUILayout.BeginHorizontal();
				GUILayout.Space(125);
				if(registerInProgress)
				{
					GUI.enabled = false;
					GUILayout.Button("Creating account...", GUILayout.Width(200));
					GUI.enabled = true;
				}
				else
				{
					// The name and email must be non-empty after trimming; the password is checked
					// and later sent untrimmed, so a password of spaces enables the button.
					GUI.enabled = reg_username.Trim() != string.Empty && reg_pwd != string.Empty && reg_email.Trim() != string.Empty;
					if(GUILayout.Button("Create account", GUILayout.Width(200)))
					{
						StartCoroutine(_register());
					}
					GUI.enabled = true;
				}
				GUILayout.FlexibleSpace();
				if(GUILayout.Button("Back to login", "button_small_font", GUILayout.Width(200)))
				{
					// Cleared here so a later visit to this screen does not show an old error.
					registerError = string.Empty;
					GameState.instance.useState("login");
				}
				GUILayout.Space(15);
			GUILayout.EndHorizontal();
			
			GUILayout.Space(40);
		
			//- panel end
			GUILayout.EndVertical();
		GUILayout.EndVertical();
	}
	
	/// <summary>
	/// Checks that the name is free, then creates the account. Both answer "ok", or "err|message";
	/// the name check answers "taken" for a name in use.
	/// </summary>
	IEnumerator _register()
	{
		// While this is true OnGUI draws the disabled button instead of Create account, so another
		// request cannot be started until this one ends.
		registerInProgress = true;
		registerError = string.Empty;
		// The name is trimmed once and used for both requests and for the profile, so edits to the
		// field during the check do not change what is registered.
		string username = reg_username.Trim();
		
		WWWForm checkForm = new WWWForm();
		checkForm.AddField("u", username);
		WWW check = new WWW(Config.URL_usernameCheck, checkForm);
		yield return check;
		
		// A transport failure gives a fixed message; a reply that arrived but is not "ok" is
		// turned into text by _errorText.
		if(check.error != null)
		{
			Debug.LogError("Error in username check. " + check.error);
			registerError = "Error during registration request";
		}
		else if(check.text != "ok")
		{
			registerError = _errorText(check.text);
		}
		else
		{
			WWWForm form = new WWWForm();
			form.AddField("u", username);
			form.AddField("p", reg_pwd);
			form.AddField("e", reg_email.Trim());
			WWW www = new WWW(Config.URL_registerAccount, form);
			yield return www;
			
			if(www.error != null)
			{
				Debug.LogError("Error in registration. " + www.error);
				registerError = "Error during registration request";
			}
			else if(www.text != "ok")
			{
				registerError = _errorText(www.text);
			}
			else
			{
				Debug.Log("Account created: " + username);
				// Set before the state switch, so the profile already holds the new name when the
				// login state is entered.
				NetworkGame.instance.GetComponent<UserProfile>().username = username;
				reg_username = string.Empty;
				reg_pwd = string.Empty;
				reg_email = string.Empty;
				GameState.instance.useState("login");
			}
		}
		registerInProgress = false;
	}
	
	private string _errorText(string answer)
	{
		// For example "taken" gives "Username already taken", "err|Bad email" gives "Bad email"
		// (Substring(4) drops the four-character prefix), and any other reply, empty included,
		// gives the generic message.
		if(answer == "taken")
		{
			return "Username already taken";
		}
		if(answer.StartsWith("err|"))
		{
			return answer.Substring(4);
		}
		return "Error during registration request";
	}
}
