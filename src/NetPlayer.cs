/*
 * Keeps one networked player's state and mirrors it across the network: team, class index, health,
 * scores and per-player counters, with weapon stats read from the guard or thief class array
 * chosen by team and class index. On enable it joins the static players list. When its view is
 * owned here, it also records itself as myNetPlayer and sends profile info once stok is non-zero.
 * Start then spawns a local or remote avatar as a child. OnSerializeNetworkView packs rotation,
 * move direction and planar position into a few bytes, and FixedUpdate eases the remote avatar
 * toward the last received position.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Awake keeps this object across scene loads, so the same instance carries team, class and scores
/// from one level into the next.
/// </summary>
public class NetPlayer : MonoBehaviour
{
	//
	// editor style
	public GUIStyle styleName;
	/// <summary>
	/// Drawn full-screen in OnGUI for the local player only, tinted by _vignetteColor with an alpha
	/// taken from pain.
	/// </summary>
	public Texture2D vignette;
	
	//
	// public archetypes
	public float pain = 0; // value 0..1 of how damaged the player is
	
	// weapon definitions
	public PlayerClass[] prefab_guardClasses;
	/// <summary>
	/// Indexed by classIndex. Guards read prefab_guardClasses and every other team value reads
	/// prefab_thiefClasses, so classIndex must be a valid index into the array for the current
	/// team.
	/// </summary>
	public PlayerClass[] prefab_thiefClasses;
	
	/// <summary>
	/// Each prefab is instantiated at most once per player, on first use; later hits move and
	/// re-emit that same instance.
	/// </summary>
	public ParticleSystem bulletHitEnvironmentPrefab;
	public ParticleSystem bulletHitPlayerPrefab;
	
	/// <summary>
	/// Start instantiates exactly one of these as a child: the local prefab when this view is owned
	/// here, the remote prefab otherwise.
	/// </summary>
	public Transform localPlayerPrefab;
	public Transform remotePlayerPrefab;
	
	//
	// private
	
	// particle systems
	ParticleSystem bulletHitEnvPS;
	ParticleSystem bulletHitPlayerPS;
	
	// actor
	[HideInInspector]public Actor actor = null;
	
	/// <summary>
	/// Red with zero alpha; OnGUI only ever changes the alpha.
	/// </summary>
	Color _vignetteColor = new Color(1, 0, 0, 0);
	
	//
	// public archetypes
	[HideInInspector]public LocalPlayer localPlayer = null;
	/// <summary>
	/// Start sets exactly one of localPlayer and remotePlayer, and most methods pick the avatar by
	/// testing which one is non-null; both are null until Start runs.
	/// </summary>
	[HideInInspector]public RemotePlayer remotePlayer = null;
	
	//
	// public sync vars
	public int ping = -2;
	public bool isLevelLoaded = false;
	
	public UserProfile profile = null;
	
	/// <summary>
	/// Holds the Network.time of the last received serialize packet. netDataDelta is the gap
	/// between the last two packets, and FixedUpdate compares both values against
	/// Config.maxExtrapolationTime.
	/// </summary>
	private double lastNetUpdateTime = 0;
	public float netDataDelta = 0;
	/// <summary>
	/// Smoothed speed from _computeRealSpeed; it is reset to 0 outside the game state and after
	/// exceeding 6.5.
	/// </summary>
	public float realVel = 0;
	/// <summary>
	/// Incremented for each received packet and reset at the start of each countPackets window.
	/// </summary>
	private int syncCount = 0;
	public int syncRate = 0;
	/// <summary>
	/// Assigned by generateStok on the server in OnEnable; zero means unset, and _sendProfileInfo
	/// waits until it changes.
	/// </summary>
	public int stok = 0;
	
	public SafeFloat _safeHP = new SafeFloat(0);
	private SafeInt _team = new SafeInt(0);
	
	private SafeInt _classIndex = new SafeInt(0);
	public SafeInt spawnPointIndex = new SafeInt(-1);
	
	[SerializeField]
	private bool _isReady = false;
	
	public SafeInt _deaths = new SafeInt(0);
	public SafeInt _kills = new SafeInt(0);
	
	public int kills
	{
		get
		{
			return _kills.val;
		}
		set 
		{
			_kills.val = value;
		}
	}
	
	public int deaths
	{
		get
		{
			return _deaths.val;
		}
		set 
		{
			_deaths.val = value;
		}
	}
	
	public float hp
	{
		get
		{
			return _safeHP.val;
		}
		set 
		{
			_safeHP.val = value;
		}
	}
	
	/// <summary>
	/// Backed by _nErrors, declared further down. countPackets and _computeRealSpeed add to it, and
	/// OnLevelWasLoaded resets it to 0.
	/// </summary>
	public int nErrors
	{
		get
		{
			return _nErrors.val;
		}
		set 
		{
			_nErrors.val = value;
		}
	}
	
	/// <summary>
	/// Read-only; it changes only through setTeam, which reports nothing to Server, unlike
	/// classIndex and isReady.
	/// </summary>
	public int team
	{
		get
		{
			return _team.val;
		}
	}
	
	public void setTeam(int newTeam)
	{
		_team.val = newTeam;
	}
	
	public int classIndex
	{
		get
		{
			return _classIndex.val;
		}
		set
		{
			// Equal values return early, so no repeated Server call is made.
			if(value == _classIndex.val)
				return;
			
			// Only the owning side reports the change through Server.setClassIndex; other copies
			// just store the value.
			if(networkView.isMine)
			{
				_classIndex.val = value;
				Server.setClassIndex(this, _classIndex.val);
			}
			else
			{
				_classIndex.val = value;
			}
		}
	}
	
	/// <summary>
	/// There is no bounds check, so a classIndex outside the chosen array throws
	/// IndexOutOfRangeException; the same holds for the weapon accessors below.
	/// </summary>
	public PlayerClass playerClass
	{
		get
		{
			if(team == NetworkGame.TEAM_GUARDS)
				return prefab_guardClasses[classIndex];
			else
				return prefab_thiefClasses[classIndex];
		}
	}
	
	public bool isReady
	{
		get
		{
		    return _isReady;
		}
		set
		{
			if(value == _isReady)
				return;
			
		    _isReady = value;
			
			if(networkView.isMine)
			{
				Server.setReady(this, _isReady);
			}
		}
	}
	
	public float maxHP
	{
		get
		{
			if(team == NetworkGame.TEAM_GUARDS)
				return prefab_guardClasses[classIndex].max_hp.val;
			else
				return prefab_thiefClasses[classIndex].max_hp.val;
		}
	}
	
	public float bulletsPerMagazine
	{
		get
		{
		    if(team == NetworkGame.TEAM_GUARDS)
			    return prefab_guardClasses[classIndex].weapon_primary.bulletsPerMagazine.val;
			else
			    return prefab_thiefClasses[classIndex].weapon_primary.bulletsPerMagazine.val;
		}
	}
	
	public PlayerWeapon.WeaponType weaponType
	{
		get
		{
		    if(team == NetworkGame.TEAM_GUARDS)
			    return prefab_guardClasses[classIndex].weapon_primary.weaponType;
			else
			    return prefab_thiefClasses[classIndex].weapon_primary.weaponType;
		}
	}
	
	/// <summary>
	/// Scales base damage by the damageByDistance curve clamped to 0..1. For example, a base damage
	/// of 40 with a curve value of 0.5 gives 20, and a curve value of 1.4 still gives only 40.
	/// </summary>
	public float getWeaponDamage(float distance)
	{
		if(team == NetworkGame.TEAM_GUARDS)
		{
			float baseDamage = prefab_guardClasses[classIndex].weapon_primary.damage.val;
			float distFactor = Mathf.Clamp01(prefab_guardClasses[classIndex].weapon_primary.damageByDistance.Evaluate(distance));
			return baseDamage * distFactor;
		}
		else
		{
			float baseDamage = prefab_thiefClasses[classIndex].weapon_primary.damage.val;
			float distFactor = Mathf.Clamp01(prefab_thiefClasses[classIndex].weapon_primary.damageByDistance.Evaluate(distance));
			return baseDamage * distFactor;
		}
	}

	public bool weaponAutoRepeat
	{
		get
		{
		    if(team == NetworkGame.TEAM_GUARDS)
			    return prefab_guardClasses[classIndex].weapon_primary.autoRepeat;
			else
			    return prefab_thiefClasses[classIndex].weapon_primary.autoRepeat;
		}
	}
	
	public float reloadTime
	{
		get
		{
		    if(team == NetworkGame.TEAM_GUARDS)
			    return prefab_guardClasses[classIndex].weapon_primary.reloadTime.val;
			else
			    return prefab_thiefClasses[classIndex].weapon_primary.reloadTime.val;
		}
	}
	
	public float minTimeBetweenShots
	{
		get
		{
		    if(team == NetworkGame.TEAM_GUARDS)
			    return prefab_guardClasses[classIndex].weapon_primary.minTimeBetweenShots.val;
			else
			    return prefab_thiefClasses[classIndex].weapon_primary.minTimeBetweenShots.val;
		}
	}
				
	//
	// private
	void Awake()
	{
		DontDestroyOnLoad(this);
	}
	
	void OnEnable()
	{
		// Registers this player in the static list scanned by the find methods; OnDisable removes
		// it.
		players.Add(this);
		
		if(Network.isServer)
		{
			// Only the server assigns stok, and only while it is still zero, so re-enabling keeps
			// the existing value.
			if(stok == 0)
				stok = generateStok();
		}
				
		if(networkView.isMine) 
		{
			myNetPlayer = this;
			
			// The owning side reuses the UserProfile on NetworkGame's object, while remote copies
			// get a fresh UserProfile component added here.
			if(profile == null)
			    profile = NetworkGame.instance.GetComponent<UserProfile>();
		
			StartCoroutine(_sendProfileInfo());
		}	
		else
		{				
			if(profile == null)
			    profile = gameObject.AddComponent<UserProfile>();
		}
		
		// Runs on every copy, whether owned here or not.
		StartCoroutine(countPackets());
	}
	
	// ping stuff
	IEnumerator countPackets()
	{
		WaitForSeconds pause = new WaitForSeconds(3.0f);
		
		float lastTime = Time.realtimeSinceStartup;
		
		while(true)
		{
			// Reset before waiting so the count covers only this window; syncRate is then the
			// count over the elapsed time, e.g. 45 packets in 3.0 s gives 15.
			syncCount = 0;
			
			yield return pause;
			
			float now = Time.realtimeSinceStartup;
			float elapsed = now - lastTime;
			lastTime = Time.realtimeSinceStartup;

			syncRate = Mathf.RoundToInt((float)syncCount / elapsed);
			
			if(GameState.instance.currentState is InGameState)
			{
				// The allowed count is Network.sendRate times the window length. With a sendRate
				// of 15 over 3 s, maxRate is 45, so more than 90 packets adds 100 errors and 46 to
				// 90 packets adds 20.
				float syncPerSec = Network.sendRate;
				int maxRate = (int)(syncPerSec * elapsed);
				
				if(syncCount > maxRate * 2)
				{
					Debug.LogError(string.Format("too many sync packets? User:'{0}'", profile.username));				
					nErrors += 100;
				}
				else if(syncCount > maxRate)
				{
					Debug.LogError(string.Format("too many sync packets? User:'{0}'", profile.username));				
					nErrors += 20;
				}
				
				Server.sendSync();
			}
		}
	}
	
	IEnumerator _sendProfileInfo()
	{
		// Polls every quarter second until stok is non-zero, then sends the profile exactly once.
		while(stok == 0)
			yield return new WaitForSeconds(0.25f);
		
		Debug.Log("Mando profile info " + profile.username);
		
		Server.setProfileInfo(this, profile);
	}
	
	void OnDisable()
	{
		if(localPlayer != null)
		{
			PlayerCamera playerCamera = (PlayerCamera)FindObjectOfType(typeof(PlayerCamera));
			if(playerCamera != null)
			{
				playerCamera.target = null;
			}
		}
	
		players.Remove(this);
		
		// Stops countPackets and _sendProfileInfo; OnEnable starts them again.
		StopAllCoroutines();
	}
	
	void OnLevelWasLoaded(int nLevel)
	{
	    // Error count and stolen objects belong to one level and start empty after each load.
	    nErrors = 0;
		stolenObjects.Clear();
		
		// Clients load a model for every player. The owner and its teammates get the outline
		// material, while opponents get the plain team material. A dedicated server loads models
		// only for remote copies and sets no materials.
		if(!GameState.instance.dedicatedServer)
		{
			if(networkView.isMine)
			{
				if(team == NetworkGame.TEAM_GUARDS)
					localPlayer.loadCharacterModel(prefab_guardClasses[classIndex].model);
				else
					localPlayer.loadCharacterModel(prefab_thiefClasses[classIndex].model);
				
				localPlayer.useMaterialRecursive( 
				    team == NetworkGame.TEAM_GUARDS ? localPlayer.mat_guard_outline : localPlayer.mat_thief_outline
				);
			}
			else
			{
				if(team == NetworkGame.TEAM_GUARDS)
					remotePlayer.loadCharacterModel(prefab_guardClasses[classIndex].model);
				else
					remotePlayer.loadCharacterModel(prefab_thiefClasses[classIndex].model);
				
				// Depends on myNetPlayer, which the owned instance sets in OnEnable.
				if((myNetPlayer.team == team))
					remotePlayer.useMaterialRecursive( 
					    team == NetworkGame.TEAM_GUARDS ? remotePlayer.mat_guard_outline : remotePlayer.mat_thief_outline
					);
				else
					remotePlayer.useMaterialRecursive( 
					    team == NetworkGame.TEAM_GUARDS ? remotePlayer.mat_guard : remotePlayer.mat_thief
					);
			}
		}
		else
		{
			if(!networkView.isMine)
			{
				if(team == NetworkGame.TEAM_GUARDS)
					remotePlayer.loadCharacterModel(prefab_guardClasses[classIndex].model);
				else
					remotePlayer.loadCharacterModel(prefab_thiefClasses[classIndex].model);
			}
		}
	}
	
	void Start() 
	{
		// Goes through the isReady setter, so Server.setReady is called only if the value was true
		// and this view is owned here.
		isReady = false;
		
		if(networkView.isMine)
		{
			name = "_player local";
			
			//spawn localPlayer for each player instance
			Transform lp = Instantiate(localPlayerPrefab) as Transform;
			lp.parent = transform;
			
			localPlayer = lp.GetComponent<LocalPlayer>();
			actor = lp.GetComponent<Actor>();
			
			
			// Points the scene's PlayerInput at the new avatar's Actor, so a PlayerInput must
			// exist in the scene.
			PlayerInput playerInput = (PlayerInput)FindObjectOfType(typeof(PlayerInput));
			playerInput._actor = localPlayer.GetComponent<Actor>();
		}
		else
		{
			name = "_player remote";
		
			//spawn remote player avatar
			Transform rp = Instantiate(remotePlayerPrefab) as Transform;
			rp.parent = transform;
			
			remotePlayer = rp.GetComponent<RemotePlayer>();
			
			actor = rp.GetComponent<Actor>();
		}
	}
	
	public void _setColliderYOffset(float offset)
	{
		// Uses the first CapsuleCollider among the children and offsets from colliderCenterOrig
		// rather than from the current center, so repeated calls don't add up and an offset of 0
		// restores the base.
		CapsuleCollider capsuleCollider = GetComponentInChildren<CapsuleCollider>();
		capsuleCollider.center = colliderCenterOrig + new Vector3(0, offset, 0);
	}
	
	/// <summary>
	/// Runs on the attacker's NetPlayer; the hp check is the attacker's own. A null victim still
	/// plays the knife animation and a miss sound.
	/// </summary>
	public void showPlayerStab(NetPlayer killer, NetPlayer victim, Vector3 bulletHitPos)
	{
		if(hp <= 0)
			return;
		
		killer.actor.doKnifeAttack();
		
		ActorSFX currentSFX = GetComponentInChildren<ActorSFX>();
		currentSFX.playStab(victim != null);
		
		if(victim != null)
		{
			// Pain is raised only on the victim's local copy, and only when friendly fire is on or
			// the teams differ.
			if(GameState.instance.match.opt_friendlyFire || killer.team != victim.team)
			{
				if(victim.localPlayer != null)
					victim.pain = 1;
			}
			
			//hack
			Vector3 vicPos = victim.localPlayer != null ? victim.localPlayer.transform.position : victim.remotePlayer.transform.position;
			// The victim position takes the hit height, so only horizontal distance counts. Beyond
			// 0.5 the hit point moves halfway toward the victim: 1.0 away becomes 0.5 away.
			vicPos.y = bulletHitPos.y;
			
			float hitDist = Vector3.Distance(vicPos, bulletHitPos);
			
			if(hitDist > 0.5f)
			{
			    Debug.LogWarning("Devo correggere! dist: " + hitDist);
				
				bulletHitPos = Vector3.Lerp(bulletHitPos, vicPos, 0.5f);
			}
			
			// The burst is aimed at a point 1.5 above this shooter's avatar, so particles face
			// back toward the shooter.
			if(bulletHitPlayerPS == null)
			    bulletHitPlayerPS = Instantiate(bulletHitPlayerPrefab, bulletHitPos, Quaternion.identity) as ParticleSystem;
			
			Vector3 positionTo = (localPlayer != null ? localPlayer.transform.position : remotePlayer.transform.position) + new Vector3(0,1.5f,0);
			
			bulletHitPlayerPS.transform.position = bulletHitPos;
			bulletHitPlayerPS.transform.LookAt(positionTo);
			bulletHitPlayerPS.Emit(30);
		}
	}
	
	/// <summary>
	/// Follows the victim part of showPlayerStab, but here victim must not be null; it also plays
	/// this shooter's muzzle flash and gunshot.
	/// </summary>
	public void showPlayerShot(NetPlayer killer, NetPlayer victim, Vector3 bulletHitPos)
	{		
		if(hp <= 0)
			return;
		
		if(GameState.instance.match.opt_friendlyFire || killer.team != victim.team)
		{
			if(victim.localPlayer != null)
				victim.pain = 1;
		}
		
		//hack
		Vector3 vicPos = victim.localPlayer != null ? victim.localPlayer.transform.position : victim.remotePlayer.transform.position;
		vicPos.y = bulletHitPos.y;
	
		float hitDist = Vector3.Distance(vicPos, bulletHitPos);
	
		if(hitDist > 0.5f)
		{
			bulletHitPos = Vector3.Lerp(bulletHitPos, vicPos, 0.5f);
		}
		
		if(localPlayer != null)
		{
		    localPlayer.showMuzzleFlash(bulletHitPos);
		}
		else
		{
		    remotePlayer.showMuzzleFlash(bulletHitPos);
		}
		
		ActorSFX currentSFX = GetComponentInChildren<ActorSFX>();
		currentSFX.playGunshot();
		
		if(bulletHitPlayerPS == null)
		    bulletHitPlayerPS = Instantiate(bulletHitPlayerPrefab, bulletHitPos, Quaternion.identity) as ParticleSystem;
		
		Vector3 positionTo = (localPlayer != null ? localPlayer.transform.position : remotePlayer.transform.position) + new Vector3(0,1.5f,0);
		
		bulletHitPlayerPS.transform.position = bulletHitPos;
		bulletHitPlayerPS.transform.LookAt(positionTo);
		bulletHitPlayerPS.Emit(30);
	}
	
	/// <summary>
	/// Only remote copies play the reload sound here.
	/// </summary>
	public void showReload()
	{
   		if(remotePlayer != null)
		{
			ActorSFX currentSFX = GetComponentInChildren<ActorSFX>();
			currentSFX.playReload(false);
		}
	}
	
	/// <summary>
	/// Has no hp check and uses the separate environment particle system.
	/// </summary>
	public void showEnvShot(Vector3 bulletHitPos)
	{		
		if(localPlayer != null)
		{
		    localPlayer.showMuzzleFlash(bulletHitPos);
		}
		else
		{
		    remotePlayer.showMuzzleFlash(bulletHitPos);
		}
		
		ActorSFX currentSFX = GetComponentInChildren<ActorSFX>();
		currentSFX.playGunshot();
		
		if(bulletHitEnvPS == null)
		    bulletHitEnvPS = Instantiate(bulletHitEnvironmentPrefab, bulletHitPos, Quaternion.identity) as ParticleSystem;
		
		Vector3 positionTo = (localPlayer != null ? localPlayer.transform.position : remotePlayer.transform.position) + new Vector3(0,1.5f,0);
		
		bulletHitEnvPS.transform.position = bulletHitPos;
		bulletHitEnvPS.transform.LookAt(positionTo);
		bulletHitEnvPS.Emit(30);
	}
	
	public void setNewHP(float newHP)
	{
		// At zero or below it shows blood and drops the collider 10 units below
		// colliderCenterOrig.
		hp = newHP;
		
		if(hp <= 0)
		{
			if(localPlayer != null)
			{
				localPlayer.blood.gameObject.SetActive(true);
				_setColliderYOffset(-10);
			}
			else
			{
				remotePlayer.blood.gameObject.SetActive(true);
				_setColliderYOffset(-10);
			}
		}
	}
	
	// Pooled bullets (Bullet, BulletManager) are sent on this view; the weapon index is not sent.
	[RPC] void bullet(int bulletID, Vector3 startPos, int dir) { BulletManager.instance.shoot(null, bulletID, startPos, (ShotDirection)dir, 0); }
	/// <summary>
	/// These RPCs pass the bullet ID and hit data straight to BulletManager.
	/// </summary>
	[RPC] void bulletHit(int bulletID, Vector3 hitPos, NetworkViewID hitViewID) { BulletManager.instance.onBulletHit(bulletID, hitPos, hitViewID); }
	[RPC] void bulletHitEnv(int bulletID, Vector3 hitPos) { BulletManager.instance.onBulletHitEnv(bulletID, hitPos); }
	
	/// <summary>
	/// Cleared in OnLevelWasLoaded.
	/// </summary>
	public List<InteractiveObjectTarget> stolenObjects = new List<InteractiveObjectTarget>();
		
	public Vector3 colliderCenterOrig = Vector3.zero;
	
	/// <summary>
	/// Blend factors FixedUpdate uses toward lastNetPos each step: lerpRun when the remote body
	/// moves faster than 1 unit per second, lerpSlow otherwise. With 0.3, the gap shrinks by 30%
	/// per step.
	/// </summary>
	public float lerpRun = 0.1f;
	public float lerpSlow = 0.3f;
	
	void OnSerializeNetworkView(BitStream stream, NetworkMessageInfo info) 
	{
		// Nothing is written or read until Start has set actor.
		if(actor == null)
			return;
		
		Vector3 pos = Vector3.zero;
		
		// The write and read sides must handle the same fields in the same order: rotation, move
		// X, move Z, packed X, packed Z.
		if(stream.isWriting)
		{
			if(localPlayer != null)
			{
				pos = localPlayer.rigidbody.position;
			}
			else
			{
				if(remotePlayer == null)
					return;
				
				if(remotePlayer.rigidbody == null)
					return;
				
				pos = remotePlayer.rigidbody.position;
			}
			
			// A dead player writes nothing; the reader likewise reads nothing while its copy of hp
			// is at or below zero.
			if(hp <= 0)
				return;
			
			// Each value is quantized to one byte over its range and sent as a char; height is not
			// sent.
			char byte_rotY = (char)Utils.float2byte(actor.rotYTarget.val, 0, 360);
			stream.Serialize(ref byte_rotY);
			char byte_movDirX = (char)Utils.float2byte(actor.movDir.x, -1, 1);
			stream.Serialize(ref byte_movDirX);
			char byte_movDirZ = (char)Utils.float2byte(actor.movDir.z, -1, 1);
			stream.Serialize(ref byte_movDirZ);
			
			short packedX = Utils.encodePlayerPos(pos.x);
			stream.Serialize(ref packedX);
			short packedZ = Utils.encodePlayerPos(pos.z);
			stream.Serialize(ref packedZ);
		}
		else
		{
		    // Counted before any early return, so countPackets sees every received packet.
		    syncCount++;
	
			if(remotePlayer == null)
				return;
			
			if(remotePlayer.rigidbody == null)
				return;	
			
			netDataDelta = (float)(Network.time - lastNetUpdateTime);
			lastNetUpdateTime = Network.time;
	
			if(hp <= 0)
			{
				actor.movDir = Vector3.zero;
				return;
			}
		
			char byte_rotY = (char)0;
			stream.Serialize(ref byte_rotY);
			actor.rotYTarget.val = Utils.byte2float((byte)byte_rotY, 0, 360);
			
			char byte_movDirX = (char)0;
			stream.Serialize(ref byte_movDirX);
			actor.movDir.x = Utils.byte2float((byte)byte_movDirX, -1, 1);
			
			// Tiny components snap to zero, and any direction shorter than 0.7 counts as standing
			// still. For example, (0.5, 0, 0.4) has length about 0.64 and becomes zero.
			if(Mathf.Abs(actor.movDir.x) < 0.01f)
				actor.movDir.x = 0;
			
			char byte_movDirZ = (char)0;
			stream.Serialize(ref byte_movDirZ);
			actor.movDir.z = Utils.byte2float((byte)byte_movDirZ, -1, 1);
			
			if(Mathf.Abs(actor.movDir.z) < 0.01f)
				actor.movDir.z = 0;
			
			if(actor.movDir.magnitude < 0.7f)
				actor.movDir = Vector3.zero;
		
			// Height comes from the local body, since only X and Z arrive.
			pos.y = remotePlayer.rigidbody.position.y;
			
			short packedX = 0;
			stream.Serialize(ref packedX);
			pos.x = Utils.decodePlayerPos(packedX);
			
			short packedZ = 0;
			stream.Serialize(ref packedZ);
			pos.z = Utils.decodePlayerPos(packedZ);
			
			// The body is not moved here; FixedUpdate eases it toward lastNetPos.
			lastNetPos = pos;
		}
	}
	
	Vector3 lastNetPos = Vector3.zero;
	
	/// <summary>
	/// Resets the interpolation target and the speed sample, so the teleport is neither blended by
	/// FixedUpdate nor measured by _computeRealSpeed.
	/// </summary>
	public void setSpawnPos(Vector3 pos)
	{
		lastNetPos = pos;
		actor.movDir = Vector3.zero;
		lastSpeedSamplePos = Vector3.zero;
		
		if(localPlayer != null)
		    localPlayer.rigidbody.position = pos;
		else
			remotePlayer.rigidbody.position = pos;
	}
	
	Vector3 lastSpeedSamplePos = Vector3.zero;
	public Vector3 realLinVel = Vector3.zero;
	
	public SafeInt nShotsLeftInMagazine = new SafeInt(0);
	
	public SafeInt stat_nShots = new SafeInt(0);
	public SafeInt stat_nShotsOnTarget = new SafeInt(0);
	public SafeInt _nErrors = new SafeInt(0);
	
	/// <summary>
	/// Speed is the position change per fixed step, e.g. 0.1 moved in a 0.02 step is 5 per second.
	/// realVel moves 20% toward each sample, and a value above 6.5 resets it and counts one error.
	/// </summary>
	private void _computeRealSpeed()
	{
		if(!(GameState.instance.currentState is InGameState))
		{
			realVel = 0;
			return;
		}
		
		Vector3 currentPos = localPlayer != null ? localPlayer.rigidbody.position : remotePlayer.rigidbody.position;
		
		// A zero sample position means no previous sample exists, so the first step yields zero
		// velocity.
		if(lastSpeedSamplePos.sqrMagnitude == 0)
			lastSpeedSamplePos = currentPos;
		
		realLinVel = (lastSpeedSamplePos - currentPos) / Time.fixedDeltaTime;
		
		lastSpeedSamplePos = currentPos;
		
		realVel = Mathf.Lerp(realVel, realLinVel.magnitude, 0.2f);
		
		if(realVel > 6.5f)
		{
			realVel = 0;
			nErrors++;
		}
	}
	
	void FixedUpdate()
	{
		// Pain decays by 1.5 per second, so a full 1 fades out in about 0.67 s.
		pain = Mathf.Max(0, pain - Time.fixedDeltaTime * 1.5f);
		
		_computeRealSpeed();
		
	 	// The remaining steps apply only to remote copies.
	 	if(remotePlayer == null)
			return;
		
		// stop moving when net messages are late, or have stopped
		if(netDataDelta > Config.maxExtrapolationTime || Network.time - lastNetUpdateTime > Config.maxExtrapolationTime)
			actor.movDir = Vector3.zero;
		
		// "catch up" mode for anomalous gaps between me and remote player
		if(Vector3.Distance(remotePlayer.rigidbody.position, lastNetPos) > 5.0f)
			remotePlayer.rigidbody.position = lastNetPos;
		
		if(remotePlayer.rigidbody.velocity.magnitude > 1.0f)
		    remotePlayer.rigidbody.position = Vector3.Lerp(remotePlayer.rigidbody.position, lastNetPos, lerpRun);
		else
		    remotePlayer.rigidbody.position = Vector3.Lerp(remotePlayer.rigidbody.position, lastNetPos, lerpSlow);
	}
	
	void OnGUI()
	{
		if(!(GameState.instance.currentState is InGameState))
			return;
		
		//LocalPlayer
		if(localPlayer != null)
		{
			// Alpha is 0.2 times pain, or a fixed 0.2 while dead.
			if(pain > 0 || hp <= 0)
			{
				_vignetteColor.a = 0.2f * pain;
				
				if(hp <= 0)
					_vignetteColor.a = 0.2f;
				
				Rect pos = new Rect(0, 0, Screen.width, Screen.height);
					
				GUI.color = _vignetteColor;
				
				GUI.DrawTexture(pos, vignette, ScaleMode.StretchToFill, true);
					
				GUI.color = Color.white;
			}
		}
		
		// Holding Tab skips the name labels; the vignette has already been drawn.
		if(Input.GetKey(KeyCode.Tab))
			return;
		
			
		// Names are drawn only over teammates, including the own player, in a 200-wide box centred
		// 1.5 above the actor. Screen Y is flipped because GUI coordinates start at the top.
		if(myNetPlayer != null)
		if(myNetPlayer.team == this.team)
		{
			Vector3 screenSpace = Camera.main.WorldToScreenPoint(actor.transform.position + new Vector3(0,1.5f,0));
			
			Rect pos = new Rect(screenSpace.x - 100, Screen.height - screenSpace.y - 30, 200, 20);
				
			GUI.Label(pos, profile.username, styleName);
		}
	}
	
	public static List<NetPlayer> players = new List<NetPlayer>();
	
	/// <summary>
	/// Each find method is a linear scan of players that returns the first match, or null when
	/// nothing matches.
	/// </summary>
	public static NetPlayer findNetPlayer(NetworkView netview)
	{
		foreach(NetPlayer np in players)
		{
			if(np.networkView == netview)
				return np;
		}
		
		return null;
	}
	
	public static NetPlayer findNetPlayer(NetworkViewID netviewID)
	{
		foreach(NetPlayer np in players)
		{
			if(np.networkView.viewID == netviewID)
				return np;
		}
		
		return null;
	}
	
	public static NetPlayer findNetPlayerByUID(string uid)
	{
		foreach(NetPlayer np in players)
		{
			if(np.profile.uid == uid)
				return np;
		}
		return null;
	}
	
	public static int generateStok()
	{
		// The upper bound is exclusive for int ranges, and a zero result becomes 1 because zero
		// means unset.
		int stok = Random.Range(int.MinValue, int.MaxValue);
		
		if(stok == 0)
			stok = 1;
		
		return stok;
	}
	
	/// <summary>
	/// Set by the instance owned here when it is enabled; OnLevelWasLoaded and OnGUI compare teams
	/// against it.
	/// </summary>
	public static NetPlayer myNetPlayer = null;
}
