using System;
using UnityEngine;

public class ServerInfo : IComparable {
	
	public HostData hostData;
	public bool alive;				// Used anytime a server list is updated
	
	
	// Additional info given serverside in the comment field
	public bool inGame;
	public bool isFull;
	public bool isDedicated;
	public DateTime matchStartTime;
	
	
	public ServerInfo() {
		
	}
	
	public void update() {
		string[] tokens = hostData.comment.Split('|');
		
		// Fields come from the comment string split on '|': index 1 is the start time, 2 is "D"
		// for dedicated, 4 is "G" for in game. A missing field or start time reads as none.
		DateTime.TryParse(tokens.Length > 1 ? tokens[1] : string.Empty, out matchStartTime);
		isDedicated = tokens.Length > 2 && tokens[2] == "D";
		inGame = tokens.Length > 4 && tokens[4] == "G";
		isFull = (hostData.connectedPlayers == hostData.playerLimit);
		
		// More players than the limit is treated as a match already running.
		if (hostData.playerLimit < hostData.connectedPlayers && !inGame) {
			inGame = true;
		}
		
		// Year 1 means DateTime.MinValue, so no real start time was sent and no correction is
		// applied.
		if (matchStartTime.Year != 1) {
			matchStartTime = matchStartTime.Add(Config.correctionTime);
		}
	}
	
	public int CompareTo(object obj) {
		ServerInfo other = (ServerInfo)obj;
		
		if (Equals(other)) { return 0; }
		
		// The arguments are swapped, so later start times sort first; ties fall back to game name.
		int comparison = other.matchStartTime.CompareTo(matchStartTime);
		if (comparison != 0) { return comparison; }
		
		comparison = hostData.gameName.CompareTo(other.hostData.gameName);
		
		return comparison;
	}
	
}
