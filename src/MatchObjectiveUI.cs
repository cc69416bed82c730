/*
 * Shows the match objective in the middle of the screen for a short time. setObjective stores the
 * name, starts a 10-second countdown and enables the component. Update disables it when the
 * countdown ends, which also stops OnGUI. Guards see a defend message instead of the item name.
 */
using UnityEngine;

public class MatchObjectiveUI : MonoBehaviour {


	string _objectiveName = string.Empty;
	
	float countdown = 5f;

	public void setObjective(string targetName) {
		_objectiveName = targetName;
		countdown = 10f;
		enabled = true;
	}
	
	void Update() {
		countdown -= Time.deltaTime;
		if(countdown <= 0f) {
			enabled = false;
		}
	}
	
	void OnGUI() {
	
		GUI.skin = NetworkGame.instance.guiSkin;
		
		Rect rect = new Rect(0,0, Screen.width, 50);
		
		rect.y = (Screen.height-rect.height)/2f;
		
		// The shadow text leaves out the color tag so the shadow stays fully black.
		string shadowText = string.Format("Match objective: steal the {0} and escape", _objectiveName);
		
		string text = string.Format("Match objective: steal the <color={0}>{1}</color> and escape", Config.color_orangeText, _objectiveName);
		
		if(NetPlayer.myNetPlayer.team == NetworkGame.TEAM_GUARDS) {
			shadowText = "The thieves are going to steal something precious, defend the map!";
		
			text = "The thieves are going to steal something precious, defend the map!";
		}
		
		GUI.color = Color.black;
		// The shadow is drawn 2 px down and right before the white text is drawn over it.
		rect.x += 2;
		rect.y += 2;
		GUI.Label(rect, shadowText, "InGame msg");
		
		rect.x -= 2;
		rect.y -= 2;
		GUI.color = Color.white;
		GUI.Label(rect, text, "InGame msg");
		
	}
	
}
