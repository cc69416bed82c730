/*
 * Sets an actor's slowdown flag while it is inside this trigger and clears it on exit. For the
 * local player the flag changes only if the local NetPlayer is on the thief team; for a remote
 * player it changes whatever the team.
 */
using UnityEngine;

public class ThiefSlowdownTrigger : MonoBehaviour
{
    private int _actorLayer;
    
    // Use this for initialization
	void Start ()
    {
        _actorLayer = LayerMask.NameToLayer("actors");
	}

    void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.layer == _actorLayer)
        {
            LocalPlayer localPlayer = other.gameObject.GetComponent<LocalPlayer>();

            if (localPlayer != null)
            {
                //thief
                if(NetPlayer.myNetPlayer.team == (int)GameState.PlayerTeam.THIEV)
                {
                    // The flag goes on the Actor beside the LocalPlayer component, on the
                    // colliding object itself.
                    localPlayer.GetComponent<Actor>().slowdown = true;
                }
            }
            else
            {
                // Only colliders without a LocalPlayer reach this branch, and it has no team
                // check.
                RemotePlayer remotePlayer = other.gameObject.GetComponent<RemotePlayer>();

                if (remotePlayer != null)
                {
                    remotePlayer.GetComponent<Actor>().slowdown = true;
                }
            }
        }
    }

    /// <summary>
    /// Mirrors OnTriggerEnter with the same team rule, so the flag set on entry is cleared on
    /// leaving.
    /// </summary>
    void OnTriggerExit(Collider other)
    {
        if (other.gameObject.layer == _actorLayer)
        {
            LocalPlayer localPlayer = other.gameObject.GetComponent<LocalPlayer>();

            if (localPlayer != null)
            {
                //thief
                if (NetPlayer.myNetPlayer.team == (int)GameState.PlayerTeam.THIEV)
                {
                    localPlayer.GetComponent<Actor>().slowdown = false;
                }
            }
            else
            {
                RemotePlayer remotePlayer = other.gameObject.GetComponent<RemotePlayer>();

                if (remotePlayer != null)
                {
                    remotePlayer.GetComponent<Actor>().slowdown = false;
                }
            }
        }
    }
}
