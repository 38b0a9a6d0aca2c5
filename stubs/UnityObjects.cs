// Stand-in for the host engine's objects: game objects with components and transforms, the
// MonoBehaviour calls (Awake, Update, OnDestroy), coroutines, Destroy and Time. World.Step plays
// one frame; nothing here renders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public static class Time
    {
        /// <summary>
        /// These clocks move only when World.Step runs, by its dt; in Unity realtimeSinceStartup
        /// follows the wall clock and ignores timeScale.
        /// </summary>
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>Plays frames: Update on live behaviours, then coroutines, then due destroys.</summary>
    public static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            var live = objects.SelectMany(g => g.comps).OfType<MonoBehaviour>().ToList();
            // Start, LateUpdate and FixedUpdate are never called here, whereas Unity calls Start
            // once before a behaviour's first Update.
            foreach (var b in live) if (b.alive && b.enabled) b.Call("Update");
            foreach (var b in live) if (b.alive) b.RunCoroutines();
            foreach (var d in doomed.Where(d => d.at <= Time.time).ToList()) { doomed.Remove(d); Object.DestroyNow(d.obj); }
        }

        internal static void Doom(Object o, float t) => doomed.Add((o, Time.time + t));

        /// <summary>Destroys every object at once, for a new session in the same process.</summary>
        public static void Clear()
        {
            foreach (var g in objects.ToList()) Object.DestroyNow(g);
            doomed.Clear();
        }
    }

    public class Object
    {
        internal bool alive = true;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || !a.alive, bn = b is null || !b.alive;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj, float t = 0f) { if (!(obj is null)) World.Doom(obj, t); }
        /// <summary>
        /// No scenes exist here, so this does nothing; Unity moves the object to a scene that scene
        /// loads keep.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object o)
        {
            if (!o.alive) return;
            if (o is GameObject g)
            {
                foreach (var c in g.transform.children.ToList()) DestroyNow(c.gameObject);
                foreach (var c in g.comps.ToList()) DestroyNow(c);
                g.transform.SetParent(null, true);
                World.objects.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour b) { b.StopAllCoroutines(); b.Call("OnDestroy"); }
                c.gameObject.comps.Remove(c);
            }
            o.alive = false;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// This returns what Resources.FindObjectsOfTypeAll returns; Unity's FindObjectsOfType
        /// leaves out inactive objects and assets, which FindObjectsOfTypeAll includes.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Resources.FindObjectsOfTypeAll<T>();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject copy = Copy(original, parent);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>()) b.Call("Awake");
            return copy;
        }

        private static GameObject Copy(GameObject src, Transform parent)
        {
            var g = new GameObject(src.name + "(Clone)") { layer = src.layer };
            g.transform.SetParent(parent, false);
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src.comps.Where(c => !(c is Transform)))
            {
                // The shallow clone keeps every field as in the source, so a field pointing at
                // another object in the copied tree still points at the original; Unity's
                // Instantiate points such references at the matching parts of the clone.
                var k = (Component)c.MemberwiseClone();
                k.gameObject = g;
                if (k is MonoBehaviour b) b.routines = new List<Coroutine>();
                g.comps.Add(k);
            }
            foreach (var ch in src.transform.children) Copy(ch.gameObject, g.transform);
            return g;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) =>
            World.objects.Cast<Object>().Concat(World.objects.SelectMany(g => g.comps))
                .Where(o => o.alive && type.IsInstanceOfType(o)).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        public Transform transform { get; }
        public int layer { get; set; }
        public GameObject gameObject => this;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            comps.Add(transform);
            World.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            comps.Add(c);
            if (c is MonoBehaviour b) b.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => comps.Where(c => c.alive).OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() =>
            comps.Where(c => c.alive).OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();

        public static GameObject Find(string name) => World.objects.FirstOrDefault(g => g.alive && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Every primitive gets only a MeshRenderer and a BoxCollider here; Unity adds a
            // MeshFilter and the collider that fits the shape, such as a SphereCollider for a
            // sphere.
            g.AddComponent<MeshRenderer>();
            var box = g.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Quad) box.size = new Vector3(1, 1, 0);
            return g;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => alive && enabled && gameObject.alive;
    }

    public sealed class Coroutine
    {
        internal IEnumerator body;
        internal float resumeAt;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines = new List<Coroutine>();

        internal void Call(string method)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine(GetType().Name + "." + method + ": " + e.InnerException); }
                return;
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { body = routine };
            routines.Add(c);
            Advance(c);
            return c;
        }

        public void StopAllCoroutines() => routines.Clear();

        private void Advance(Coroutine c)
        {
            if (!c.body.MoveNext()) { routines.Remove(c); return; }
            // Anything yielded but a WaitForSeconds, a nested coroutine included, waits just one
            // frame here; Unity waits until a yielded coroutine or IEnumerator has finished.
            c.resumeAt = c.body.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }

        internal void RunCoroutines()
        {
            foreach (var c in routines.ToList())
                if (routines.Contains(c) && Time.time >= c.resumeAt) Advance(c);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + TransformVector(p);

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 w = localRotation * Vector3.Scale(localScale, v);
            return parent == null ? w : parent.TransformVector(w);
        }

        public Vector3 InverseTransformPoint(Vector3 p) =>
            InverseTransformVector(p - position);

        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (parent != null) v = parent.InverseTransformVector(v);
            v = Quaternion.Inverse(localRotation) * v;
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == p) return true;
            return false;
        }
    }
}
