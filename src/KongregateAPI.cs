/*
 * Connects the Unity web player to the Kongregate JavaScript API and reads parts of the page URL.
 * Start asks the page to initialise the API, passing this object's name and OnKongregateAPILoaded
 * as the callback. That callback gets "id|username|token" and skips guests. Otherwise it switches
 * to the news state, posts the credentials to the login endpoint, loads the returned profile and
 * submits stats. The static helpers split Application.srcValue and absoluteURL into query
 * parameters, file name and domain.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class KongregateAPI : MonoBehaviour {

	public bool isKongregate;
	
	public static KongregateAPI instance = null;
	
	void OnEnable() {
		// Each enable overwrites the static reference, so the most recently enabled component is
		// the one reachable through instance.
		instance = this;
	}
	
	IEnumerator OnKongregateAPILoaded(string userInfoString) {
		Debug.LogWarning("Kong API LOADED!");
		// The string must hold at least three '|'-separated fields with a numeric first field;
		// otherwise the indexing or ToInt32 throws.
		string[] tokens = userInfoString.Split(new char[]{'|'});
		int kong_userId = System.Convert.ToInt32(tokens[0]);
		UserProfile prof = NetworkGame.instance.GetComponent<UserProfile>();
		prof.username = tokens[1];
		string gameAuthToken = tokens[2];
		Debug.LogWarning("Kong username: " + prof.username);
		Debug.LogWarning("Kong userid: " + kong_userId);
		Debug.LogWarning("Kong token received: " + !string.IsNullOrEmpty(gameAuthToken));
		
		// A zero id or the "Guest" name clears the username and leaves isKongregate false, so no
		// login is attempted.
		if(kong_userId == 0 || prof.username == "Guest") {
			prof.username = string.Empty;
			yield break;
		}
		
		isKongregate = true;
		Debug.Log("Vado subito a start menu");
		// The state switch happens before the login request is sent, so the menu appears while the
		// request is still pending.
		GameState.instance.useState("news");
		
		Debug.Log("Auto-login per kong");
		WWWForm form = new WWWForm();
		form.AddField("ku", prof.username);
		form.AddField("kui", kong_userId);
		form.AddField("gat", gameAuthToken);
		WWW www = new WWW("https://www.game-site.example/games/ogat/login", form);
		// The coroutine resumes only after the request finishes.
		yield return www;
		
		// A failure can be a transport error or an "err" body; in either case the profile keeps
		// only the username taken from the token string.
		if(www.error != null || www.text == "err") {
			Debug.LogError("Error in kongregate auto-login");
		} else {
			Debug.Log(www.text);
			prof.loadFromServerXML(www.text);
			prof.isKongregateUser = true;
			SendVictoryRatio(prof);
		}
	}
	
	public void SendVictoryRatio(UserProfile prof) {
		// Below five plays nothing is sent, which also keeps nPlays from being zero in the overall
		// ratio below.
		if(prof.nPlays < 5) {
			Debug.Log("aspetto. troppe poche giocate:" + prof.nPlays);
			return;
		}
		
		Debug.Log("sending stats");
		Application.ExternalCall("kongregate.stats.submit", "Rating", prof.rating);
		// Ratios are percentages rounded to whole numbers; for example, 7 wins in 10 plays gives
		// 70.
		Application.ExternalCall("kongregate.stats.submit", "VictoryRatio", Mathf.RoundToInt((float)prof.nWins / (float)prof.nPlays * 100f));
		// A team with no games played submits 0.
		Application.ExternalCall("kongregate.stats.submit", "GuardVictoryRatio", prof.nPlays_guard == 0 ? 0 : Mathf.RoundToInt((float)prof.nWins_guard / (float)prof.nPlays_guard * 100f));
		Application.ExternalCall("kongregate.stats.submit", "ThiefVictoryRatio", prof.nPlays_thief == 0 ? 0 : Mathf.RoundToInt((float)prof.nWins_thief / (float)prof.nPlays_thief * 100f));
	}
	
	public void ShowInviteFriends() {
		Debug.Log("show invite friends");
		Application.ExternalEval("kongregate.services.showInvitationBox({ content: \"Come try out this awesome game!\" });");
	}
	
	IEnumerator Start() {
		// Outside the web player the component disables itself, which also stops Update and the F6
		// shortcut.
		if(!Application.isWebPlayer) {
			enabled = false;
			yield break;
		}
		
		// The typeof guard makes pages without the support script skip the call; the page calls
		// back by this GameObject's name, so renaming the object breaks the callback.
		Application.ExternalEval("if(typeof(kongregateUnitySupport) != 'undefined') { kongregateUnitySupport.initAPI('" + gameObject.name + "', 'OnKongregateAPILoaded');};");
		Debug.LogWarning(string.Format("Application src: '{0}'", Application.srcValue));
		Debug.LogWarning(string.Format("Application absolute url: '{0}'", Application.absoluteURL));
	}
	
	public static Dictionary<string, string> GetQueryParams() {
		string src = Application.srcValue;
		// An empty or null source, no '?', or a '?' as the last character all yield an empty
		// dictionary.
		if(src == string.Empty || src == null || src.IndexOf("?") == -1 || src.IndexOf("?") == src.Length - 1) {
			return new Dictionary<string, string>();
		}
		// For "game.unity3d?a=1&b=x%20y" the query "a=1&b=x%20y" parses to a="1" and b="x y".
		src = src.Substring(src.IndexOf("?") + 1);
		return ParseQueryString(src);
	}
	
	public static Dictionary<string, string> ParseQueryString(string query) {
		Dictionary<string, string> result = new Dictionary<string, string>();
		string[] pairs = query.Split(new char[]{'&'});
		for(int i = 0; i < pairs.Length; i++) {
			// Only the text between the first and second '=' becomes the value, so "k=a=b" gives
			// k="a".
			string[] keyValue = pairs[i].Split(new char[]{'='});
			string key = WWW.UnEscapeURL(keyValue[0]);
			// A pair without "=" has an empty value, and a repeated key keeps its last value.
			string value = keyValue.Length > 1 ? WWW.UnEscapeURL(keyValue[1]) : string.Empty;
			result[key] = value;
		}
		return result;
	}
	
	public static string QueryString(Dictionary<string, string> urlParams) {
		string result = string.Empty;
		bool first = true;
		foreach(KeyValuePair<string, string> param in urlParams) {
			// The first pair gets '?' and later pairs '&', following the dictionary's enumeration
			// order; an empty dictionary yields an empty string.
			result = result + (first ? "?" : "&") + WWW.EscapeURL(param.Key) + "=" + WWW.EscapeURL(param.Value);
			first = false;
		}
		return result;
	}
	
	public static string GetFilename() {
		string src = Application.srcValue;
		// "game.unity3d?x=1" gives "game.unity3d"; a source without '?' is returned whole.
		if(src.IndexOf("?") >= 0) {
			return src.Substring(0, src.IndexOf("?"));
		}
		return src;
	}
	
	public static string GetDomain() {
		if(Application.isEditor) {
			return "http://localhost:8080";
		}
		string url = Application.absoluteURL;
		string protocol = url.Substring(0, url.IndexOf("://") + 3);
		url = url.Substring(url.IndexOf("://") + 3);
		string host = url.Substring(0, url.IndexOf("/"));
		return protocol + host;
	}
	
	void Update() {
		// F6 opens the Kongregate invitation box.
		if(Input.GetKeyDown(KeyCode.F6)) {
			ShowInviteFriends();
		}
	}
}
