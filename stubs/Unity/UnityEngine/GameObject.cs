// Stand-in for Unity's scene objects and its frame loop (the Unity engine can't be had here):
// GameObject, Component, Transform, Behaviour and MonoBehaviour with the lifecycle messages
// (Awake, OnEnable, Start, Update, OnDisable, OnDestroy, OnApplicationQuit) called by name, as
// Unity does, coroutines, Invoke, and PlayerLoop, which runs frames until Application.Quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        /// <summary>
        /// Destruction happens at once in this stub. Unity delays the actual destruction until
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => PlayerLoop.Destroy(obj);
        public static void DestroyImmediate(Object obj) => PlayerLoop.Destroy(obj);
        /// <summary>
        /// Only a null reference converts to false here. In Unity, a destroyed object also converts
        /// to false.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _activeSelf = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        /// <summary>Components named by [RequireComponent] are added first when missing, as Unity does.</summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (!Components.Any(x => r.m_Type0.IsInstanceOfType(x))) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType);
            c.Owner = this;
            c.name = name;
            Components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoop.Register(mb);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) ActiveChanged(activeInHierarchy);
        }

        internal void ActiveChanged(bool active)
        {
            foreach (var c in Components.ToList())
                if (active) c.Activate(); else c.Deactivate();
            foreach (var child in PlayerLoop.ChildrenOf(transform))
                if (child.gameObject._activeSelf) child.gameObject.ActiveChanged(active);
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public T GetComponent<T>() where T : class => Owner.GetComponent<T>();
        internal virtual void Activate() { }
        internal virtual void Deactivate() { }
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        /// <summary>
        /// worldPositionStays is ignored because this Transform has no position. Unity keeps the
        /// world position when it is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            bool was = gameObject.activeInHierarchy;
            parent = p;
            if (was != gameObject.activeInHierarchy) gameObject.ActiveChanged(gameObject.activeInHierarchy);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool Awoken, Started, Enabled, Destroyed;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject.activeInHierarchy) { if (value) Activate(); else Deactivate(); }
            }
        }


        internal override void Activate()
        {
            if (!Awoken) { Awoken = true; Send("Awake"); }
            if (_enabled && !Enabled && !Destroyed) { Enabled = true; Send("OnEnable"); }
        }

        internal override void Deactivate()
        {
            if (Enabled) { Enabled = false; Send("OnDisable"); }
        }

        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Routines = new List<Coroutine>();
        internal readonly List<(double at, string method)> Invokes = new List<(double, string)>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            Routines.Add(c);
            c.Advance();
            return c;
        }

        /// <summary>
        /// The delay is counted in real time since startup. Unity's Invoke follows scaled game
        /// time, so Time.timeScale affects it there.
        /// </summary>
        public void Invoke(string methodName, float time) => Invokes.Add((Time.realtimeSinceStartupAsDouble + time, methodName));
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly double Until;
        public WaitForSecondsRealtime(float time) { Until = Time.realtimeSinceStartupAsDouble + time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal bool Done => _stack.Count == 0;
        internal Coroutine(IEnumerator routine) => _stack.Push(routine);

        /// <summary>Runs the routine to its next yield.</summary>
        internal void Advance()
        {
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                Waiting = top.Current;
                if (Waiting is IEnumerator nested) { _stack.Push(nested); continue; }
                return;
            }
        }

        /// <summary>True when the routine may go on in this phase of the frame.</summary>
        internal bool Ready(bool endOfFrame) => Waiting switch
        {
            WaitForEndOfFrame => endOfFrame,
            WaitForSecondsRealtime w => !endOfFrame && Time.realtimeSinceStartupAsDouble >= w.Until,
            Coroutine c => !endOfFrame && c.Done,
            _ => !endOfFrame,
        };
    }

    /// <summary>The engine's frame loop.</summary>
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        /// <summary>Runs once per frame after the Update messages (UI scheduling, input feeds).</summary>

        internal static void Register(MonoBehaviour mb) => Behaviours.Add(mb);

        internal static IEnumerable<Transform> ChildrenOf(Transform t) =>
            Behaviours.Select(b => b.gameObject).Distinct().Select(g => g.transform).Where(x => x.parent == t);

        internal static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in ChildrenOf(go.transform).ToList()) Destroy(child.gameObject);
                foreach (var c in go.Components.OfType<Behaviour>()) Destroy(c);
            }
            else if (obj is Behaviour b && !b.Destroyed)
            {
                b.Deactivate();
                b.Destroyed = true;
                if (b.Awoken) b.Send("OnDestroy");
                if (b is MonoBehaviour mb) Behaviours.Remove(mb);
            }
        }

        /// <summary>One frame: Start, Update, coroutines and Invoke, then end-of-frame coroutines.</summary>
        public static void RunFrame()
        {
            Time.BeginFrame();
            InputSystem.InputSystem.Update();
            foreach (var b in Behaviours.ToList())
            {
                if (!b.Enabled || b.Destroyed) continue;
                if (!b.Started) { b.Started = true; b.Send("Start"); }
            }
            foreach (var b in Behaviours.ToList())
            {
                if (!b.Enabled || b.Destroyed) continue;
                b.Send("Update");
                foreach (var inv in b.Invokes.Where(i => i.at <= Time.realtimeSinceStartupAsDouble).ToList())
                {
                    b.Invokes.Remove(inv);
                    var m = b.GetType().GetMethod(inv.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    m?.Invoke(b, null);
                }
                Resume(b, endOfFrame: false);
            }
            UIElements.UIToolkitLoop.Update();
            foreach (var b in Behaviours.ToList()) Resume(b, endOfFrame: true);
        }

        static void Resume(MonoBehaviour b, bool endOfFrame)
        {
            foreach (var c in b.Routines.ToList())
            {
                if (c.Ready(endOfFrame)) c.Advance();
                if (c.Done) b.Routines.Remove(c);
            }
        }

        /// <summary>
        /// Runs frames until Application.Quit, paced by Application.targetFrameRate (60 when unset,
        /// unpaced in batch mode), then sends OnApplicationQuit, writes PlayerPrefs and destroys every object.
        /// Returns the exit code given to Quit.
        /// </summary>
        public static int Run()
        {
            while (Application.QuitCode == null)
            {
                var start = Time.realtimeSinceStartupAsDouble;
                RunFrame();
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : Application.isBatchMode ? 0 : 60;
                if (fps > 0)
                {
                    var left = 1.0 / fps - (Time.realtimeSinceStartupAsDouble - start);
                    if (left > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(left));
                }
            }
            foreach (var b in Behaviours.ToList()) b.Send("OnApplicationQuit");
            PlayerPrefs.SaveIfUsed();
            foreach (var b in Behaviours.ToList()) Destroy(b.gameObject);
            return Application.QuitCode.Value;
        }
    }
}
