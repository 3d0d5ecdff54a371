// Small replacement for the Loom main-thread dispatcher: actions queued from any thread run in a
// Loom's Update on the main thread.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Loom : MonoBehaviour {
	static Loom current;
	static readonly List<Action> queued = new List<Action>();

	/// <summary>The Loom of the scene; makes a "Loom" object when there is none.</summary>
	public static Loom Current {
		get {
			if (current == null || !Engine.Contains(current))
				new GameObject("Loom").AddComponent<Loom>();
			return current;
		}
	}

	public static void QueueOnMainThread(Action action) {
		lock (queued)
			queued.Add(action);
	}

	void Awake() {
		current = this;
	}

	void Update() {
		Action[] actions;
		lock (queued) {
			actions = queued.ToArray();
			queued.Clear();
		}
		foreach (var action in actions)
			action();
	}
}
