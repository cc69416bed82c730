using System;
using UnityEngine;

/// <summary>
/// The scenes and prefabs the engine's scene files would hold, built in code in their plainest
/// form: no art, a blank texture, an empty clip or material where a field needs one.
/// Settings: UPDATE_URL (the update server, default http://127.0.0.1/: the Updater fetches the
/// .upd files over its own socket on port 80 of that host, past HTTP_PROXY) and CHAT_PORT
/// (the chat server on 127.0.0.1, default 1234).
/// </summary>
public static class Scenes
{
	const string levelName = "level_warehouse";
	static bool dedicated;

	static Texture2D blank;
	static GUISkin skin;
	static AudioClip silence;
	static int floorLayer, actorsLayer;
	static VersionInfo versionInfo;
	static Server serverPrefab;
	static NetPlayer netPlayerPrefab;
	static Transform bulletPrefab;

	/// <summary>
	/// Registers every scene and builds the prefabs; dedicated: _main runs the dedicated server.
	/// </summary>
	public static void Register(bool dedicatedServer)
	{
		dedicated = dedicatedServer;
		blank = new Texture2D(1, 1) { name = "blank" };
		skin = new GUISkin { name = "skin" };
		silence = new AudioClip { name = "silence" };
		floorLayer = LayerMask.NameToLayer("floor");
		actorsLayer = LayerMask.NameToLayer("actors");
		buildPrefabs();
		Engine.RegisterScene("_updater", updaterScene);
		Engine.RegisterScene("_main", mainScene);
		Engine.RegisterScene("_empty", () => { });
		Engine.RegisterScene("emptyMap", () => new GameObject("MapEditor", typeof(MapEditor)));
		Engine.RegisterScene(levelName, levelScene);
	}

	/// <summary>
	/// A one-object scene holding the component of that name; TestAnimazioni drives an Animator
	/// beside it.
	/// </summary>
	public static void DebugScreen(string component)
	{
		GameObject g = new GameObject(component, Type.GetType(component));
		if (g.GetComponent<TestAnimazioni>() != null) {
			g.GetComponent<TestAnimazioni>().anim = g.AddComponent<Animator>();
		}
	}

	static string setting(string name, string fallback)
	{
		string v = Environment.GetEnvironmentVariable(name);
		return string.IsNullOrEmpty(v) ? fallback : v;
	}

	static GameObject obj(string name, Transform parent, Vector3 localPos, params Type[] types)
	{
		GameObject g = new GameObject(name, types);
		g.transform.parent = parent;
		g.transform.localPosition = localPos;
		return g;
	}

	// ---- prefabs ----
	static void buildPrefabs()
	{
		versionInfo = Engine.Prefab(() => new GameObject("VersionInfo", typeof(VersionInfo))).GetComponent<VersionInfo>();
		versionInfo.revisionNumber = 1;

		serverPrefab = Engine.Prefab(() => new GameObject("Server", typeof(NetworkView), typeof(Server))).GetComponent<Server>();
		serverPrefab.networkView.stateSynchronization = NetworkStateSynchronization.Off;

		bulletPrefab = Engine.Prefab(() => new GameObject("Bullet", typeof(Rigidbody), typeof(SphereCollider), typeof(Bullet))).transform;
		bulletPrefab.tag = "Bullet";
		bulletPrefab.GetComponent<SphereCollider>().radius = 0.1f;

		Transform guardModel = model("GuardModel"), thiefModel = model("ThiefModel");

		netPlayerPrefab = Engine.Prefab(() => new GameObject("NetPlayer", typeof(NetworkView), typeof(NetPlayer))).GetComponent<NetPlayer>();
		NetPlayer np = netPlayerPrefab;
		np.networkView.observed = np;
		np.networkView.stateSynchronization = NetworkStateSynchronization.Unreliable;
		np.styleName = new GUIStyle();
		np.vignette = blank;
		np.colliderCenterOrig = new Vector3(0, 1, 0);
		np.prefab_guardClasses = new PlayerClass[] {
			playerClass("Pistol", PlayerWeapon.WeaponType.GUN, 100, 12, 25, false, 1.5f, 0.25f, guardModel, AnimationCurve.Linear(10, 1, 30, 0.5f)),
			playerClass("Rifle", PlayerWeapon.WeaponType.GUN, 100, 30, 15, true, 2.5f, 0.1f, guardModel, AnimationCurve.Linear(15, 1, 40, 0.5f)),
		};
		np.prefab_thiefClasses = new PlayerClass[] {
			playerClass("Knife", PlayerWeapon.WeaponType.KNIFE, 80, 1, 50, false, 0, 0.5f, thiefModel, AnimationCurve.Linear(0, 1, 2, 1)),
			playerClass("Revolver", PlayerWeapon.WeaponType.GUN, 80, 6, 35, false, 2, 0.5f, thiefModel, AnimationCurve.Linear(10, 1, 30, 0.4f)),
		};
		np.bulletHitEnvironmentPrefab = particles("BulletHitEnvironment");
		np.bulletHitPlayerPrefab = particles("BulletHitPlayer");
		np.localPlayerPrefab = player("LocalPlayer", true);
		np.remotePlayerPrefab = player("RemotePlayer", false);
	}

