// Plain stand-in for the Unity engine, which is not rebuilt: only what the scripts call, and Engine, through which the example and the tests play the engine's loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
	public static class Engine {
		public static readonly List<GameObject> scene = new List<GameObject>();
		public static readonly List<string> log = new List<string>();
		// The labels drawn in the last OnGUI pass; typed and pressed stand for the player's input in the next one.
		public static readonly List<string> labels = new List<string>();
		public static string typed, pressed;
		internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new List<(MonoBehaviour, IEnumerator)>();
		internal static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		static readonly HashSet<Component> started = new HashSet<Component>();

		public static void Frame() {
			MonoBehaviour[] live = scene.ToArray().SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
			foreach (MonoBehaviour b in live) {
				if (started.Add(b)) Call(b, "Start");
				Call(b, "Update");
			}
			labels.Clear();
			// OnGUI runs once a frame here; Unity may call it several times a frame.
			foreach (MonoBehaviour b in live) Call(b, "OnGUI");
			typed = pressed = null;
			// Coroutines resume after OnGUI here, whereas Unity resumes them after Update.
			foreach (var r in routines.ToArray())
				if (!(r.routine.Current is WaitForSeconds w && Time.time < w.until) && !r.routine.MoveNext()) routines.Remove(r);
		}

		internal static void Call(object target, string method, object arg = null) {
			MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			m?.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
		}

		internal static void Print(string line) {
			log.Add(line);
			Console.WriteLine(line);
		}
	}

	public class Object {
		public string name;

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) {
			GameObject source = (GameObject)original, copy = new GameObject(source.name + "(Clone)");
			copy.transform.position = position;
			copy.transform.rotation = rotation;
			// Only the object's own components are shallow-copied; Unity's Instantiate also clones
			// the children.
			foreach (Component c in source.components) if (c != source.transform) copy.Attach(c.Copy());
			return copy;
		}

		public static void Destroy(Object obj) {
			GameObject g = (GameObject)obj;
			// Destruction is immediate here; Unity defers it to the end of the frame.
			if (!Engine.scene.Remove(g)) return;
			g.transform.parent = null;
			foreach (Transform child in g.transform.children.ToArray()) Destroy(child.gameObject);
			Engine.routines.RemoveAll(r => r.owner.gameObject == g);
			foreach (Component c in g.components) Engine.Call(c, "OnDestroy");
		}
	}

	public class GameObject : Object {
		public readonly Transform transform;
		internal readonly List<Component> components = new List<Component>();

		public GameObject(string name) {
			this.name = name;
			transform = AddComponent<Transform>();
			Engine.scene.Add(this);
		}

		public T AddComponent<T>() where T : Component, new() {
			return (T)Attach(new T());
		}

		internal Component Attach(Component c) {
			c.gameObject = this;
			components.Add(c);
			Engine.Call(c, "Awake");
			return c;
		}

		public T GetComponent<T>() {
			return components.OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// A method no component has is skipped silently; Unity's SendMessage logs an error by
		/// default.
		/// </summary>
		public void SendMessage(string methodName, object value = null) {
			foreach (Component c in components.ToArray()) Engine.Call(c, methodName, value);
		}
	}

	public class Component : Object {
		public GameObject gameObject;
		public Transform transform => gameObject.transform;
		internal Component Copy() => (Component)MemberwiseClone();
	}

	public class MonoBehaviour : Component {
		public void StartCoroutine(IEnumerator routine) {
			if (routine.MoveNext()) Engine.routines.Add((this, routine));
		}
	}

	public class Renderer : Component {
		public bool enabled = true;
	}

	public class Collider : Component {}

	// Positions are world positions; a parent only groups its children.
	public class Transform : Component {
		public Vector3 position;
		public Quaternion rotation = new Quaternion { w = 1 };
		// Degrees from 0 to 360, in Unity's order: z, then x, then y.
		public Vector3 eulerAngles {
			get {
				Quaternion q = rotation;
				Func<double, float> deg = r => (float)((r * Mathf.Rad2Deg + 360) % 360);
				return new Vector3(deg(Math.Asin(Math.Clamp(2 * (q.w * q.x - q.y * q.z), -1, 1))), deg(Math.Atan2(2 * (q.w * q.y + q.x * q.z), 1 - 2 * (q.x * q.x + q.y * q.y))), deg(Math.Atan2(2 * (q.w * q.z + q.x * q.y), 1 - 2 * (q.x * q.x + q.z * q.z))));
			}
		}
		internal readonly List<Transform> children = new List<Transform>();
		Transform parentTransform;

		public Transform parent {
			get => parentTransform;
			set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
		}

		public Component[] GetComponentsInChildren(Type type) {
			return gameObject.components.Where(type.IsInstanceOfType).Concat(children.SelectMany(c => c.GetComponentsInChildren(type))).ToArray();
		}

		// Moves the position only, about point and axis by angle degrees, clockwise seen from the axis' tip.
		public void RotateAround(Vector3 point, Vector3 axis, float angle) {
			// Unity's RotateAround also turns the rotation.
			Vector3 k = axis * (1 / (float)Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z)), v = position - point;
			float c = (float)Math.Cos(angle / Mathf.Rad2Deg), s = (float)Math.Sin(angle / Mathf.Rad2Deg);
			Vector3 kv = new Vector3(k.y * v.z - k.z * v.y, k.z * v.x - k.x * v.z, k.x * v.y - k.y * v.x);
			position = point + v * c + kv * s + k * ((k.x * v.x + k.y * v.y + k.z * v.z) * (1 - c));
		}
	}

	public struct Vector3 {
		public float x, y, z;
		public static readonly Vector3 up = new Vector3(0, 1, 0);
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
		public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
	}

	public struct Quaternion {
		public float x, y, z, w;
	}

	public static class Mathf {
		public const float Rad2Deg = (float)(180 / Math.PI);
	}

	public static class Random {
		static readonly System.Random generator = new System.Random();
		/// <summary>
		/// Never 1 here, while Unity's Random.value can return 1.
		/// </summary>
		public static float value => (float)generator.NextDouble();
	}

	public static class Time {
		/// <summary>
		/// Changes within a frame here; Unity's Time.time stays fixed through each frame.
		/// </summary>
		public static float time => (float)Engine.clock.Elapsed.TotalSeconds;
	}

	public class WaitForSeconds {
		internal readonly float until;
		public WaitForSeconds(float seconds) { until = Time.time + seconds; }
	}

	public static class Debug {
		public static void Log(object message) => Engine.Print(message?.ToString());
		public static void LogWarning(object message) => Engine.Print("Warning: " + message);
	}

	// Nothing is drawn: the GUI keeps only what the player can type, press and read.
	public struct Rect {
		public Rect(float x, float y, float width, float height) {}
	}

	public static class Screen {
		/// <summary>
		/// Fixed and assignable here; Unity's are read-only and follow the window.
		/// </summary>
		public static int width = 800, height = 600;
	}

	public class GUILayoutOption {}

	public static class GUI {
		public static void Box(Rect position, string text) {}
	}

	public static class GUILayout {
		public static void BeginArea(Rect screenRect) {}
		public static void EndArea() {}
		public static void BeginHorizontal() {}
		public static void EndHorizontal() {}
		public static GUILayoutOption Width(float width) => new GUILayoutOption();
		public static string TextField(string text, params GUILayoutOption[] options) => Engine.typed ?? text;
		public static bool Button(string text) {
			// The first button whose caption starts with Engine.pressed fires and consumes it;
			// Unity's Button fires on a click.
			if (Engine.pressed == null || !text.StartsWith(Engine.pressed)) return false;
			Engine.pressed = null;
			return true;
		}
		public static void Label(string text, params GUILayoutOption[] options) => Engine.labels.Add(text);
	}
}
