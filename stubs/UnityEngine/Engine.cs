// Plain stand-in for the Unity engine's part in running scripts: the frame loop, time, input and
// the log. The host (example/ or a test) builds a scene in code, sets the input and calls
// Engine.Step for each frame. Not the engine: there is no rendering, physics or editor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
	public static class Engine {
		static readonly List<Component> components = new List<Component>();
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

		public static int frameCount { get; private set; }

		internal static void Add(Component component) {
			components.Add(component);
		}

		internal static T[] FindAll<T>() where T : Component {
			return components.OfType<T>().ToArray();
		}

		public static bool Contains(Component component) {
			return components.Contains(component);
		}

		/// <summary>
		/// One frame: Start to each component not yet started, then FixedUpdate to every component,
		/// then Update, then the particles move. Components made during the frame join the next one.
		/// </summary>
		public static void Step() {
			var current = components.ToArray();
			foreach (var component in current) {
				if (!component.started) {
					component.started = true;
					Send(component, "Start");
				}
			}
			foreach (var component in current)
				Send(component, "FixedUpdate");
			foreach (var component in current)
				Send(component, "Update");
			foreach (var component in current) {
				var particles = component as ParticleSystem;
				if (particles != null)
					particles.Simulate(Time.deltaTime);
			}
			Time.realtimeSinceStartup += Time.deltaTime;
			frameCount++;
			Input.Clear();
		}

		/// <summary>Forgets the scene, the clock and the input.</summary>
		public static void Reset() {
			components.Clear();
			frameCount = 0;
			Time.realtimeSinceStartup = 0;
			Input.Clear();
		}

		/// <summary>Calls the component's method of that name, private ones too; an exception is logged.</summary>
		internal static void Send(Component component, string message) {
			var key = (component.GetType(), message);
			MethodInfo method;
			if (!messages.TryGetValue(key, out method)) {
				method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
				messages[key] = method;
			}
			if (method == null)
				return;
			try {
				method.Invoke(component, null);
			} catch (TargetInvocationException e) {
				Debug.Log(e.InnerException);
			}
		}
	}

	/// <summary>Every frame is 0.02 s long; realtimeSinceStartup counts the frames' time.</summary>
	public static class Time {
		public static float deltaTime { get { return 0.02f; } }
		public static float fixedDeltaTime { get { return 0.02f; } }
		public static float realtimeSinceStartup { get; internal set; }
	}

	/// <summary>Keys, the mouse button and axes are set by the host and hold for the next frame.</summary>
	public static class Input {
		static readonly HashSet<string> keysDown = new HashSet<string>();
		static readonly HashSet<int> buttons = new HashSet<int>();
		static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

		public static bool GetKeyDown(string key) { return keysDown.Contains(key); }
		public static bool GetMouseButton(int button) { return buttons.Contains(button); }

		public static float GetAxis(string axisName) {
			float value;
			return axes.TryGetValue(axisName, out value) ? value : 0;
		}

		public static void PressKey(string key) { keysDown.Add(key); }
		public static void HoldMouseButton(int button) { buttons.Add(button); }
		public static void SetAxis(string axisName, float value) { axes[axisName] = value; }

		internal static void Clear() {
			keysDown.Clear();
			buttons.Clear();
			axes.Clear();
		}
	}

	/// <summary>Writes to standard output.</summary>
	public static class Debug {
		public static void Log(object message) {
			Console.WriteLine(message);
		}

		public static void LogWarning(object message) {
			Console.WriteLine("Warning: " + message);
		}
	}
}
