// Stand-in for the game engine's player loop (UnityEngine): the scene and prefab registry,
// level loading, the frame loop that runs the MonoBehaviour life cycle, coroutines and Invoke,
// Destroy at frame end, and Instantiate's cloning. Engine is this stand-in's own entry point:
// the start registers scenes and prefabs with it and runs it; tests step it on a fixed clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public static class Engine
	{
		static readonly List<GameObject> objects = new List<GameObject>();
		static readonly List<KeyValuePair<string, Action>> scenes = new List<KeyValuePair<string, Action>>();
		static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
		static string pendingLevel;
		static float fixedAccumulator;
		internal static bool buildingPrefab, deferWake;
		internal static bool quit;
		/// <summary>Called once at the start of every frame (the network stand-in pumps here).</summary>
		public static event Action FrameStarted;
		/// <summary>Called on each fixed step after FixedUpdate (the physics stand-in steps here).</summary>
		internal static Action PhysicsStep;
		internal static Action<Component> PhysicsAdded = c => { };
		/// <summary>What Application.Quit does; the start ends the process, tests may replace it.</summary>
		public static Action QuitAction = () => quit = true;
		/// <summary>On a fixed clock realtimeSinceStartup follows Time.time (tests).</summary>
		public static bool fixedClock;
		static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

		/// <summary>As the engine does, an exception thrown on another thread (a socket callback) is
		/// logged and the process goes on.</summary>
		static Engine()
		{
			System.Runtime.ExceptionServices.ExceptionHandling.SetUnhandledExceptionHandler(e => { Debug.LogException(e); return true; });
		}

		public static void RegisterScene(string name, Action build) { scenes.Add(new KeyValuePair<string, Action>(name, build)); }
		public static IList<string> SceneNames { get { return scenes.Select(s => s.Key).ToList(); } }

		/// <summary>Builds a prefab: objects made inside never wake and are found by name for Network.Instantiate.</summary>
		public static GameObject Prefab(Func<GameObject> build)
		{
			bool was = buildingPrefab;
			buildingPrefab = true;
			try { GameObject g = build(); prefabs[g.name] = g; return g; }
			finally { buildingPrefab = was; }
		}
		public static GameObject FindPrefab(string name) { GameObject g; return prefabs.TryGetValue(name, out g) ? g : null; }

		/// <summary>Drops every object, scene, prefab and clock reading (tests start each case from here).</summary>
		public static void Reset()
		{
			foreach (GameObject g in objects.ToList()) g.destroyed = true;
			objects.Clear(); scenes.Clear(); destroyQueue.Clear(); prefabs.Clear();
			pendingLevel = null; quit = false; fixedAccumulator = 0;
			Time.time = 0; Time.frameCount = 0; Time.deltaTime = 0;
			Application.loadedLevelName = ""; Application.loadedLevel = -1;
			FrameStarted = null;
		}

		internal static float RealTime { get { return fixedClock ? Time.time : (float)clock.Elapsed.TotalSeconds; } }

		internal static void Register(GameObject g) { objects.Add(g); }
		internal static IEnumerable<GameObject> LiveObjects() { return objects.Where(g => !g.isPrefab && !g.destroyed).ToList(); }
		internal static IEnumerable<Object> FindAll(Type t)
		{
			IEnumerable<GameObject> live = LiveObjects().Where(g => g.activeInHierarchy);
			if (typeof(GameObject).IsAssignableFrom(t)) return live.Cast<Object>().ToList();
			return live.SelectMany(g => g.components).Where(c => t.IsInstanceOfType(c) && !c.destroyed).Cast<Object>().ToList();
		}
		static List<MonoBehaviour> Running()
		{
			return objects.Where(g => g.live).SelectMany(g => g.components).OfType<MonoBehaviour>()
				.Where(b => b.isEnabled && !b.destroyed && b.awoken).ToList();
		}

		// ---- life cycle ----
		static readonly Dictionary<string, MethodInfo> methodCache = new Dictionary<string, MethodInfo>();
		static MethodInfo Find(MonoBehaviour b, string name)
		{
			string key = b.GetType().FullName + ":" + name;
			MethodInfo m;
			if (!methodCache.TryGetValue(key, out m)) methodCache[key] = m = b.Method(name, 1);
			return m;
		}
		internal static bool Has(MonoBehaviour b, string name) { return Find(b, name) != null; }
		/// <summary>Calls a life-cycle method if the behaviour has one; an exception is logged and the loop goes on.</summary>
		internal static void Call(MonoBehaviour b, string name, params object[] args)
		{
			MethodInfo m = Find(b, name);
			if (m == null) return;
			Guard(b, name, () =>
			{
				object r = m.Invoke(b, m.GetParameters().Length == 0 ? new object[0] : args);
				if (r is IEnumerator e) b.StartCoroutine(e);
			});
		}
		internal static void Guard(Object o, string what, Action a)
		{
			try { a(); }
			catch (Exception e)
			{
				Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
				Debug.LogError(inner.GetType().Name + ": " + inner.Message + " (" + o.GetType().Name + "." + what + ")\n" + inner.StackTrace);
			}
		}
		internal static void Wake(GameObject root)
		{
			if (deferWake || !root.live) return;
			foreach (GameObject g in root.Hierarchy(false).ToList())
				foreach (Component c in g.components.ToList()) if (g.live) WakeComponent(c);
		}
		internal static void WakeComponent(Component c)
		{
			MonoBehaviour b = c as MonoBehaviour;
			if (b == null || b.destroyed) return;
			if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
			if (b.isActiveAndEnabled && !b.enabledCalled) CallEnable(b);
		}
		internal static void CallEnable(MonoBehaviour b) { b.enabledCalled = true; Call(b, "OnEnable"); }

		/// <summary>Builds a scene: nothing wakes until the whole scene is built, as when a level loads.</summary>
		public static void BuildScene(Action build)
		{
			int before = objects.Count;
			deferWake = true;
			try { build(); }
			finally { deferWake = false; }
			foreach (GameObject g in objects.Skip(before).Where(g => g.transform.parent == null).ToList()) Wake(g);
		}

		public static void LoadLevelNow(string name)
		{
			int index = scenes.FindIndex(s => s.Key == name);
			if (index < 0) { Debug.LogError("Level '" + name + "' couldn't be loaded because it has not been added to the build settings."); return; }
			foreach (GameObject g in objects.Where(g => !g.isPrefab && !g.destroyed && g.transform.parent == null && !g.keep).ToList())
				DestroyNow(g);
			Application.loadedLevelName = name;
			Application.loadedLevel = index;
			BuildScene(scenes[index].Value);
			foreach (GameObject g in LiveObjects().ToList())
				foreach (MonoBehaviour b in g.Behaviours(false)) if (g.live && b.awoken) Call(b, "OnLevelWasLoaded", index);
		}
		internal static void RequestLevel(string name) { pendingLevel = name; }

		// ---- destroy ----
		internal static void QueueDestroy(Object o, float t) { destroyQueue.Add(new KeyValuePair<Object, float>(o, Time.time + t)); }
		/// <summary>Hook for the network stand-in: told of each game object destroyed.</summary>
		internal static Action<GameObject> Destroyed = g => { };
		internal static void DestroyNow(Object o)
		{
			if (ReferenceEquals(o, null) || o.destroyed) return;
			GameObject go = o as GameObject;
			if (go != null)
			{
				foreach (GameObject g in go.Hierarchy(true).ToList())
				{
					foreach (Component c in g.components.ToList()) DestroyComponent(c);
					g.destroyed = true;
					Destroyed(g);
				}
				if (go.transform.parentT != null) go.transform.parentT.children.Remove(go.transform);
				objects.RemoveAll(g => g.destroyed);
				return;
			}
			Component comp = o as Component;
			if (comp != null) { DestroyComponent(comp); comp.gameObject.components.Remove(comp); return; }
			o.destroyed = true;
		}
		static void DestroyComponent(Component c)
		{
			MonoBehaviour b = c as MonoBehaviour;
			if (b != null)
			{
				b.Deactivated();
				if (b.awoken) Call(b, "OnDestroy");
				b.invokes.Clear();
			}
			c.destroyed = true;
		}

		// ---- coroutines ----
		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string method)
		{
			Coroutine c = new Coroutine { owner = owner, methodName = method };
			if (routine == null) { c.done = true; return c; }
			if (!owner.gameObject.live) { Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"); c.done = true; return c; }
			c.stack.Push(routine);
			owner.coroutines.Add(c);
			Advance(c);
			return c;
		}
		/// <summary>Runs a coroutine to its next wait.</summary>
		static void Advance(Coroutine c)
		{
			while (!c.done)
			{
				if (c.waitUntil != null) { if (!c.waitUntil()) return; c.waitUntil = null; }
				IEnumerator top = c.stack.Peek();
				bool more = false;
				Guard(c.owner, "coroutine", () => more = top.MoveNext());
				if (c.done) return;
				if (!more)
				{
					c.stack.Pop();
					if (c.stack.Count == 0) { c.done = true; c.owner.coroutines.Remove(c); }
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
				// Any yielded value not matched here, null included, resumes on the next frame's
				// coroutine pass. So a yield of another Unity instruction, such as
				// WaitForEndOfFrame, also waits a whole frame, whereas Unity resumes that one at
				// the end of the current frame.
				if (y is WaitForSeconds w) { float until = Time.time + w.seconds; c.waitUntil = () => Time.time >= until; }
				else if (y is Coroutine other) c.waitUntil = () => other.done;
				else if (y is WWW www) c.waitUntil = () => www.isDone;
				else { int frame = Time.frameCount; c.waitUntil = () => Time.frameCount > frame; }
				return;
			}
		}

		// ---- the frame ----
		/// <summary>Runs one frame of dt seconds: Start, FixedUpdate and physics, Update, Invoke,
		/// coroutines, LateUpdate, OnGUI, then the frame's destroys and level load.</summary>
		public static void Step(float dt)
		{
			Time.deltaTime = dt;
			Time.time += dt;
			Time.frameCount++;
			Input.BeginFrame();
			FrameStarted?.Invoke();
			foreach (MonoBehaviour b in Running().Where(b => !b.started))
				if (b.isActiveAndEnabled && !b.started) { b.started = true; Call(b, "Start"); }
			fixedAccumulator += dt;
			float realDelta = Time.deltaTime;
			while (fixedAccumulator >= Time.fixedDeltaTime)
			{
				fixedAccumulator -= Time.fixedDeltaTime;
				Time.deltaTime = Time.fixedDeltaTime;
				foreach (MonoBehaviour b in Running()) if (b.started && b.isActiveAndEnabled) Call(b, "FixedUpdate");
				PhysicsStep?.Invoke();
			}
			Time.deltaTime = realDelta;
			foreach (MonoBehaviour b in Running()) if (b.started && b.isActiveAndEnabled) Call(b, "Update");
			foreach (MonoBehaviour b in Running())
				foreach (MonoBehaviour.Invocation i in b.invokes.Where(i => i.at <= Time.time).ToList())
				{
					b.invokes.Remove(i);
					if (b.isActiveAndEnabled) b.Message(i.method, null);
				}
			foreach (MonoBehaviour b in objects.Where(g => g.live).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList())
				foreach (Coroutine c in b.coroutines.ToList()) Advance(c);
			foreach (MonoBehaviour b in Running()) if (b.started && b.isActiveAndEnabled) Call(b, "LateUpdate");
			GUI.Frame(Running().Where(b => Has(b, "OnGUI")).ToList());
			EndFrame();
		}
		static void EndFrame()
		{
			foreach (KeyValuePair<Object, float> d in destroyQueue.Where(d => d.Value <= Time.time).ToList())
			{
				destroyQueue.Remove(d);
				DestroyNow(d.Key);
			}
			if (pendingLevel != null) { string l = pendingLevel; pendingLevel = null; LoadLevelNow(l); }
		}

		/// <summary>The player: loads the first scene, then runs frames in real time while reading
		/// terminal commands from stdin, until Application.Quit.</summary>
		public static void Run(string firstScene)
		{
			Thread reader = new Thread(() =>
			{
				string line;
				while ((line = Console.In.ReadLine()) != null) Terminal.Enqueue(line);
			});
			reader.IsBackground = true;
			reader.Start();
			LoadLevelNow(firstScene);
			float last = RealTime;
			while (!quit)
			{
				float now = RealTime;
				Step(Math.Min(Math.Max(now - last, 0.001f), 0.1f));
				last = now;
				int sleep = (int)((1f / 30f - (RealTime - now)) * 1000);
				if (sleep > 0) Thread.Sleep(sleep);
			}
		}
	}

	/// <summary>Instantiate: clones a whole hierarchy with the values the engine serializes, pointing
	/// references inside the copied hierarchy at their copies.</summary>
	internal static class Cloner
	{
		internal static Object Clone(Object original, Vector3? pos, Quaternion? rot) { return Clone(original, pos, rot, null); }
		internal static Object Clone(Object original, Vector3? pos, Quaternion? rot, Action<GameObject> beforeWake)
		{
			GameObject src = original as GameObject ?? ((Component)original).gameObject;
			Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			bool was = Engine.buildingPrefab;
			Engine.buildingPrefab = false;
			GameObject copy;
			try { copy = CopyTree(src, null, map); }
			finally { Engine.buildingPrefab = was; }
			foreach (KeyValuePair<Object, Object> p in map.ToList())
				if (p.Key is Component && !(p.Key is Transform)) CopyFields(p.Key, p.Value, map);
			copy.name = src.name + "(Clone)";
			if (pos.HasValue) copy.transform.position = pos.Value;
			if (rot.HasValue) copy.transform.rotation = rot.Value;
			foreach (Object c in map.Values) if (c is Rigidbody || c is Collider) Engine.PhysicsAdded((Component)c);
			beforeWake?.Invoke(copy);
			Engine.Wake(copy);
			return map[original];
		}
		static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
		{
			GameObject g = new GameObject(src.name);
			g.layer = src.layer; g.tag = src.tag; g.active = src.active;
			map[src] = g;
			Transform t = g.transform;
			map[src.transform] = t;
			t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
			if (parent != null) { t.parentT = parent; parent.children.Add(t); }
			foreach (Component c in src.components.Skip(1)) map[c] = g.AddInternal(c.GetType());
			foreach (Transform child in src.transform.children) CopyTree(child.gameObject, t, map);
			return g;
		}
		static bool EngineType(Type t) { return t.Assembly == typeof(Engine).Assembly; }
		static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
		{
			Behaviour sb = src as Behaviour;
			if (sb != null) ((Behaviour)dst).isEnabled = sb.isEnabled;
			for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsNotSerialized) continue;
					if (!EngineType(t) && !((f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serialized(f.FieldType))) continue;
					f.SetValue(dst, CopyValue(f.GetValue(src), map));
				}
			}
		}
		static bool Serialized(Type t)
		{
			// Any value type counts here, so a struct without [Serializable] is copied into the
			// clone. Unity's serializer copies only structs marked [Serializable].
			if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			// Element types are checked one level at a time, so multidimensional arrays and lists
			// of lists or arrays also count as serialized here. Unity's serializer skips both.
			if (t.IsArray) return Serialized(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialized(t.GetGenericArguments()[0]);
			// Any class marked [Serializable] counts, including .NET collections such as
			// Dictionary, which Unity's serializer does not copy.
			return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
		}
		static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
		static object CopyValue(object v, Dictionary<Object, Object> map)
		{
			if (v == null || v is string || v.GetType().IsValueType) return v;
			Object o = v as Object;
			if (!ReferenceEquals(o, null)) { Object m; return map.TryGetValue(o, out m) ? m : o; }
			Array a = v as Array;
			if (a != null)
			{
				Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
				return copy;
			}
			IList list = v as IList;
			if (list != null && v.GetType().IsGenericType)
			{
				IList copy = (IList)Activator.CreateInstance(v.GetType());
				foreach (object e in list) copy.Add(CopyValue(e, map));
				return copy;
			}
			if (!v.GetType().IsDefined(typeof(SerializableAttribute), false)) return v;
			// Every field of a [Serializable] object is carried over, private ones included. Unity
			// copies only the public and [SerializeField] fields of such classes.
			object clone = memberwiseClone.Invoke(v, null);
			foreach (FieldInfo f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				if (!f.FieldType.IsValueType) f.SetValue(clone, CopyValue(f.GetValue(v), map));
			return clone;
		}
	}
}
