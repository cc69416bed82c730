using UnityEngine;

/// <summary>
/// The results screen after a match: the winning team, the team scores and each player's kills,
/// deaths and rating. The Server takes everyone back to the lobby when its countdown runs out.
/// </summary>
public class ResultsState : MonoBehaviour
{
	public GUISkin guiSkin;
	
	/// <summary>
	/// Server.Update returns to the lobby when the countdown, set to 0 here, reaches this.
	/// </summary>
	private const float lobbyCountdownEnd = -10f;
	
	
	private void OnGUI()
	{
		GUI.skin = guiSkin;
		GameState gs = GameState.instance;
		
		NetworkGame.instance.beginWindow(true);
		
			GUILayout.FlexibleSpace();
			
			// blueTeamWin is set by C_showResults after the state is entered, so it is read here.
			string winner = gs.match.blueTeamWin ? gs.blueTeamLabel : gs.redTeamLabel;
			GUILayout.Label(string.Format("{0} win!", winner), "Credits title");
			
			GUILayout.Space(20);
			
			GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
				_drawTeam(NetworkGame.TEAM_GUARDS);
				GUILayout.Space(20);
				_drawTeam(NetworkGame.TEAM_THIEVES);
				GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			
			GUILayout.Space(20);
			
			int secs = Mathf.Max(0, Mathf.CeilToInt(gs.countdown.val - lobbyCountdownEnd));
			GUILayout.Label(string.Format("Back to the lobby in {0}", secs), "InGame msg");
			
			GUILayout.FlexibleSpace();
		
		NetworkGame.instance.endWindow();
	}
	
	private void _drawTeam(int team)
	{
		GameState gs = GameState.instance;
		GUILayoutOption width = GUILayout.Width(60);
		
		GUILayout.BeginVertical(team == NetworkGame.TEAM_GUARDS ? "Lobby blue panel" : "Lobby red panel");
		
		if(team == NetworkGame.TEAM_GUARDS)
		{
			GUILayout.Label(string.Format("{0}: {1}", gs.blueTeamLabel, gs.nWin_guardsTeam), "Lobby Blue score");
		}
		else
		{
			GUILayout.Label(string.Format("{0}: {1}", gs.redTeamLabel, gs.nWin_thievesTeam), "Lobby Red score");
		}
		
		GUILayout.BeginHorizontal();
			GUILayout.Label("Name", "Lobby player name", GUILayout.Width(145));
			GUILayout.Label("K/D", "Lobby centered label", width);
			GUILayout.Label("Rating", "Lobby centered label", width);
		GUILayout.EndHorizontal();
		
		foreach(MatchPlayer matchPlayer in gs.match.players)
		{
			if(matchPlayer.team != team)
				continue;
			
			GUILayout.BeginHorizontal();
			
			NetPlayer netPlayer = NetPlayer.findNetPlayerByUID(matchPlayer.uid);
			if(netPlayer != null)
			{
				GUILayout.Label(netPlayer.profile.username, "Lobby player name", GUILayout.Width(145));
				GUILayout.Label(string.Format("{0}/{1}", netPlayer.kills, netPlayer.deaths), "Lobby centered label", width);
				// Guests have no rating.
				GUILayout.Label(netPlayer.profile.public_session_token == "guest" ? "-" : netPlayer.profile.rating.ToString(), "Lobby centered label", width);
			}
			else
			{
				GUILayout.Label(matchPlayer.username, "Lobby player name", GUILayout.Width(145));
				GUILayout.Label("Disconnected", "Lobby centered label");
			}
			
			GUILayout.EndHorizontal();
		}
		
		GUILayout.EndVertical();
	}
}
