// Stand-in for the game engine's rendering, audio and animation components (UnityEngine):
// they keep their values and draw or play nothing. Camera.main maps screen and world for a
// top-down view.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Material : Object
	{
		public Color color = Color.white;
		public Texture mainTexture;
		public Material() { }
		public Material(Material source) { if (source != null) { color = source.color; mainTexture = source.mainTexture; name = source.name; } }
		public void SetFloat(string prop, float v) { }
	}
	public class AudioClip : Object { public float length; }
	public class AudioListener : Behaviour { public static float volume = 1; }
	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1, pitch = 1;
		public bool loop, playOnAwake = true, mute;
		public bool isPlaying { get; private set; }
		/// <summary>
		/// isPlaying stays true until Stop, even for a clip that would have ended. In Unity it
		/// turns false once a non-looping clip finishes.
		/// </summary>
		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }
		public void PlayOneShot(AudioClip c) { }
		public void PlayOneShot(AudioClip c, float volumeScale) { }
	}
	public enum LightType { Spot, Directional, Point }
	public class Light : Behaviour
	{
		public LightType type = LightType.Point;
		public Color color = Color.white;
		public float intensity = 1, range = 10, spotAngle = 30;
	}
	public class Renderer : Component
	{
		public bool enabled = true, castShadows, receiveShadows;
		/// <summary>
		/// These are two unlinked plain fields. In Unity, reading material gives the renderer its
		/// own instance of sharedMaterial.
		/// </summary>
		public Material material, sharedMaterial;
		public Material[] materials = new Material[0], sharedMaterials = new Material[0];
	}
	public class MeshRenderer : Renderer { }
	public class SkinnedMeshRenderer : Renderer { }
	public class LineRenderer : Renderer
	{
		internal Vector3[] points = new Vector3[2];
		public bool useWorldSpace = true;
		public void SetPosition(int i, Vector3 p) { if (i >= points.Length) Array.Resize(ref points, i + 1); points[i] = p; }
	}
	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		public bool loop, playOnAwake;
		public float startSize = 1, startSpeed = 1, startLifetime = 1;
		public Color startColor = Color.white;
		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }
		public void Emit(int count) { }
		public void Clear() { }
	}
	public class Animation : Behaviour { public void Play() { } public void Play(string name) { } }
	public class RuntimeAnimatorController : Object { }
	public class Animator : Behaviour
	{
		public RuntimeAnimatorController runtimeAnimatorController;
		public bool applyRootMotion;
		public float speed = 1;
		internal readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
		internal readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
		public void SetBool(string n, bool v) { parameters[n] = v; }
		public bool GetBool(string n) { object v; return parameters.TryGetValue(n, out v) && (bool)v; }
		public void SetFloat(string n, float v) { parameters[n] = v; }
		public float GetFloat(string n) { object v; return parameters.TryGetValue(n, out v) ? (float)v : 0; }
		public void SetLayerWeight(int layer, float w) { layerWeights[layer] = w; }
		public float GetLayerWeight(int layer) { float w; return layerWeights.TryGetValue(layer, out w) ? w : (layer == 0 ? 1 : 0); }
	}

	/// <summary>A camera looking straight down: screen pixels map linearly onto the world's x/z
	/// plane around the camera's position, orthographicSize world units from centre to top.</summary>
	public class Camera : Behaviour
	{
		public float fieldOfView = 60, orthographicSize = 10, nearClipPlane = 0.3f, farClipPlane = 1000;
		public bool orthographic = true;
		public Color backgroundColor = Color.black;
		public static Camera main
		{
			get { return Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera")); }
		}
		float Scale { get { return orthographicSize * 2f / Screen.height; } }
		/// <summary>
		/// The mapping ignores the camera's rotation, its orthographic flag and its fieldOfView.
		/// Unity projects through the camera's own transform and projection.
		/// </summary>
		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			Vector3 c = transform.position;
			return new Vector3((p.x - c.x) / Scale + Screen.width / 2f, (p.z - c.z) / Scale + Screen.height / 2f, c.y - p.y);
		}
		public Vector3 ScreenToWorldPoint(Vector3 s)
		{
			Vector3 c = transform.position;
			return new Vector3(c.x + (s.x - Screen.width / 2f) * Scale, c.y - s.z, c.z + (s.y - Screen.height / 2f) * Scale);
		}
		public Ray ScreenPointToRay(Vector3 s)
		{
			Vector3 p = ScreenToWorldPoint(new Vector3(s.x, s.y, 0));
			return new Ray(p, Vector3.down);
		}
	}

	public static class Gizmos
	{
		public static Color color;
		public static void DrawRay(Vector3 from, Vector3 dir) { }
		public static void DrawLine(Vector3 a, Vector3 b) { }
	}
}
