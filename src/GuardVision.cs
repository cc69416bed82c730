/*
 * Keeps a list of the NetPlayer objects whose actors are inside this object's trigger collider.
 * OnEnable caches the own Actor and the actors layer and empties the list; trigger enter adds a
 * player once, trigger exit removes it, and the own actor is ignored in both.
 */
using UnityEngine;
using System.Collections.Generic;

public class GuardVision : MonoBehaviour
{
    public float maxDistance = 15.0f;

    public List<NetPlayer> nearPlayers = new List<NetPlayer>();

	private Actor _actor;
    private int _actorLayer;

	void OnEnable(){
		_actor = GetComponent<Actor>();
        _actorLayer = LayerMask.NameToLayer("actors");

        nearPlayers.Clear();
	}
	
	void OnTriggerEnter(Collider other){
        if(other.gameObject.layer == _actorLayer)
        {
            Actor otherActor = other.gameObject.GetComponent<Actor>();
            if(otherActor != null)
            {
				if(otherActor == _actor)
				{
					return;
				}

                // The NetPlayer is looked up on the actor's parent, so each actor must sit
                // directly under its NetPlayer object.
                NetPlayer netPlayer = otherActor.transform.parent.GetComponent<NetPlayer>();

                if(!nearPlayers.Contains(netPlayer))
                    nearPlayers.Add(netPlayer);
            }
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (other.gameObject.layer == _actorLayer)
        {
            Actor otherActor = other.gameObject.GetComponent<Actor>();
            if (otherActor != null)
            {
				if(otherActor == _actor)
				{
					return;
				}

                NetPlayer netPlayer = otherActor.transform.parent.GetComponent<NetPlayer>();

                nearPlayers.Remove(netPlayer);
            }
        }
    }
}