	static ParticleSystem particles(string name)
	{
		return Engine.Prefab(() => new GameObject(name, typeof(ParticleSystem))).GetComponent<ParticleSystem>();
	}

	/// <summary>
	/// A character model: the root the Animator drives, the skinned mesh its child.
	/// </summary>
	static Transform model(string name)
	{
		return Engine.Prefab(() => {
			GameObject g = new GameObject(name, typeof(Animator));
			obj("mesh", g.transform, Vector3.zero, typeof(SkinnedMeshRenderer));
			return g;
		}).transform;
	}

	/// <summary>
	/// A class with its weapon on one object: the lobby shows the object's name as the weapon's.
	/// byDistance: the share of the damage by the distance to the victim.
	/// </summary>
	static PlayerClass playerClass(string weapon, PlayerWeapon.WeaponType type, float hp, int magazine, float damage, bool autoRepeat, float reloadTime, float minTimeBetweenShots, Transform model, AnimationCurve byDistance)
	{
		GameObject g = Engine.Prefab(() => new GameObject(weapon, typeof(PlayerWeapon), typeof(PlayerClass)));
		PlayerWeapon w = g.GetComponent<PlayerWeapon>();
		w.weaponType = type;
		w.bulletsPerMagazine.val = magazine;
		w.damage.val = damage;
		w.damageByDistance = byDistance;
		w.autoRepeat = autoRepeat;
		w.reloadTime.val = reloadTime;
		w.minTimeBetweenShots.val = minTimeBetweenShots;
		PlayerClass c = g.GetComponent<PlayerClass>();
		c.max_hp.val = hp;
		c.weapon_primary = w;
		c.model = model;
		return c;
	}

	static Material material(string name)
	{
		return new Material { name = name };
	}

	static Light light(Transform parent, string name, LightType type, float range)
	{
		Light l = obj(name, parent, new Vector3(0, 2, 0), typeof(Light)).GetComponent<Light>();
		l.type = type;
		l.range = range;
		return l;
	}

	/// <summary>
	/// The avatar a NetPlayer spawns under itself: the local one is driven by PlayerInput (or by
	/// PatrolBehaviour as a bot) and sees through GuardVision; the remote one follows the network.
	/// </summary>
	static Transform player(string name, bool local)
	{
		return Engine.Prefab(() => {
			GameObject g = new GameObject(name, typeof(Rigidbody), typeof(CapsuleCollider), typeof(AudioSource), typeof(Actor), typeof(ActorSFX));
			g.layer = actorsLayer;
			g.GetComponent<Rigidbody>().useGravity = false;
			g.GetComponent<CapsuleCollider>().center = new Vector3(0, 1, 0);
			Actor actor = g.GetComponent<Actor>();
			actor.isRemote = !local;
			actor.floorLayerMask = 1 << floorLayer;
			ActorSFX sfx = g.GetComponent<ActorSFX>();
			sfx.sfx_click = sfx.sfx_footsteps = sfx.sfx_reload = sfx.sfx_nobullets = silence;
			sfx.sfx_gunshot = sfx.sfx_gunshot1 = sfx.sfx_gunshot2 = sfx.sfx_stab_swoosh = sfx.sfx_stab_hit = silence;

			Light spotlight = light(g.transform, "spotlight", LightType.Spot, 20);
			spotlight.spotAngle = 60;
			Light pointlight = light(g.transform, "pointlight", LightType.Point, 4);
			Light muzzleFlash = light(g.transform, "muzzle flash", LightType.Point, 6);
			muzzleFlash.enabled = false;
			LineRenderer trail = obj("bullet trail", g.transform, Vector3.zero, typeof(LineRenderer)).GetComponent<LineRenderer>();
			trail.enabled = false;
			GameObject blood = obj("blood", g.transform, Vector3.zero, typeof(ParticleSystem));
			blood.SetActive(false);

			if (local) {
				LocalPlayer lp = g.AddComponent<LocalPlayer>();
				lp.spotlight = spotlight;
				lp.pointlight = pointlight;
				lp.muzzleFlashLight = muzzleFlash;
				lp.bulletTrail = trail;
				lp.blood = blood.transform;
				lp.pointerLayerMask = 1 << floorLayer;
				lp.mat_guard = material("guard");
				lp.mat_guard_outline = material("guard outline");
				lp.mat_thief = material("thief");
				lp.mat_thief_outline = material("thief outline");
				lp.animController = new RuntimeAnimatorController { name = "character" };

				// GuardVision sits beside the Actor it leaves out and hears its child trigger through
				// the Rigidbody.
				GameObject vision = obj("vision", g.transform, Vector3.zero, typeof(SphereCollider));
				vision.layer = LayerMask.NameToLayer("Ignore Raycast");
				vision.GetComponent<SphereCollider>().isTrigger = true;
				vision.GetComponent<SphereCollider>().radius = g.AddComponent<GuardVision>().maxDistance;
				PatrolBehaviour patrol = g.AddComponent<PatrolBehaviour>();
				patrol.navMeshMask = NavMesh.AllAreas;
				patrol.enabled = false;
			} else {
				RemotePlayer rp = g.AddComponent<RemotePlayer>();
				rp.spotlight = spotlight;
				rp.pointlight = pointlight;
				rp.muzzleFlashLight = muzzleFlash;
				rp.bulletTrail = trail;
				rp.blood = blood.transform;
				rp.mat_guard = material("guard");
				rp.mat_guard_outline = material("guard outline");
				rp.mat_thief = material("thief");
				rp.mat_thief_outline = material("thief outline");
				rp.animController = new RuntimeAnimatorController { name = "character" };
			}
			return g;
		}).transform;
	}

