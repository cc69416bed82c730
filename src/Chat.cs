using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The match chat: every line goes on to the global chat's match view, and the recent ones are shown
/// over the match, where T opens a message to the team that Return sends.
/// </summary>
public class Chat : MonoBehaviour
{
	private class ChatLine
	{
		public string text;
		public float time;
	}
	
	/// <summary>
	/// Seconds a line stays over the match, and how many are kept.
	/// </summary>
	public float lineDuration = 10f;
	public int maxLines = 6;
	
	/// <summary>
	/// The message being written; the lobby's match chat field writes it too.
	/// </summary>
	public string chat_msg = string.Empty;
	
	private List<ChatLine> _lines = new List<ChatLine>();
	private bool _isWriting = false;
	private GlobalChat _globalChat;
	
	
	private void Awake()
	{
		_globalChat = GetComponent<GlobalChat>();
		_globalChat.matchChat = this;
	}
	
	private void Update()
	{
		if(GameState.instance.currentState is InGameState)
		{
			if(!_isWriting && Input.GetKeyDown(KeyCode.T))
			{
				_isWriting = true;
				chat_msg = string.Empty;
			}
		}
		else
		{
			_isWriting = false;
		}
	}
	
	private void OnGUI()
	{
		if(!(GameState.instance.currentState is InGameState))
		{
			return;
		}
		
		if(_isWriting && Event.current.type == EventType.KeyUp && Event.current.keyCode == KeyCode.Return)
		{
			_send();
			Event.current.Use();
		}
		
		GUI.skin = NetworkGame.instance.guiSkin;
		
		GUILayout.BeginArea(new Rect(5, Screen.height - 260, 500, 200));
		GUILayout.FlexibleSpace();
		
		foreach(ChatLine line in _lines)
		{
			if(Time.time - line.time < lineDuration)
			{
				GUILayout.Label(line.text, "InGame chat");
			}
		}
		
		if(_isWriting)
		{
			GUILayout.BeginHorizontal();
				GUILayout.Label("Team:", "InGame chat");
				GUI.SetNextControlName("MatchChatField");
				chat_msg = GUILayout.TextField(chat_msg, 100, "Chat Text Field", GUILayout.Width(400));
				GUI.FocusControl("MatchChatField");
			GUILayout.EndHorizontal();
		}
		
		GUILayout.EndArea();
	}
	
	private void _send()
	{
		string msg = chat_msg.Trim();
		if(msg != string.Empty)
		{
			Server.sendChatMsg(NetPlayer.myNetPlayer, msg, true);
		}
		chat_msg = string.Empty;
		_isWriting = false;
	}
	
	/// <summary>
	/// Team -1 is a system line (no name).
	/// </summary>
	public void addLine(int team, string name, string msg, bool teamOnly)
	{
		string text;
		if(team == -1)
		{
			text = string.Format("<color={0}>{1}</color>", Config.color_orangeText, msg.Trim());
			_globalChat.addMatchLine("system", msg);
		}
		else
		{
			string coloredName = string.Format("<color={0}>{1}{2}</color>", _teamColor(team), teamOnly ? "[TEAM] " : string.Empty, name);
			text = string.Format("{0}: {1}", coloredName, msg.Trim());
			_globalChat.addMatchLine(coloredName, msg);
		}
		
		ChatLine line = new ChatLine();
		line.text = text;
		line.time = Time.time;
		_lines.Add(line);
		
		if(_lines.Count > maxLines)
		{
			_lines.RemoveAt(0);
		}
	}
	
	public void killText(NetPlayer killer, NetPlayer victim)
	{
		addLine(-1, string.Empty, string.Format("<color={0}>{1}</color> killed <color={2}>{3}</color>", _teamColor(killer.team), killer.profile.username, _teamColor(victim.team), victim.profile.username), false);
	}
	
	public void reset()
	{
		_lines.Clear();
		chat_msg = string.Empty;
		_isWriting = false;
	}
	
	private string _teamColor(int team)
	{
		return team == NetworkGame.TEAM_GUARDS ? Config.color_blue_team : Config.color_red_team;
	}
}
