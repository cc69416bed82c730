using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The lit area of a lamp: a trigger that counts in Actor.inLight each lamp an actor stands in,
/// so the guard bot (PatrolBehaviour) can spot a thief only in the light. A lamp that goes away
/// with its level lights nobody any more (the actors outlive the level).
/// </summary>
public class LightArea : MonoBehaviour {
	List<Actor> _inside = new List<Actor>();

	void OnTriggerEnter(Collider other) {
		Actor actor = other.GetComponent<Actor>();
		if(actor != null) {
			actor.inLight++;
			_inside.Add(actor);
		}
	}

	void OnTriggerExit(Collider other) {
		Actor actor = other.GetComponent<Actor>();
		if(actor != null && _inside.Remove(actor)) {
			actor.inLight--;
		}
	}

	void OnDisable() {
		foreach(Actor actor in _inside) {
			actor.inLight--;
		}
		_inside.Clear();
	}
}