	// ---- scenes ----
	static void watermark(Watermark w)
	{
		w.versionInfoPrefab = versionInfo;
		w.style_website = new GUIStyle();
	}

	/// <summary>
	/// The launcher: UpdaterUI over UniPatcher.Updater, which loads _main when done.
	/// </summary>
	static void updaterScene()
	{
		GameObject g = new GameObject("Updater", typeof(UniPatcher.Updater), typeof(UpdaterUI), typeof(Watermark));
		UniPatcher.Updater updater = g.GetComponent<UniPatcher.Updater>();
		updater.versionInfoPrefab = versionInfo;
		updater.mainSceneName = "_main";
		updater.root_HTTP_URL = setting("UPDATE_URL", "http://127.0.0.1/");
		updater.style_downloadList = new GUIStyle();
		UpdaterUI ui = g.GetComponent<UpdaterUI>();
		ui.guiSkin = skin;
		ui.gameBackground = blank;
		ui.charactersTex = blank;
		ui.style_progressMsg = new GUIStyle();
		ui.style_progressBG = new GUIStyle();
		ui.style_progressFG = new GUIStyle();
		ui.style_startGame = new GUIStyle();
		ui.style_message = new GUIStyle();
		watermark(g.GetComponent<Watermark>());
	}

	static T state<T>(Transform root, string name) where T : MonoBehaviour
	{
		GameObject g = obj(name, root, Vector3.zero, typeof(T));
		g.SetActive(false);
		return g.GetComponent<T>();
	}

