/*
 * Reacts when an InteractiveObject is used. GAMEOBJECT_ENABLER toggles the active state of its own
 * GameObject. THIEF_OBJECTIVE hides the renderers and disables the InteractiveObjects on this
 * object and its children, and remembers them in lists for reset(). It reports Server.stolen with
 * param1 only when mine is true.
 */
using UnityEngine;
using System.Collections.Generic;

public class InteractiveObjectTarget : MonoBehaviour {
	public enum Action {GAMEOBJECT_ENABLER,THIEF_OBJECTIVE}
	public Action action;
	public Texture2D icon;

	public string param1				= string.Empty;
	List<Renderer> allRend		= new List<Renderer>();
	List<InteractiveObject> allObj = new List<InteractiveObject>();
	
	public virtual void OnObjectUsed(bool mine){
		switch(action){
		case Action.GAMEOBJECT_ENABLER:
			gameObject.SetActive(!gameObject.activeSelf);
			break;
		case Action.THIEF_OBJECTIVE:
			Renderer[] rends = transform.GetComponents<Renderer>();
			foreach(Renderer r in rends){
				allRend.Add(r);
				r.enabled = false;
			}
			rends = transform.GetComponentsInChildren<Renderer>();
			foreach(Renderer r in rends){
				allRend.Add(r);
				r.enabled = false;
			}
			
			InteractiveObject[] inos = transform.GetComponents<InteractiveObject>();
			foreach(InteractiveObject ino in inos){
				allObj.Add(ino);
				ino.enabled = false;
			}
			inos = transform.GetComponentsInChildren<InteractiveObject>();
			foreach(InteractiveObject ino in inos){
				allObj.Add(ino);
				ino.enabled = false;
			}
	
			
			if(mine){
				Server.stolen(NetPlayer.myNetPlayer, param1);
			}
			break;
		}
	}

	
	/// <summary>
	/// Re-enables everything hidden by earlier THIEF_OBJECTIVE uses; it does not undo
	/// GAMEOBJECT_ENABLER toggles.
	/// </summary>
	public void reset(){
		foreach(Renderer r in allRend){
			r.enabled = true;
		}
		foreach(InteractiveObject io in allObj){
			io.enabled = true;
		}
	}
}
