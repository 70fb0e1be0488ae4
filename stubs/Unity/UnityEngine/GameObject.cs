// Stand-in for Unity's scene objects (the Unity engine can't be had here): GameObject, Component,
// Transform, Behaviour and MonoBehaviour, with Awake and OnEnable sent by name, as Unity does, when a
// component is added to an active object and when an inactive object is activated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { Owner = this, name = name };
            _components.Add(c);
            if (activeSelf) c.Activate();
            return c;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            foreach (var c in _components.ToList())
                if (value) c.Activate(); else c.Deactivate();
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
        public void SetParent(Transform p) => parent = p;
    }

    public class Behaviour : Component
    {
        bool _awoken, _enabled;

        internal override void Activate()
        {
            if (!_awoken) { _awoken = true; Send("Awake"); }
            if (!_enabled) { _enabled = true; Send("OnEnable"); }
        }

        internal override void Deactivate()
        {
            if (_enabled) { _enabled = false; Send("OnDisable"); }
        }

        /// <summary>Calls the most derived parameterless method of that name, public or not.</summary>
        internal void Send(string message)
        {
            for (var t = GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour { }
}
