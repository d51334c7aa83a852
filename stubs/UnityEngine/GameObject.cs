// Stand-in for the Unity engine, written for this project: GameObject, Component, Behaviour,
// MonoBehaviour (Awake, Start and OnDestroy messages, coroutines run at once) and ScriptableObject.
// CreateAsset stands in for a prefab that the game has loaded from its asset files: a root outside
// any scene whose scripts never run; Instantiate makes a live copy of it in the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool active = true;
        [NonSerialized] private bool asset;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        /// <summary>A loaded prefab asset: not in a scene, and its scripts never run.</summary>
        public static GameObject CreateAsset(string name)
        {
            GameObject go = new GameObject(name);
            go.asset = true;
            return go;
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return active && ((object)transform.parent == null ? !asset : transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>Every object but an asset lives in the one loaded scene.</summary>
        public Scene scene
        {
            get
            {
                Transform root = transform;
                while ((object)root.parent != null) root = root.parent;
                return new Scene(root.gameObject.asset ? 0 : 1);
            }
        }

        public void SetActive(bool value)
        {
            Check();
            if (active == value) return;
            active = value;
            // Turning on sends no OnEnable and turning off sends no OnDisable here, while Unity
            // sends both.
            if (value) Wake(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Check();
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Wake(this);
            return c;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, typeof(T), includeInactive, found);
            return found.ToArray();
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.Count == 0 ? null : found[0];
        }

        private static void Collect<T>(GameObject go, Type type, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (type.IsInstanceOfType(c)) found.Add((T)(object)c);
            for (int i = 0; i < go.transform.childCount; i++)
                Collect(go.transform.GetChild(i).gameObject, type, includeInactive, found);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = new Mesh();
            mesh.name = type.ToString();
            // Every shape gets the same two corner vertices, from y -1 to 1, while Unity builds
            // full geometry sized to the shape, such as a cube one unit on each side.
            mesh.vertices = new[] { new Vector3(-0.5f, -1f, -0.5f), new Vector3(0.5f, 1f, 0.5f) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Standard", "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor"));
            // Adds the base Collider class, while Unity adds a collider for the shape, such as
            // BoxCollider or MeshCollider.
            go.AddComponent<Collider>();
            return go;
        }

        internal override void Dispose()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.Dispose();
            for (int i = components.Count - 1; i >= 0; i--) components[i].Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Sends Awake, then Start, once to every MonoBehaviour under go that is active in the
        /// hierarchy and has not had them yet.
        /// </summary>
        internal static void Wake(GameObject go)
        {
            // Start follows Awake at once here, while Unity delays Start until just before the
            // script's first frame update. Unity also sends OnEnable after Awake, which this stub
            // never sends.
            if (!go.activeInHierarchy) return;
            MonoBehaviour[] all = go.GetComponentsInChildren<MonoBehaviour>(false);
            foreach (MonoBehaviour mb in all)
            {
                if (mb.awoken || mb.destroyed) continue;
                mb.awoken = true;
                Send(mb, "Awake");
            }
            foreach (MonoBehaviour mb in all)
            {
                if (mb.started || mb.destroyed || !mb.enabled) continue;
                mb.started = true;
                Send(mb, "Start");
            }
        }

        internal static void Send(Object target, string message)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }

        public override string name
        {
            get { Check(); return go.name; }
            set { Check(); go.name = value; }
        }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return go.GetComponentInChildren(type, includeInactive); }

        internal override void Dispose()
        {
            if (this is MonoBehaviour mb && mb.awoken && !destroyed) GameObject.Send(this, "OnDestroy");
            if ((object)go != null) go.components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so setting it sends no OnEnable or OnDisable, while Unity's enabled
        /// property sends them.
        /// </summary>
        public bool enabled = true;

        public bool isActiveAndEnabled { get { return !destroyed && enabled && go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;

        /// <summary>There is no frame loop: the routine runs to its end at once.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Run(routine);
            return new Coroutine();
        }

        private static void Run(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner) Run(inner);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Sends no Awake or OnEnable to the new object, while Unity's CreateInstance sends both.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }
    }

    public class Coroutine { }

    /// <summary>Passes at once.</summary>
    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds) { }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int handle;

        internal Scene(int handle) { this.handle = handle; }

        public bool IsValid() { return handle != 0; }
    }
}
