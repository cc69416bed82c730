// Stand-in for the game engine's physics and navigation (UnityEngine: Rigidbody, colliders,
// Physics raycasts, LayerMask, NavMesh), plain: axis-aligned boxes on a fixed step.
// SKELETON: declarations only; the match issue fills in the behaviour.
using System;
using System.Collections.Generic;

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
		public Vector3 position { get { return transform.position; } set { transform.position = value; } }
		public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
		public void AddForce(Vector3 f) { AddForce(f, ForceMode.Force); }
		public void AddForce(Vector3 f, ForceMode mode) { }
		public void MovePosition(Vector3 p) { position = p; }
		public void MoveRotation(Quaternion r) { rotation = r; }
	}

	public class Collider : Component
	{
		public bool isTrigger;
		public bool enabled = true;
		public Bounds bounds { get { return new Bounds(transform.position, Vector3.one); } }
	}
	public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
	public class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f, height = 2; public int direction = 1; }
	public class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }

	public struct Bounds
	{
		public Vector3 center, size;
		public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
		public Vector3 extents { get { return size * 0.5f; } }
		public Vector3 min { get { return center - extents; } }
		public Vector3 max { get { return center + extents; } }
		public bool Contains(Vector3 p) { return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z; }
		public bool Intersects(Bounds b) { return min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z; }
	}

	public struct Ray
	{
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
		public Vector3 GetPoint(float d) { return origin + direction * d; }
	}

	public struct RaycastHit
	{
		public Vector3 point, normal;
		public float distance;
		public Collider collider;
		public Transform transform { get { return collider != null ? collider.transform : null; } }
		public Rigidbody rigidbody { get { return collider != null ? collider.GetComponent<Rigidbody>() : null; } }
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
		public static string LayerToName(int layer) { return layer < names.Count ? names[layer] : ""; }
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3(0, -9.81f, 0);
		public const int DefaultRaycastLayers = ~4;
		public static bool Raycast(Ray ray, out RaycastHit hit, float distance, int layerMask) { hit = new RaycastHit(); return false; }
		public static bool Raycast(Ray ray, out RaycastHit hit, float distance) { return Raycast(ray, out hit, distance, DefaultRaycastLayers); }
		public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float distance, int layerMask) { return Raycast(new Ray(origin, dir), out hit, distance, layerMask); }
		public static bool Raycast(Vector3 origin, Vector3 dir, float distance, int layerMask) { RaycastHit h; return Raycast(new Ray(origin, dir), out h, distance, layerMask); }
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float distance) { return RaycastAll(origin, dir, distance, DefaultRaycastLayers); }
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float distance, int layerMask) { return new RaycastHit[0]; }
		public static void IgnoreCollision(Collider a, Collider b) { IgnoreCollision(a, b, true); }
		public static void IgnoreCollision(Collider a, Collider b, bool ignore) { }
	}

	public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
	public class NavMeshPath
	{
		public Vector3[] corners = new Vector3[0];
		public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
		public void ClearCorners() { corners = new Vector3[0]; }
	}
	public struct NavMeshHit { public Vector3 position; public bool hit; public float distance; }
	public static class NavMesh
	{
		public const int AllAreas = -1;
		public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
		{
			hit = new NavMeshHit { position = source, hit = true };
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
