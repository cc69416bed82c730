/*
 * Drives the locally controlled character: swapping its model and material, aiming at the cursor,
 * firing or stabbing, reloading and toggling its lights. Each action is reported through Server
 * and NetPlayer.myNetPlayer. Both attacks use computeAttackDir to get a flat aim direction, then
 * pick the nearest hit from a chest-height RaycastAll that is neither a trigger nor the player
 * itself. nShotsLeftInMagazine counts shots fired: each shot raises it, firing stops once it
 * reaches bulletsPerMagazine, and doReload resets it to zero. lastShotTime and lastReloadTime, in
 * real time since startup, gate the rate of fire and reloading.
 */
using UnityEngine;

public class LocalPlayer : MonoBehaviour {

	public Light spotlight;
	public Light pointlight;
	
	public Material mat_guard;
	public Material mat_guard_outline;
	public Material mat_thief;
	public Material mat_thief_outline;

	public Light muzzleFlashLight;
	/// <summary>
	/// Seconds of muzzle flash left; the flash light and bullet trail show while it is above zero.
	/// </summary>
	public float muzzleTime;
	public LayerMask pointerLayerMask;
	public LineRenderer bulletTrail;
	public Transform blood;
	public float model_scaling = 1.2f;
	public SkinnedMeshRenderer playerSkinnedMesh;
	public RuntimeAnimatorController animController;
	
	public Vector3 shotDir = Vector3.zero;
	public Vector3 shotHitPos = Vector3.zero;
	
	/// <summary>
	/// Times are in Time.realtimeSinceStartup and are read and written through val.
	/// </summary>
	SafeFloat lastShotTime = new SafeFloat(0);
	SafeFloat lastReloadTime = new SafeFloat(0);
	
	
	bool _isBot = false;

	public void showMuzzleFlash (Vector3 bulletHitPos) {
		// Update counts this down, so the flash and trail last about 0.05 s; the trail runs from
		// 1.5 units above the player to the hit point.
		muzzleTime = 0.05f;
		
	    Vector3 bulletStartPos = transform.position + new Vector3(0,1.5f,0);
		bulletTrail.SetPosition(0, bulletStartPos);
	    bulletTrail.SetPosition(1, bulletHitPos);
	}
	
	public void useMaterialRecursive(Material mat) {
		// The model root is the parent of playerSkinnedMesh, and every skinned mesh under it gets
		// the material.
		Transform characterModel = playerSkinnedMesh.transform.parent;
	    SkinnedMeshRenderer[] renderers = characterModel.GetComponentsInChildren<SkinnedMeshRenderer>();
	    foreach(SkinnedMeshRenderer rend in renderers) {
	    	rend.material = mat;
	    }
	}

	public void loadCharacterModel(Transform model) {
		
		// The previous model root is destroyed first so that only one model hangs under the
		// player.
		if(playerSkinnedMesh!=null) {
			Destroy(playerSkinnedMesh.transform.parent.gameObject);
			playerSkinnedMesh = null;
		}
		
		Transform characterModel = Instantiate(model, Vector3.zero, Quaternion.identity) as Transform;
	    characterModel.parent = transform;
	    characterModel.localPosition = Vector3.zero;
	    characterModel.localRotation = Quaternion.identity;
	    // The model is scaled uniformly by model_scaling, which defaults to 1.2.
	    characterModel.localScale = new Vector3(model_scaling,model_scaling,model_scaling);
	    playerSkinnedMesh = characterModel.GetComponentInChildren<SkinnedMeshRenderer>();
	    Animator anim = characterModel.GetComponent<Animator>();
	    // With root motion off, animations do not move the character's transform.
	    anim.applyRootMotion = false;
		anim.runtimeAnimatorController = animController;
		


	}
	
	
	void OnEnable() {
		// The camera follows whichever LocalPlayer was enabled last.
		PlayerCamera cam = FindObjectOfType(typeof(PlayerCamera)) as PlayerCamera;
		cam.target = transform;
	}

	void OnLevelWasLoaded(int level) {
		PlayerCamera cam = FindObjectOfType(typeof(PlayerCamera)) as PlayerCamera;
		
		// After each level load, the camera mode is picked from the local player's team.
		if(NetPlayer.myNetPlayer.team == NetworkGame.TEAM_GUARDS) {
			cam.setGuardMode();
		} else {
			cam.setThiefMode();
		}
		
	}
	
	void Update () {
		muzzleFlashLight.enabled = (muzzleTime > 0f);
		bulletTrail.enabled = (muzzleTime > 0f);
		if(muzzleTime > 0f) {
			muzzleTime -= Time.deltaTime;
		}
	}
	
