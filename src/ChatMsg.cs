/*
 * Wraps one chat line as rich-text GUIContent: "system" messages appear orange, others show name,
 * grey text and a "cu:"-prefixed name tooltip.
 */
using UnityEngine;
using System;

[Serializable]
class ChatMsg
{
	public GUIContent gc;
	
    public ChatMsg(string username, string message)
    {
		if (username == "system"){
			gc = new GUIContent(string.Format("<color={0}>{1}</color>", Config.color_orangeText, message), string.Empty );
		} else {
	        gc = new GUIContent(string.Format("{0}<color=#969696> :  {1}</color>", username, message), "cu:" + username );
		}
    }
}
