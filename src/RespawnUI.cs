using UnityEngine;

/// <summary>
/// After the local player dies, shows who killed it and the seconds left to the respawn.
/// </summary>
public class RespawnUI : MonoBehaviour {

	string killerName = string.Empty;
	float respawnAt = 0;

	public void showRespawnMessage(string killerName, float seconds) {
		this.killerName = killerName;
		respawnAt = Time.time + seconds;
	}
	
	void OnGUI () {
		float secondsLeft = respawnAt - Time.time;
		if(secondsLeft <= 0f || !(GameState.instance.currentState is InGameState)) {
			return;
		}
		
		Rect r = new Rect(0, 0, 400, 60);
		r.x = (Screen.width - r.width) / 2;
		r.y = (Screen.height - r.height) / 2;
		GUI.Label(r, string.Format("Killed by <color=#d57801>{0}</color>\nRespawn in {1}", killerName, Mathf.CeilToInt(secondsLeft)), "InGame msg");
	}
}
