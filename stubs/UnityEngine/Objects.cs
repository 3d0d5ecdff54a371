// Plain stand-in for the Unity engine's scene objects and components: only the members that src/,
// example/ and tests/ call, written from their callers. Nothing is drawn; a Transform holds a world
// position and its children, and moving a parent does not move them.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public class Object {
		public virtual string name { get; set; }

		public static T[] FindObjectsOfType<T>() where T : Component {
			return Engine.FindAll<T>();
		}
	}

	public enum PrimitiveType { Cube }

	public class GameObject : Object {
		readonly List<Component> components = new List<Component>();

		public GameObject(string name) {
			this.name = name;
			transform = AddComponent<Transform>();
		}

		public Transform transform { get; private set; }

		/// <summary>Sends Awake, then OnEnable, at once; Start and the updates come with the frames.</summary>
		public T AddComponent<T>() where T : Component, new() {
			var component = new T();
			component.gameObject = this;
			components.Add(component);
			Engine.Add(component);
			Engine.Send(component, "Awake");
			Engine.Send(component, "OnEnable");
			return component;
		}

		public T GetComponent<T>() where T : class {
			foreach (var component in components) {
				var found = component as T;
				if (found != null)
					return found;
			}
			return null;
		}

		public T[] GetComponentsInChildren<T>() where T : class {
			var found = new List<T>();
			Collect(transform, found);
			return found.ToArray();
		}

		static void Collect<T>(Transform node, List<T> found) where T : class {
			foreach (var component in node.gameObject.components)
				if (component is T)
					found.Add(component as T);
			foreach (var child in node.children)
				Collect(child, found);
		}

		/// <summary>A cube is an object with a Renderer of its own default Material.</summary>
		public static GameObject CreatePrimitive(PrimitiveType type) {
			var primitive = new GameObject(type.ToString());
			primitive.AddComponent<Renderer>();
			return primitive;
		}
	}

	public class Component : Object {
		internal bool started;

		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public Renderer renderer { get { return GetComponent<Renderer>(); } }

		public override string name {
			get { return gameObject.name; }
			set { gameObject.name = value; }
		}

		public T GetComponent<T>() where T : class {
			return gameObject.GetComponent<T>();
		}
	}

	public class MonoBehaviour : Component {}

	public class Transform : Component {
		Transform parentTransform;
		internal readonly List<Transform> children = new List<Transform>();

		public Vector3 position;

		public Transform parent {
			get { return parentTransform; }
			set {
				if (parentTransform != null)
					parentTransform.children.Remove(this);
				parentTransform = value;
				if (value != null)
					value.children.Add(this);
			}
		}
	}

	public class Material {
		public Color color = Color.white;

		public Material() {}

		public Material(Material source) {
			color = source.color;
		}
	}

	public class Renderer : Component {
		public Material material = new Material();
	}

	public class SpriteRenderer : Component {
		public Color color = Color.white;
	}

	public class Light : Component {
		public float intensity = 1;
	}

	/// <summary>
	/// Particles start at the system's position with no velocity; each frame moves them by their
	/// velocity, ages them and drops the expired.
	/// </summary>
	public class ParticleSystem : Component {
		List<Particle> particles = new List<Particle>();

		public float startLifetime = 5;

		public int particleCount { get { return particles.Count; } }

		public void Emit(int count) {
			for (int i = 0; i < count; i++)
				particles.Add(new Particle { position = transform.position, color = Color.white, startLifetime = startLifetime, lifetime = startLifetime });
		}

		public int GetParticles(Particle[] buffer) {
			int count = Math.Min(buffer.Length, particles.Count);
			particles.CopyTo(0, buffer, 0, count);
			return count;
		}

		public void SetParticles(Particle[] buffer, int size) {
			particles = new List<Particle>(buffer);
			particles.RemoveRange(size, buffer.Length - size);
		}

		public void Clear() {
			particles.Clear();
		}

		internal void Simulate(float deltaTime) {
			for (int i = 0; i < particles.Count; i++) {
				var particle = particles[i];
				particle.position += particle.velocity * deltaTime;
				particle.lifetime -= deltaTime;
				particles[i] = particle;
			}
			particles.RemoveAll(p => p.lifetime <= 0);
		}

		public struct Particle {
			public Vector3 position;
			public Vector3 velocity;
			public Color32 color;
			public float startLifetime;
			/// <summary>The lifetime left.</summary>
			public float lifetime;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class RequireComponent : Attribute {
		public RequireComponent(Type type) {}
	}
}
