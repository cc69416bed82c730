/*
 * Makes this object's collider ignore the capsule collider of every thief player, so only guards
 * are blocked. The check runs at 0.5 and at 5 seconds after Start.
 */
using UnityEngine;

public class GuardOnlyCollider : MonoBehaviour {
	void Start(){
		Invoke("updateCollisions",0.5f);
		Invoke("updateCollisions",5f);
	}

	public void updateCollisions(){
		foreach(NetPlayer pl in NetPlayer.players){
			CapsuleCollider cc	= pl.GetComponentInChildren<CapsuleCollider>();
			if(pl.team == NetworkGame.TEAM_THIEVES){
				Physics.IgnoreCollision(collider, cc);
			}
		}
	}
}
