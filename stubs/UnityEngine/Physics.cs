// Stand-in for the game engine's physics and navigation (UnityEngine: Rigidbody, colliders,
// Physics raycasts, LayerMask, NavMesh), plain: axis-aligned boxes on a fixed step.
// Each fixed step (Engine.PhysicsStep, hooked by this file's module initializer) integrates the
// awake rigidbodies (forces, gravity, drag, constraints), stops their solid colliders at other
// solid colliders axis by axis, then sends OnTriggerEnter/OnTriggerExit for trigger overlaps
// that began or ended. Colliders are the world-space bounding boxes of their shapes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	[Flags]
	public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
	public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

	public class Rigidbody : Component
	{
		public Vector3 velocity, angularVelocity;
		public float drag, angularDrag = 0.05f, mass = 1;
		public bool useGravity = true, isKinematic;
		public RigidbodyConstraints constraints;
		/// <summary>Velocity change from forces added since the last fixed step.</summary>
		[NonSerialized] internal Vector3 pendingVelocity;
		public Vector3 position { get { return transform.position; } set { transform.position = value; } }
		public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
		public void AddForce(Vector3 f) { AddForce(f, ForceMode.Force); }
		/// <summary>Force and Acceleration act over one fixed step; Impulse and VelocityChange at once.</summary>
		public void AddForce(Vector3 f, ForceMode mode)
		{
			if (isKinematic) return;
			float m = mass > 0 ? mass : 1, dt = Time.fixedDeltaTime;
			switch (mode)
			{
				case ForceMode.Force: pendingVelocity += f * (dt / m); break;
				case ForceMode.Acceleration: pendingVelocity += f * dt; break;
				case ForceMode.Impulse: pendingVelocity += f / m; break;
				default: pendingVelocity += f; break;
			}
		}
		internal bool Frozen(RigidbodyConstraints c) { return (constraints & c) != 0; }
	}

	public class Collider : Component
	{
		public bool isTrigger;
		public bool enabled = true;
		/// <summary>The world-space box of the shape (its center and size through the transform).</summary>
		public Bounds bounds { get { return WorldBounds; } }
		internal virtual Bounds WorldBounds { get { return WorldBox(LocalCenter, LocalSize); } }
		/// <summary>The nearest Rigidbody on this object or a parent.</summary>
		public Rigidbody attachedRigidbody
		{
			get
			{
				for (Transform t = transform; t != null; t = t.parent) { Rigidbody r = t.GetComponent<Rigidbody>(); if (r != null) return r; }
				return null;
			}
		}
		internal virtual Vector3 LocalCenter { get { return Vector3.zero; } }
		internal virtual Vector3 LocalSize { get { return Vector3.zero; } }
		internal bool Active { get { return enabled && !destroyed && gameObject.live; } }
		/// <summary>A local box through the transform's scale, position and rotation, boxed again on the world axes.</summary>
		Bounds WorldBox(Vector3 center, Vector3 size)
		{
			Transform t = transform;
			Vector3 e = Vector3.Scale(size, t.lossyScale) * 0.5f;
			Quaternion r = t.rotation;
			Vector3 ex = r * new Vector3(e.x, 0, 0), ey = r * new Vector3(0, e.y, 0), ez = r * new Vector3(0, 0, e.z);
			Vector3 ext = new Vector3(Math.Abs(ex.x) + Math.Abs(ey.x) + Math.Abs(ez.x),
				Math.Abs(ex.y) + Math.Abs(ey.y) + Math.Abs(ez.y), Math.Abs(ex.z) + Math.Abs(ey.z) + Math.Abs(ez.z));
			return new Bounds(t.TransformPoint(center), ext * 2);
		}
	}
	public class BoxCollider : Collider
	{
		public Vector3 center, size = Vector3.one;
		internal override Vector3 LocalCenter { get { return center; } }
		internal override Vector3 LocalSize { get { return size; } }
	}
	public class CapsuleCollider : Collider
	{
		public Vector3 center; public float radius = 0.5f, height = 2; public int direction = 1;
		internal override Vector3 LocalCenter { get { return center; } }
		internal override Vector3 LocalSize
		{
			get { Vector3 s = Vector3.one * (2 * radius); s[direction] = Math.Max(height, 2 * radius); return s; }
		}
		/// <summary>The box around the capsule itself: turning about its axis does not change it.</summary>
		internal override Bounds WorldBounds
		{
			get
			{
				Vector3 scale = transform.lossyScale, axis = Vector3.zero;
				axis[direction] = 1;
				float r = radius * Math.Max(Math.Abs(scale[(direction + 1) % 3]), Math.Abs(scale[(direction + 2) % 3]));
				Vector3 half = transform.rotation * axis * Math.Max(0, height * Math.Abs(scale[direction]) / 2 - r);
				return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(half.x) + r, Math.Abs(half.y) + r, Math.Abs(half.z) + r) * 2);
			}
		}
	}
	public class SphereCollider : Collider
	{
		public Vector3 center; public float radius = 0.5f;
		internal override Vector3 LocalCenter { get { return center; } }
		internal override Vector3 LocalSize { get { return Vector3.one * (2 * radius); } }
		/// <summary>The box around the sphere itself, whichever way it turns.</summary>
		internal override Bounds WorldBounds
		{
			get
			{
				Vector3 s = transform.lossyScale;
				return new Bounds(transform.TransformPoint(center), Vector3.one * (2 * radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)))));
			}
		}
	}

	public struct Bounds
	{
		public Vector3 center, size;
		public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
		public Vector3 extents { get { return size * 0.5f; } }
		public Vector3 min { get { return center - extents; } }
		public Vector3 max { get { return center + extents; } }
		public bool Contains(Vector3 p) { return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z; }
	}

	public struct Ray
	{
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
	}

	public struct RaycastHit
	{
		public Vector3 point, normal;
		public float distance;
		public Collider collider;
		public Transform transform { get { return collider != null ? collider.transform : null; } }
		public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
	}

	public struct LayerMask
	{
		public int value;
		static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
		public static implicit operator int(LayerMask m) { return m.value; }
		public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
		/// <summary>Layer numbers by name; an unknown name gets the next free layer.</summary>
		public static int NameToLayer(string name)
		{
			int i = names.IndexOf(name);
			if (i < 0) { names.Add(name); i = names.Count - 1; }
			return i;
		}
		/// <summary>The mask with the bit of each named layer.</summary>
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3(0, -9.81f, 0);
		public const int DefaultRaycastLayers = ~4;
		/// <summary>Closer than this counts as touching, not overlapping.</summary>
		const float Skin = 1e-4f;
		/// <summary>Every Rigidbody and Collider ever added (Engine.PhysicsAdded); the live ones take part.</summary>
		static readonly List<Component> registered = new List<Component>();
		static readonly HashSet<Pair> ignored = new HashSet<Pair>();
		static HashSet<Pair> overlaps = new HashSet<Pair>();

		/// <summary>An unordered pair of colliders compared by reference.</summary>
		struct Pair : IEquatable<Pair>
		{
			public Collider a, b;
			public Pair(Collider a, Collider b) { this.a = a; this.b = b; }
			public bool Equals(Pair o) { return ReferenceEquals(a, o.a) && ReferenceEquals(b, o.b) || ReferenceEquals(a, o.b) && ReferenceEquals(b, o.a); }
			public override bool Equals(object o) { return o is Pair p && Equals(p); }
			public override int GetHashCode() { return RuntimeHelpers.GetHashCode(a) ^ RuntimeHelpers.GetHashCode(b); }
			public bool Gone { get { return a.destroyed || b.destroyed || a.gameObject.destroyed || b.gameObject.destroyed; } }
		}

#pragma warning disable CA2255
		[ModuleInitializer]
		internal static void Hook()
		{
			Engine.PhysicsStep = Step;
			Engine.PhysicsAdded = c => registered.Add(c);
		}
#pragma warning restore CA2255

		/// <summary>The enabled colliders of live objects (drops the registered parts of destroyed objects).</summary>
		static List<Collider> Colliders()
		{
			registered.RemoveAll(c => c.destroyed || c.gameObject.destroyed);
			return registered.OfType<Collider>().Where(c => c.Active).ToList();
		}

		public static bool Raycast(Ray ray, out RaycastHit hit, float distance, int layerMask)
		{
			RaycastHit[] all = RaycastAll(ray, distance, layerMask);
			hit = all.Length > 0 ? all[0] : new RaycastHit();
			return all.Length > 0;
		}
		public static bool Raycast(Ray ray, out RaycastHit hit, float distance) { return Raycast(ray, out hit, distance, DefaultRaycastLayers); }
		public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float distance, int layerMask) { return Raycast(new Ray(origin, dir), out hit, distance, layerMask); }
		public static bool Raycast(Vector3 origin, Vector3 dir, float distance, int layerMask) { RaycastHit h; return Raycast(new Ray(origin, dir), out h, distance, layerMask); }
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float distance) { return RaycastAll(origin, dir, distance, DefaultRaycastLayers); }
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float distance, int layerMask) { return RaycastAll(new Ray(origin, dir), distance, layerMask); }
		/// <summary>Every collider box on the mask's layers the ray enters within distance, nearest first.
		/// Triggers are hit; a box the ray starts inside is not.</summary>
		public static RaycastHit[] RaycastAll(Ray ray, float distance, int layerMask)
		{
			Vector3 dir = ray.direction.normalized;
			List<RaycastHit> hits = new List<RaycastHit>();
			foreach (Collider c in Colliders())
			{
				int layer = c.gameObject.layer;
				if (layer < 0 || layer > 31 || (layerMask & (1 << layer)) == 0) continue;
				float t; Vector3 normal;
				if (Slab(ray.origin, dir, c.bounds, out t, out normal) && t <= distance)
					hits.Add(new RaycastHit { point = ray.origin + dir * t, normal = normal, distance = t, collider = c });
			}
			return hits.OrderBy(h => h.distance).ToArray();
		}
		/// <summary>Where the ray enters the box (slab method): distance and the entered face's normal.</summary>
		static bool Slab(Vector3 o, Vector3 d, Bounds b, out float tEnter, out Vector3 normal)
		{
			tEnter = float.NegativeInfinity; normal = Vector3.zero;
			float tExit = float.PositiveInfinity;
			Vector3 min = b.min, max = b.max;
			int axis = -1;
			for (int a = 0; a < 3; a++)
			{
				if (Math.Abs(d[a]) < 1e-8f) { if (o[a] < min[a] || o[a] > max[a]) return false; continue; }
				float t1 = (min[a] - o[a]) / d[a], t2 = (max[a] - o[a]) / d[a];
				if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
				if (t1 > tEnter) { tEnter = t1; axis = a; }
				tExit = Math.Min(tExit, t2);
				if (tEnter > tExit) return false;
			}
			if (axis < 0 || tEnter < 0) return false;
			normal[axis] = d[axis] > 0 ? -1 : 1;
			return true;
		}

		public static void IgnoreCollision(Collider a, Collider b) { IgnoreCollision(a, b, true); }
		public static void IgnoreCollision(Collider a, Collider b, bool ignore)
		{
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return;
			if (ignore) ignored.Add(new Pair(a, b)); else ignored.Remove(new Pair(a, b));
		}

		// ---- the fixed step ----
		internal static void Step()
		{
			float dt = Time.fixedDeltaTime;
			ignored.RemoveWhere(p => p.Gone);
			List<Collider> colliders = Colliders();
			foreach (Rigidbody rb in registered.OfType<Rigidbody>().Where(r => !r.destroyed && r.gameObject.live).ToList())
				Integrate(rb, colliders, dt);
			Triggers(Colliders());
		}

		static bool Overlap(Bounds p, Bounds q, int a) { return p.min[a] < q.max[a] - Skin && p.max[a] > q.min[a] + Skin; }
		static bool Overlap(Bounds p, Bounds q) { return Overlap(p, q, 0) && Overlap(p, q, 1) && Overlap(p, q, 2); }

		/// <summary>Velocity from forces, gravity and drag with the constraints, then the move axis by
		/// axis, stopped at the face of any solid collider it would enter (one it is already inside does
		/// not hold it), and the spin.</summary>
		static void Integrate(Rigidbody rb, List<Collider> colliders, float dt)
		{
			Vector3 v = rb.velocity + rb.pendingVelocity;
			rb.pendingVelocity = Vector3.zero;
			if (rb.isKinematic) return;
			if (rb.useGravity) v += gravity * dt;
			v *= Mathf.Clamp01(1 - rb.drag * dt);
			for (int a = 0; a < 3; a++) if (rb.Frozen((RigidbodyConstraints)(2 << a))) v[a] = 0;
			List<Collider> mine = colliders.Where(c => !c.isTrigger && c.attachedRigidbody == rb).ToList();
			List<Collider> solids = colliders.Where(c => !c.isTrigger && c.attachedRigidbody != rb).ToList();
			Vector3 pos = rb.position;
			for (int a = 0; a < 3; a++)
			{
				float d = v[a] * dt;
				if (d == 0) continue;
				foreach (Collider m in mine)
				{
					Bounds mb = m.bounds;
					foreach (Collider s in solids)
					{
						if (ignored.Contains(new Pair(m, s))) continue;
						Bounds sb = s.bounds;
						if (!Overlap(mb, sb, (a + 1) % 3) || !Overlap(mb, sb, (a + 2) % 3)) continue;
						if (d > 0 && mb.max[a] <= sb.min[a] + Skin && mb.max[a] + d > sb.min[a]) d = Math.Max(0, sb.min[a] - mb.max[a]);
						else if (d < 0 && mb.min[a] >= sb.max[a] - Skin && mb.min[a] + d < sb.max[a]) d = Math.Min(0, sb.max[a] - mb.min[a]);
					}
				}
				if (d != v[a] * dt) v[a] = 0;
				pos[a] += d;
				rb.position = pos;
			}
			rb.velocity = v;

			Vector3 w = rb.angularVelocity * Mathf.Clamp01(1 - rb.angularDrag * dt);
			for (int a = 0; a < 3; a++) if (rb.Frozen((RigidbodyConstraints)(16 << a))) w[a] = 0;
			rb.angularVelocity = w;
			if (w.sqrMagnitude > 0) rb.rotation = Quaternion.AngleAxis(w.magnitude * Mathf.Rad2Deg * dt, w.normalized) * rb.rotation;
		}

		/// <summary>Pairs of a trigger and another collider (not of the same body) whose boxes overlap;
		/// new pairs get OnTriggerEnter, ended ones OnTriggerExit. A pair that ends because a collider
		/// was disabled, deactivated or destroyed is dropped without a message, as in the engine.</summary>
		static void Triggers(List<Collider> colliders)
		{
			List<Bounds> boxes = colliders.Select(c => c.bounds).ToList();
			List<Object> owners = colliders.Select(c => (Object)c.attachedRigidbody ?? c.gameObject).ToList();
			HashSet<Pair> now = new HashSet<Pair>();
			for (int i = 0; i < colliders.Count; i++)
				for (int j = i + 1; j < colliders.Count; j++)
					if ((colliders[i].isTrigger || colliders[j].isTrigger) && !ReferenceEquals(owners[i], owners[j]) && Overlap(boxes[i], boxes[j]))
						now.Add(new Pair(colliders[i], colliders[j]));
			HashSet<Pair> before = overlaps;
			overlaps = now;
			foreach (Pair p in before)
				if (!now.Contains(p) && p.a.Active && p.b.Active) Send(p, "OnTriggerExit");
			foreach (Pair p in now)
				if (!before.Contains(p)) Send(p, "OnTriggerEnter");
		}
		static void Send(Pair p, string message)
		{
			Notify(p.a, message, p.b);
			Notify(p.b, message, p.a);
		}
		/// <summary>Sends to the collider's object and, when its Rigidbody sits on a parent, to that object too.</summary>
		static void Notify(Collider self, string message, Collider other)
		{
			GameObject g = self.gameObject;
			Rigidbody rb = self.attachedRigidbody;
			foreach (GameObject target in rb != null && rb.gameObject != g ? new[] { g, rb.gameObject } : new[] { g })
				foreach (MonoBehaviour b in target.Behaviours(false))
					if (target.live && b.awoken && !b.destroyed) b.Message(message, other);
		}
	}

	public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
	public class NavMeshPath
	{
		public Vector3[] corners = new Vector3[0];
		public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
	}
	public struct NavMeshHit { public Vector3 position; public bool hit; public float distance; }
	/// <summary>No baked mesh: every point is on it and every path is the straight line.</summary>
	public static class NavMesh
	{
		public const int AllAreas = -1;
		public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
		{
			hit = new NavMeshHit { position = source, hit = true, distance = 0 };
			return true;
		}
		public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
		{
			path.corners = new[] { from, to };
			path.status = NavMeshPathStatus.PathComplete;
			return true;
		}
	}
}