	/// <summary>
	/// The game: one root kept across loads holding the game's components, the main camera, the
	/// maps and modes, and one inactive child per state.
	/// </summary>
	static void mainScene()
	{
		GameObject root = new GameObject("_main", typeof(NetworkGame), typeof(GameState), typeof(UserProfile), typeof(Chat), typeof(GlobalChat),
			typeof(NATConnectionTest), typeof(MatchReplay), typeof(KongregateAPI), typeof(Watermark), typeof(AudioListener));
		Transform r = root.transform;
		GameState gs = root.GetComponent<GameState>();
		NetworkGame ng = root.GetComponent<NetworkGame>();
		UserProfile profile = root.GetComponent<UserProfile>();
		AudioListener menuAudioListener = root.GetComponent<AudioListener>();
		gs.dedicatedServer = dedicated;
		if (dedicated) {
			// The name the dedicated server registers under (the client's comes from its preferences).
			gs.serverNameTxt = "Dedicated server";
		}
		gs.match = new Match();
		gs.versionInfoPrefab = versionInfo;
		gs.netPlayerPrefab = netPlayerPrefab;
		gs.serverPrefab = serverPrefab;
		gs.whiteTex = blank;
		ng.guiSkin = skin;
		ng.allWhiteTex = blank;
		ng.bgImage = blank;
		ng.cursorTex = blank;
		watermark(root.GetComponent<Watermark>());

		GlobalChat globalChat = root.GetComponent<GlobalChat>();
		globalChat.ip = "127.0.0.1";
		globalChat.port = int.Parse(setting("CHAT_PORT", "1234"));
		globalChat.matchChat = root.GetComponent<Chat>();
		globalChat._userProfile = profile;
		globalChat.style_globalChatLine = new GUIStyle();

		GameObject cam = obj("Main Camera", r, new Vector3(0, 20, 0), typeof(Camera), typeof(PlayerCamera), typeof(PlayerInput));
		cam.tag = "MainCamera";
		cam.transform.rotation = Quaternion.Euler(90, 0, 0);

		MapInfo map = obj("map " + levelName, r, Vector3.zero, typeof(MapInfo)).GetComponent<MapInfo>();
		map.levelName = levelName;
		map.name_en = "Warehouse";
		map.description_en = "A warehouse full of valuables. Guards patrol it, thieves come in from the south.";
		map.mapIcon = blank;
		gs.mapList.Add(map);
		GameModeInfo mode = obj("mode GaT", r, Vector3.zero, typeof(GameModeInfo)).GetComponent<GameModeInfo>();
		mode.acronim = "GaT";
		mode.name_en = "Guards and Thieves";
		mode.description_en = "Thieves steal the objective and escape; guards defend the map until the time runs out.";
		mode.matchDuration = 300;
		mode.locked = false;
		gs.gameModes.Add(mode);

		gs.state_hwCheck = state<HWCheckState>(r, "HWCheck");
		gs.state_hwCheck.guiSkin = skin;
		gs.state_hwCheck._gameState = gs;
		gs.state_login = state<LoginState>(r, "login");
		gs.state_login.guiSkin = skin;
		gs.state_login._netGame = ng;
		gs.state_login._userProfile = profile;
		gs.state_register = state<RegisterState>(r, "register");
		gs.state_register.guiSkin = skin;
		gs.state_news = state<NewsState>(r, "news");
		gs.state_news.guiSkin = skin;
		gs.state_news.characters = blank;
		gs.state_serverList = state<ServerListState>(r, "serverList");
		gs.state_serverList.guiSkin = skin;
		gs.state_serverList._globalChat = globalChat;
		gs.state_serverList._gameState = gs;
		gs.state_serverList.versionInfoPrefab = versionInfo;
		gs.state_serverList.menuAudioListener = menuAudioListener;
		gs.state_createServer = state<CreateServerState>(r, "createServer");
		gs.state_createServer.guiSkin = skin;
		gs.state_createServer._netGame = ng;
		gs.state_createServer._gameState = gs;
		gs.state_lobby = state<LobbyState>(r, "lobby");
		gs.state_lobby.guiSkin = skin;
		gs.state_lobby._gameState = gs;
		gs.state_lobby.menuAudioListener = menuAudioListener;
		gs.state_lobby._globalChat = globalChat;
		gs.state_loadMap = state<LoadingMapState>(r, "loadMap");
		gs.state_loadMap.guiSkin = skin;
		gs.state_loadMap._gameState = gs;
		gs.state_inGame = state<InGameState>(r, "InGame");
		gs.state_inGame.guiSkin = skin;
		gs.state_inGame._gameState = gs;
		gs.state_inGame._watermark = root.GetComponent<Watermark>();
		gs.state_inGame.allWhiteTex = blank;
		gs.state_results = state<ResultsState>(r, "results");
		gs.state_results.guiSkin = skin;
		gs.state_connectToServer = state<ConnectState>(r, "connect");
		gs.state_connectToServer.guiSkin = skin;
		gs.state_connectToServer._gameState = gs;
		gs.state_mapEdit = state<MapEditState>(r, "mapedit");
		gs.state_mapEdit.guiSkin = skin;
		gs.state_credits = state<CreditsState>(r, "credits");
		gs.state_credits.guiSkin = skin;
		gs.state_credits._gameState = gs;
	}

	static GameObject trigger(string name, Vector3 pos, Vector3 size, params Type[] types)
	{
		GameObject g = obj(name, null, pos, types);
		BoxCollider box = g.AddComponent<BoxCollider>();
		box.size = size;
		box.isTrigger = true;
		return g;
	}

