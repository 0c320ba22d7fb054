// Stand-in for the Unity engine, not the engine: only the members the scripts call, plus the
// host's part (Engine), so that the scripts build and run outside Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
	public class Object {
		public string name;
		private bool destroyed;

		public static void Destroy (Object obj) {
			obj.destroyed = true;
		}

		/// <summary>
		/// False for null or destroyed objects, as in <c>if(obj)</c>.
		/// </summary>
		public static implicit operator bool (Object obj) {
			return (object)obj != null && !obj.destroyed;
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }

		public T GetComponent<T> () {
			return gameObject.Live<T>().FirstOrDefault();
		}

		/// <summary>
		/// The live components of this object first, then those of its children in order.
		/// </summary>
		public T[] GetComponentsInChildren<T> () {
			return gameObject.InChildren<T>().ToArray();
		}
	}

	public class MonoBehaviour : Component {
		internal bool started;

		/// <summary>
		/// Runs the routine at once to its first yield; each yield resumes it next frame, after the Updates.
		/// </summary>
		public void StartCoroutine (IEnumerator routine) {
			if(routine.MoveNext()) Engine.coroutines.Add(routine);
		}
	}

	public class GameObject : Object {
		public readonly Transform transform = new Transform();
		internal readonly List<Component> components = new List<Component>();

		public GameObject (string name, GameObject parent = null) {
			this.name = name;
			if(parent) parent.transform.children.Add(this);
			Engine.objects.Add(this);
		}

		public T AddComponent<T> () where T : Component {
			return (T)AddComponent(typeof(T));
		}

		/// <summary>
		/// Also adds what the class's [RequireComponent] lists and the object lacks, and puts those
		/// before the new component, so they start and update first.
		/// </summary>
		private Component AddComponent (Type type) {
			Component component = (Component)Activator.CreateInstance(type);
			component.name = name;
			component.gameObject = this;
			components.Add(component);
			foreach(RequireComponentAttribute need in type.GetCustomAttributes(typeof(RequireComponentAttribute), true))
			{
				if(!components.Exists(need.type.IsInstanceOfType)) AddComponent(need.type);
			}
			components.Remove(component);
			components.Add(component);
			return component;
		}

		internal IEnumerable<T> Live<T> () {
			return components.Where(c => c).OfType<T>();
		}

		internal IEnumerable<T> InChildren<T> () {
			return Live<T>().Concat(transform.children.SelectMany(child => child.InChildren<T>()));
		}
	}

	public class Transform {
		public Vector3 position;
		internal readonly List<GameObject> children = new List<GameObject>();
	}

	public struct Vector3 {
		public float x, y, z;
	}

	public class Sprite : Object {
	}

	public class HeaderAttribute : Attribute {
		public HeaderAttribute (string header) {
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponentAttribute : Attribute {
		public readonly Type type;

		public RequireComponentAttribute (Type type) {
			this.type = type;
		}
	}

	public static class Time {
		public static float deltaTime;
	}

	public enum KeyCode {
		T,
		Y,
	}

	public static class Input {
		internal static HashSet<string> down = new HashSet<string>(), before = new HashSet<string>();

		public static bool GetKey (string name) {
			return down.Contains(name);
		}

		/// <summary>
		/// True only in the frame the key goes down.
		/// </summary>
		public static bool GetKeyDown (KeyCode key) {
			string name = key.ToString().ToLowerInvariant();
			return down.Contains(name) && !before.Contains(name);
		}
	}

	/// <summary>
	/// The host's part, which the engine does and the scripts never call.
	/// </summary>
	public static class Engine {
		internal static List<GameObject> objects = new List<GameObject>();
		internal static List<IEnumerator> coroutines = new List<IEnumerator>();

		public static void NewScene () {
			objects.Clear();
			coroutines.Clear();
			Input.down.Clear();
		}

		/// <summary>
		/// Plays one frame with the named keys down: Start once on each live MonoBehaviour that has
		/// not started, then Update on each live one, then the coroutines that waited for this frame.
		/// Start and Update are found by name.
		/// </summary>
		public static void PlayFrame (float deltaTime, params string[] keysDown) {
			Time.deltaTime = deltaTime;
			Input.before = Input.down;
			Input.down = new HashSet<string>(keysDown);
			List<IEnumerator> waiting = coroutines;
			coroutines = new List<IEnumerator>();
			List<MonoBehaviour> behaviours = objects.SelectMany(o => o.Live<MonoBehaviour>()).ToList();
			foreach(MonoBehaviour behaviour in behaviours)
			{
				if(behaviour && !behaviour.started)
				{
					behaviour.started = true;
					Call(behaviour, "Start");
				}
			}
			foreach(MonoBehaviour behaviour in behaviours)
			{
				if(behaviour) Call(behaviour, "Update");
			}
			foreach(IEnumerator routine in waiting)
			{
				if(routine.MoveNext()) coroutines.Add(routine);
			}
		}

		private static void Call (MonoBehaviour behaviour, string message) {
			MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if(method != null) method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
		}
	}
}
