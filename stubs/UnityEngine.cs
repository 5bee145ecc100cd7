// Stand-in for the game engine (UnityEngine), not the engine itself: a world of game objects whose
// components get Awake when added and Update once a frame, with the few types the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public enum KeyCode { O }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x; this.y = y; this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b) {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public class Object {
        public virtual string name { get; set; }

        // Components of type T on the objects that are in the world now.
        public static T[] FindObjectsOfType<T>() where T : Object {
            return Engine.Objects.SelectMany(g => g.components).OfType<T>().ToArray();
        }

        public static void Destroy(Object obj) {
            if (obj is GameObject go) Engine.Objects.Remove(go);
            else if (obj is Component c) c.gameObject.components.Remove(c);
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name) : this(name, true) { }

        private GameObject(string name, bool inWorld) {
            this.name = name;
            transform = AddComponent<Transform>();
            if (inWorld) Engine.Objects.Add(this);
        }

        // An item prefab is an asset: it is never in the world.
        public static GameObject Prefab(string name) => new GameObject(name, false);

        public T AddComponent<T>() where T : Component, new() {
            T c = new T { gameObject = this };
            components.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Objects here have no parents, so the search ends at the object itself.
        public T GetComponentInParent<T>() => GetComponent<T>();
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component {
        public Vector3 position;
    }

    public class Behaviour : Component {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && Engine.Objects.Contains(gameObject);
    }

    public class MonoBehaviour : Behaviour { }

    public static class Input {
        // The key held down in this frame, set by the host before it runs the frame.
        public static KeyCode? keyDown;

        public static bool GetKeyDown(KeyCode key) => keyDown == key;
    }

    public static class Time {
        public static float deltaTime;
    }

    // The engine's own loop, which the host drives one frame at a time.
    public static class Engine {
        public static readonly List<GameObject> Objects = new List<GameObject>();

        // One frame: Update on every live behaviour, in the order they were added.
        public static void RunFrame(float deltaTime, KeyCode? key = null) {
            Time.deltaTime = deltaTime;
            Input.keyDown = key;
            foreach (MonoBehaviour b in Objects.ToList().SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>()) {
                if (b.isActiveAndEnabled) Call(b, "Update");
            }
            Input.keyDown = null;
        }

        internal static void Call(object target, string method) {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }
}