	/// <summary>
	/// A thief objective used through its own trigger: stealing it hides it and switches the
	/// trigger off until the objective is reset.
	/// </summary>
	static void objective(string what, Vector3 pos)
	{
		GameObject g = trigger("objective " + what, pos, new Vector3(3, 4, 3), typeof(MeshRenderer), typeof(AudioSource), typeof(InteractiveObjectTarget), typeof(InteractiveObject));
		InteractiveObjectTarget target = g.GetComponent<InteractiveObjectTarget>();
		target.action = InteractiveObjectTarget.Action.THIEF_OBJECTIVE;
		target.param1 = what;
		target.icon = blank;
		InteractiveObject io = g.GetComponent<InteractiveObject>();
		io.targets = new InteractiveObjectTarget[] { target };
		io.sound = silence;
		io.id = "obj_" + what.Replace(' ', '_');
		io.usableBy = InteractiveObject.UsableBy.THIEF;
		io.text = "Press <color=#d57801>[E]</color> to steal the " + what;
		io.otherText = "The thieves are after the " + what;
	}

	/// <summary>
	/// The playable level: a 100x100 room within walls (the floor reaches past them, for the
	/// pointer), guards spawning in the north, thieves in the south with their exit in the
	/// south-east corner, three objectives under lamps, a slowdown zone in the west, a door in
	/// the east only guards bump into, and the match UI.
	/// </summary>
	static void levelScene()
	{
		GameObject floor = obj("floor", null, new Vector3(0, -0.5f, 0), typeof(MeshRenderer), typeof(BoxCollider));
		floor.layer = floorLayer;
		floor.GetComponent<BoxCollider>().size = new Vector3(110, 1, 110);

		for (int i = 0; i < 10; i++) {
			SpawnPoint guard = obj("spawn guard " + i, null, new Vector3(-9 + 2 * i, 0, 40), typeof(SpawnPoint)).GetComponent<SpawnPoint>();
			guard.playerType = SpawnPoint.PlayerType.GUARD;
			guard.index = i;
			SpawnPoint thief = obj("spawn thief " + i, null, new Vector3(-9 + 2 * i, 0, -40), typeof(SpawnPoint)).GetComponent<SpawnPoint>();
			thief.playerType = SpawnPoint.PlayerType.THIEF;
			thief.index = i;
		}

		// The warehouse walls around the 100x100 room.
		foreach (Vector3 p in new Vector3[] { new Vector3(0, 1, 50.5f), new Vector3(0, 1, -50.5f), new Vector3(50.5f, 1, 0), new Vector3(-50.5f, 1, 0) }) {
			obj("wall", null, p, typeof(BoxCollider)).GetComponent<BoxCollider>().size = p.x == 0 ? new Vector3(102, 2, 1) : new Vector3(1, 2, 102);
		}

		new GameObject("InteractiveObjectManager", typeof(InteractiveObjectManager));
		objective("painting", new Vector3(-35, 1, 25));
		objective("jewels", new Vector3(35, 1, 25));
		objective("gold bars", new Vector3(0, 1, 10));
		// A lamp over each objective: thieves in its light can be spotted by the guard bot.
		foreach (Vector3 p in new Vector3[] { new Vector3(-35, 1, 25), new Vector3(35, 1, 25), new Vector3(0, 1, 10) }) {
			trigger("lamp", p, new Vector3(10, 4, 10), typeof(Light), typeof(LightArea)).GetComponent<Light>().range = 7;
		}

		trigger("thief exit", new Vector3(45, 1, -45), new Vector3(6, 4, 6), typeof(ThiefExitPoint));
		trigger("slowdown zone", new Vector3(-25, 1, -10), new Vector3(10, 4, 10), typeof(ThiefSlowdownTrigger));
		GameObject door = obj("guard only door", null, new Vector3(40, 1, 0), typeof(BoxCollider), typeof(GuardOnlyCollider));
		door.GetComponent<BoxCollider>().size = new Vector3(6, 2, 1);

		foreach (Vector3 p in new Vector3[] { new Vector3(-35, 0, 35), new Vector3(35, 0, 35), new Vector3(-35, 0, -15), new Vector3(35, 0, -15), new Vector3(0, 0, 20) }) {
			obj("guard POI", null, p, typeof(GuardPOI));
		}

		GameObject ui = new GameObject("match UI", typeof(MatchObjectiveUI), typeof(RespawnUI));
		// The objective banner shows when the server names the objective.
		ui.GetComponent<MatchObjectiveUI>().enabled = false;

		BulletManager bullets = new GameObject("BulletManager", typeof(BulletManager)).GetComponent<BulletManager>();
		bullets.bulletPrefab = bulletPrefab;
		bullets.weaponSetting = new Weapon[] { new Weapon() };
		bullets.bulletShotSnd = silence;
		bullets.bulletHitLevelSnd = silence;
	}
}
