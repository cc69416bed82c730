/*
 * Holds one match's settings and roster and turns its outcome into an XML report. getResultsXML
 * writes a root "r" element holding one "h" element for the host and one "p" element per roster
 * entry. On a dedicated server the host element is a guest marker; otherwise it holds the local
 * profile's uid and session token. Players still found by uid are scored from blueTeamWin. Players
 * no longer found are written from their roster copy with a score of 0 and a leaver flag.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml;

[System.Serializable]
public class MatchPlayer {
	public string uid = string.Empty;
	public string username = string.Empty;
	public string public_session_token = string.Empty;
	/// <summary>
	/// The team stays -1 until it is assigned.
	/// </summary>
	public int team = -1;
}

[System.Serializable]
public class Match {
	
	public Texture2D thiefObjectiveIcon;
	
	public string thiefObjectiveName = string.Empty;
	
	public List<MatchPlayer> players = new List<MatchPlayer>();
	
	public bool opt_friendlyFire = true;
	
	/// <summary>
	/// Defaults are 7 connections, a 10 s respawn and a 300 s match.
	/// </summary>
	public SafeInt maxNumConnections = new SafeInt(7);
	public SafeFloat respawnTime = new SafeFloat(10f);
	public SafeFloat matchLength = new SafeFloat(300);
	
	/// <summary>
	/// When true, guards score 1 in the results; when false, thieves do.
	/// </summary>
	public bool blueTeamWin = false;
	
	public int selectedMapIndex = 0;
	public int selectedGameModeIndex = 0;
	
	
	
	// optional parameters:
	public bool opt_doubleDamage = false;
	public bool opt_lockedTeams = false;

	public string getResultsXML() {
		Debug.LogWarning("[Match.getResultsXML]");
		XmlDocument doc = new XmlDocument();
		XmlElement e_results = doc.CreateElement("r");
		doc.AppendChild(e_results);
		
		// H node:
		XmlElement e_host = doc.CreateElement("h");
		
		if(GameState.instance.dedicatedServer) {
			e_host.SetAttribute("st", "guest");
		} else {
			e_host.SetAttribute("uid", NetPlayer.myNetPlayer.profile.uid);
			e_host.SetAttribute("st", NetPlayer.myNetPlayer.profile.session_token);
		}
		
		e_results.AppendChild(e_host);
		
		// P nodes:
		foreach(MatchPlayer mp in players) {
			// find his net player object:
			NetPlayer netPlayer = NetPlayer.findNetPlayerByUID(mp.uid);
			if(netPlayer!=null) {
				XmlElement e_player = doc.CreateElement("p"); 
				e_player.SetAttribute("uid", netPlayer.profile.uid);
				e_player.SetAttribute("pst", netPlayer.profile.public_session_token);
				
				// score
				if(blueTeamWin) {
					// For example, with blueTeamWin true a guard gets sc "1" and a thief sc "0".
					e_player.SetAttribute("sc", ((netPlayer.team == NetworkGame.TEAM_GUARDS) ? "1" : "0"));
				} else {
					e_player.SetAttribute("sc", ((netPlayer.team == NetworkGame.TEAM_THIEVES) ? "1" : "0"));
				}
				e_player.SetAttribute("t", netPlayer.team.ToString());
				
				e_results.AppendChild(e_player);
			} else {
				// player disconnected
				Debug.LogWarning("Player disconnected during match: "+ mp.username);
				XmlElement e_player = doc.CreateElement("p"); 
				e_player.SetAttribute("uid", mp.uid);
				e_player.SetAttribute("pst", mp.public_session_token);
				// A leaver scores 0 whichever team won.
				e_player.SetAttribute("sc", "0");
				e_player.SetAttribute("leaver", "1");
				e_player.SetAttribute("t", mp.team.ToString());
				e_results.AppendChild(e_player);
			}
			
		}
		
		Debug.Log(doc.InnerXml);
		return doc.InnerXml;
	}
	
}
