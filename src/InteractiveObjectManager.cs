/*
 * Keeps the registered InteractiveObjects and finds one by id with a linear search. The first
 * match wins, and a missing id logs an error and returns null.
 */
using UnityEngine;
using System.Collections.Generic;

public class InteractiveObjectManager : MonoBehaviour {
	public List<InteractiveObject> objects = new List<InteractiveObject>();

	public void register(InteractiveObject obj){
		objects.Add(obj);
	}

	public InteractiveObject find(string id){
		foreach(InteractiveObject io in objects){
			if(io.id == id){
				return io;
			}
		}
		Debug.LogError("InteractiveObject not found with id " + id);
		return null;
	}
}