	void useKnife() {
		
		// The knife uses the same cooldown and timestamp as the gun; with a 0.5 s minimum and a
		// last attack at 10.0, a call at 10.3 sees 0.3 and is ignored.
		float elapsedTimeFromLastShot = Time.realtimeSinceStartup - lastShotTime.val;
		if(elapsedTimeFromLastShot < NetPlayer.myNetPlayer.minTimeBetweenShots) {
			Debug.Log("Too frequent knife atks");
			return;
		}
		// The time is stored before aiming, so a click with no aim point still uses up the
		// cooldown.
		lastShotTime.val = Time.realtimeSinceStartup;
		
		// compute dir without taking into account player model height
		if(computeAttackDir()) {
			
			// è necessario prendere il raycast in due parti perchè altrimenti se mi giro rapidamente verso l'obiettivo nemico, e premo attack, la direzione dell'attack sarebbe verso il basso e non colpirebbe il target
			Vector3 shotStartPos = rigidbody.position + new Vector3(0,1.5f,0);
			// Knife reach is 1.9 units from chest height.
			RaycastHit[] hits = Physics.RaycastAll(shotStartPos, shotDir, 1.9f);
			RemotePlayer hitEnemy = null;
			float nearestDist = float.PositiveInfinity;
			int layerOfRemotePlayers = LayerMask.NameToLayer("actors");
			foreach(RaycastHit rh in hits) {
				if(rh.transform == transform) { continue; } // ignore self
				
				if(rh.collider.isTrigger) { continue; } // ignore triggers
				
				// A closer hit clears hitEnemy, so a wall in front of an enemy blocks the attack.
				if(rh.distance < nearestDist) {
				   	nearestDist = rh.distance;
				   	shotHitPos = rh.point;
				   	hitEnemy = null;
				
					if(rh.transform.gameObject.layer == layerOfRemotePlayers) {
						hitEnemy = rh.transform.GetComponent<RemotePlayer>();
					}
				}
			}
			
			if(hitEnemy!=null) {
				NetworkViewID remotePlayerID = hitEnemy.transform.parent.networkView.viewID; // hitenemy returns LocalPlayer => parent is RemotePlayer prefab => networkView script is in parent => resid is what we want
				NetPlayer remotePlayer = NetPlayer.findNetPlayer(remotePlayerID);
				Server.stabPlayer(NetPlayer.myNetPlayer, remotePlayer, shotHitPos);
			} else {
				// A miss sends the attack direction, not a hit point.
				Server.stabEnv(NetPlayer.myNetPlayer, shotDir);
			}
			

		}
		
	}
	
	bool computeAttackDir() {
		
		// The aim ray only hits layers in pointerLayerMask, up to 200 units.
		Ray ray = Camera.main.ScreenPointToRay(new Vector3(Input.mousePosition.x, Input.mousePosition.y, 0));
		RaycastHit hitInfo;
		
		if (Physics.Raycast(ray, out hitInfo, 200.0f, pointerLayerMask))
		{
			// the direction should not take into account the player's model height:
			
			Vector3 targetPos = hitInfo.point;
			// Both heights are zeroed so the direction lies flat; a player at (0,0,0) aiming at
			// (3,2,4) gets (3,0,4)/5 = (0.6,0,0.8).
			targetPos.y = 0f;
			
			Vector3 playerPos = rigidbody.position;
			playerPos.y = 0f;
			
			shotDir = (targetPos - playerPos).normalized;
			return true;
			
		} // end if raycast
		
		// Without a hit, shotDir keeps its previous value and the caller skips the attack.
		return false;
		
		
	}
	
	
	
