/*
 * Trigger that ends a thief's run when the local player's actor enters it. If the local NetPlayer
 * is on the thief team, each stolen object whose param1 equals the match's thief objective name
 * reports an escape to the server. The stolen list is then emptied whether or not any object
 * matched.
 */
using UnityEngine;

public class ThiefExitPoint : MonoBehaviour
{
    private int _actorLayer;

	// Use this for initialization
	void Start ()
    {
        _actorLayer = LayerMask.NameToLayer("actors");
	}
	
	void OnTriggerEnter (Collider other)
    {
	    if(other.gameObject.layer == _actorLayer)
        {
            LocalPlayer localPlayer = other.gameObject.GetComponent<LocalPlayer>();
            
            if(localPlayer != null)
            {
                if(NetPlayer.myNetPlayer.team == (int)GameState.PlayerTeam.THIEV)
                {
                    foreach(InteractiveObjectTarget io in NetPlayer.myNetPlayer.stolenObjects)
                    {
                        if (GameState.instance.match.thiefObjectiveName == io.param1)
                        {
                            // Runs once per matching object, so two matching entries report the
                            // escape twice.
                            Server.thiefEscape(NetPlayer.myNetPlayer);
                        }
                    }

                    NetPlayer.myNetPlayer.stolenObjects.Clear();
                }
            }
        }
	}
}
