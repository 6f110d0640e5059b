// Plain stand-in for the game engine's runtime (assembly UnityEngine), not the engine: only the
// types and members that this project calls, with the behaviour its scripts rely on. The host
// program builds the scene, registers prefabs with Resources.Add and calls MonoBehaviour.RunFrame()
// once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> pendingDestroy = new List<Object>();
        [NonSerialized] bool destroyed;
        public string name;

        static bool Alive(Object o) => (object)o != null && !o.destroyed;

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) pendingDestroy.Add(obj);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored here, so no asset check runs, unlike Unity, which
        /// refuses to destroy assets unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj) obj.DestroyNow();
        }

        /// <summary>The stand-in loads no other scene, so every object already outlives a load.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        internal static void FlushDestroys()
        {
            var list = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var o in list)
                if (o) o.DestroyNow();
        }

        /// <summary>
        /// Clones a GameObject with its children and components, as a scene load does: each new
        /// component gets the public and engine fields of its original, with references into the
        /// original tree pointed at the clone's own parts. Awake runs on the clone when it is active.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Only a GameObject can be passed here; a component fails the cast, whereas Unity
            // clones the component's object and returns the copied component.
            var clone = ((GameObject)(Object)original).CloneTree(map);
            foreach (var pair in map.Where(p => p.Key is Component).ToList())
                for (var t = pair.Key.GetType(); t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || t.Assembly == typeof(Object).Assembly) && !f.IsDefined(typeof(NonSerializedAttribute), false))
                            f.SetValue(pair.Value, Remap(f.GetValue(pair.Key), map));
            clone.name = original.name + "(Clone)";
            // Only Awake runs on the clone; Unity would also call OnEnable.
            if (clone.activeInHierarchy) clone.AwakeTree();
            return (T)(Object)clone;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out var mapped)) return mapped;
            if (value is Events.UnityEventBase e) return e.CloneFor(map);
            if (!(value is IList list) || !value.GetType().IsGenericType) return value;
            var copy = (IList)Activator.CreateInstance(value.GetType());
            foreach (var item in list) copy.Add(Remap(item, map));
            return copy;
        }
    }

    public class GameObject : Object
    {
        static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, true)
        {
        }

        GameObject(string name, bool withTransform)
        {
            this.name = name;
            all.Add(this);
            if (withTransform) AddComponent<Transform>();
        }

        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];

        public void SetActive(bool value)
        {
            activeSelf = value;
            // Only Awake is sent; Unity also calls OnEnable or OnDisable when the object's active
            // state changes.
            if (activeInHierarchy) AwakeTree();
        }

        /// <summary>
        /// The whole name is compared, so a "parent/child" path finds nothing here, whereas Unity's
        /// GameObject.Find follows such a path.
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            // Inactive objects are searched too, unlike Unity's default, which returns only
            // components found on active objects.
            return own != null ? own : transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }

        /// <summary>Adds a component; a RectTransform becomes the object's transform, and a behaviour wakes at once when the object is active.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { go = this };
            if (c is Transform t && components.Count > 0)
            {
                t.Adopt(transform);
                components[0] = t;
                return c;
            }
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.all.Add(b);
                if (activeInHierarchy) b.Wake();
            }
            return c;
        }

        internal void AwakeTree()
        {
            foreach (var b in components.OfType<MonoBehaviour>().ToList()) b.Wake();
            foreach (var child in transform.children.ToList())
                if (child.gameObject.activeSelf) child.gameObject.AwakeTree();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name, false) { activeSelf = activeSelf };
            map[this] = clone;
            foreach (var c in components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = clone;
                clone.components.Add(copy);
                if (copy is MonoBehaviour b) MonoBehaviour.all.Add(b);
                map[c] = copy;
            }
            foreach (var child in transform.children)
                child.gameObject.CloneTree(map).transform.SetParent(clone.transform, false);
            return clone;
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            transform.SetParent(null, false);
            all.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();

        internal override void DestroyNow()
        {
            if (this is MonoBehaviour b)
            {
                if (b.awoken) b.Send("OnDestroy");
                MonoBehaviour.all.Remove(b);
            }
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        [NonSerialized] Transform _parent;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored because this Transform keeps no position or rotation, and
        /// localScale is left unchanged.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }

        /// <summary>Finds a descendant by a path of names such as "a/b/c".</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var n in path.Split('/'))
                t = t?.children.FirstOrDefault(c => c.gameObject.name == n);
            return t;
        }

        public Transform FindChild(string name) => Find(name);

        internal void Adopt(Transform old)
        {
            old._parent?.children.Insert(old._parent.children.IndexOf(old), this);
            old._parent?.children.Remove(old);
            _parent = old._parent;
            children = old.children;
            foreach (var c in children) c._parent = this;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, pivot, sizeDelta;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        [NonSerialized] internal bool awoken;
        [NonSerialized] bool started;

        bool Running => this && enabled && awoken && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Send("Awake");
        }

        /// <summary>Calls the behaviour's own message method of that name, as the engine does; an exception is logged.</summary>
        internal void Send(string message)
        {
            var m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                m?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>Runs the routine at once up to its first yield, then a step each frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            c.Step();
            if (!c.done) routines.Add(c);
            return c;
        }

        /// <summary>One frame: Start once, Update, the coroutines, then the deferred destroys.</summary>
        public static void RunFrame()
        {
            foreach (var b in all.ToList())
                if (b.Running && !b.started)
                {
                    b.started = true;
                    b.Send("Start");
                }
            foreach (var b in all.ToList())
                if (b.Running) b.Send("Update");
            foreach (var c in routines.ToList()) c.Tick();
            routines.RemoveAll(c => c.done);
            FlushDestroys();
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;

        public WaitForSeconds(float seconds)
        {
            // The deadline is fixed on real time when the object is built. Unity counts scaled
            // game time from the moment of the yield.
            until = Time.realtimeSinceStartup + seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly IEnumerator body;
        internal bool done;
        object wait;

        internal Coroutine(MonoBehaviour owner, IEnumerator body)
        {
            this.owner = owner;
            this.body = body;
        }

        internal void Step()
        {
            try
            {
                if (body.MoveNext()) wait = body.Current;
                else done = true;
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
            }
        }

        internal void Tick()
        {
            // Only a destroyed owner ends the routine here; Unity also stops a behaviour's
            // coroutines when its object is deactivated.
            if (!owner) done = true;
            if (done) return;
            bool waiting = wait is WaitForSeconds w ? Time.realtimeSinceStartup < w.until
                : wait is Coroutine c ? !c.done
                : wait is WWW www && !www.isDone;
            if (!waiting) Step();
        }
    }
}
