/*
 * Chat user record with id, confirmation flag and presence state; sorting orders users by
 * ascending uid.
 */
using UnityEngine;
using System;

[Serializable]
class ChatUser : IComparable
{
	public enum State{
		OFFLINE,
		ONLINE,
		INGAME,
	}
	
	public int uid = -1;
	public bool confirmed = false;
	public State state;
	
	public int CompareTo(object obj) {
      ChatUser c = (ChatUser)obj;
      return this.uid.CompareTo(c.uid);
    }
}