	public void doShot() {
		
		if(NetPlayer.myNetPlayer.weaponType == PlayerWeapon.WeaponType.KNIFE) {
			useKnife();
			return;
		}
		
		// A counter at or above magazine size means the magazine is empty, so only the empty-click
		// sound plays locally and on the server.
		if(NetPlayer.myNetPlayer.nShotsLeftInMagazine.val >= NetPlayer.myNetPlayer.bulletsPerMagazine) {
			ActorSFX sfx = GetComponent<ActorSFX>();
			sfx.playNoBullets(true);
			Server.noBulletsSnd();
			return;
		}
		
		
		// The reload check comes before the rate check, so no shot can be fired during a reload.
		float elapsedTimeFromLastReload = Time.realtimeSinceStartup - lastReloadTime.val;
		if(elapsedTimeFromLastReload < NetPlayer.myNetPlayer.reloadTime) {
			return;
		}
		
		float elapsedTimeFromLastShot = Time.realtimeSinceStartup - lastShotTime.val;
		if(elapsedTimeFromLastShot < NetPlayer.myNetPlayer.minTimeBetweenShots) { 
			return; 
		}
		lastShotTime.val = Time.realtimeSinceStartup;
		// The counter rises even when computeAttackDir then finds no aim point.
		NetPlayer.myNetPlayer.nShotsLeftInMagazine.val ++;
		
		
		// compute dir without taking into account player model height
		if(computeAttackDir()) {
			
			
			Vector3 shotStartPos = rigidbody.position + new Vector3(0,1.5f,0);
			// Gun range is 50 units.
			RaycastHit[] hits = Physics.RaycastAll(shotStartPos, shotDir, 50f);
			RemotePlayer hitEnemy = null;
			float nearestDist = float.PositiveInfinity;
			int layerOfRemotePlayers = LayerMask.NameToLayer("actors");
			foreach(RaycastHit rh in hits) {
				if(rh.transform == transform) { continue; } // ignore self
				
				if(rh.collider.isTrigger) { continue; } // ignore triggers
				
				if(rh.distance < nearestDist) {
				   	nearestDist = rh.distance;
				   	shotHitPos = rh.point;
				   	hitEnemy = null;
				
					if(rh.transform.gameObject.layer == layerOfRemotePlayers) {
						hitEnemy = rh.transform.GetComponent<RemotePlayer>();
					}
				}
			}
			
			
			
			// With no hit at all, the shot is drawn to a point 30 units along shotDir from the
			// body position.
			if(nearestDist == float.PositiveInfinity) {
				// hitted env:
				shotHitPos = rigidbody.position + shotDir*30f;
			}
			
			if(hitEnemy!=null) {
				NetworkViewID remotePlayerID = hitEnemy.transform.parent.networkView.viewID; // hitenemy returns LocalPlayer => parent is RemotePlayer prefab => networkView script is in parent => resid is what we want
				NetPlayer remotePlayer = NetPlayer.findNetPlayer(remotePlayerID);
				Server.shotPlayer(NetPlayer.myNetPlayer, remotePlayer, shotHitPos);
				// The shot is shown locally right away as well as sent to the server.
				NetPlayer.myNetPlayer.showPlayerShot(NetPlayer.myNetPlayer, remotePlayer, shotHitPos);
			} else {
				Server.shotEnv(NetPlayer.myNetPlayer, shotHitPos);
				NetPlayer.myNetPlayer.showEnvShot(shotHitPos);
			}
			

		}
	}
	
	public void doSpotlight() {
		spotlightEnabled = !spotlightEnabled;
	}
	
	public bool spotlightEnabled {
		get { return spotlight.enabled; }
		set {
			// An unchanged value returns early, so the click sound and the server message happen
			// only on a real change.
			if(value == spotlight.enabled) { return; }
			spotlight.enabled = value;
			pointlight.enabled = value;
			ActorSFX sfx = GetComponent<ActorSFX>();
			sfx.playSnd(sfx.sfx_click, 0.2f);
			
			// Only the owning instance reports the change to the server.
			if(transform.parent.networkView.isMine) {
				Server.setLightOn(NetPlayer.myNetPlayer, value);
			}
		}
	}
	
	public bool isBot {
		
		get { return _isBot; }
		set { 
			_isBot = value;
			
			// PatrolBehaviour is enabled exactly when the player is a bot.
			PatrolBehaviour ai = GetComponent<PatrolBehaviour>();
			ai.enabled = _isBot;
		}
		
	}
	
	
	
	public void doReload() {
		
		if(NetPlayer.myNetPlayer.weaponType == PlayerWeapon.WeaponType.KNIFE) {
			return;
		}
		
		// With no shots fired there is nothing to reload.
		if(NetPlayer.myNetPlayer.nShotsLeftInMagazine.val == 0) {
			return;
		}
		
		float elapsedTimeFromLastReload = Time.realtimeSinceStartup - lastReloadTime.val;
		if(elapsedTimeFromLastReload < NetPlayer.myNetPlayer.reloadTime) {
			Debug.Log("Sto ancora facendo il reload!");
			return;
		}
		
		
		
		// The counter is reset at once, and lastReloadTime then blocks doShot for reloadTime; with
		// reloadTime 2 and a reload at 5.0, a shot at 6.0 is refused and one at 7.0 is allowed.
		NetPlayer.myNetPlayer.nShotsLeftInMagazine.val = 0;
		
		
		ActorSFX sfx = GetComponent<ActorSFX>();
		sfx.playReload(true);
		lastReloadTime.val = Time.realtimeSinceStartup;
		
		Server.doReload(NetPlayer.myNetPlayer);
	}
}
