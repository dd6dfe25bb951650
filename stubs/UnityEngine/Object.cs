// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform and the frame loop). It is not the engine: it keeps only the
// rules the game's scripts rely on.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object _a, Object _b)
        {
            bool aNull = _a is null || _a.destroyed;
            bool bNull = _b is null || _b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(_a, _b);
        }

        public static bool operator !=(Object _a, Object _b)
        {
            return !(_a == _b);
        }

        /// <summary>
        /// Equals compares references only, so a destroyed object is not Equals(null) here. In the
        /// engine, Equals follows the same destroyed-is-null rule as ==.
        /// </summary>
        public override bool Equals(object _other)
        {
            return ReferenceEquals(this, _other);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public static implicit operator bool(Object _o)
        {
            return _o != null;
        }

        public static void DestroyImmediate(Object _o)
        {
            if (_o == null)
            {
                return;
            }
            _o.OnDestroyed();
            _o.destroyed = true;
        }

        /// <summary>
        /// This destroys at once, while the engine waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object _o)
        {
            DestroyImmediate(_o);
        }

        internal virtual void OnDestroyed()
        {
        }

        public override string ToString()
        {
            return name;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public string tag = "Untagged";
        public int layer;

        public GameObject(string _name)
        {
            name = _name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only sets the flag, while the engine also sends OnEnable or OnDisable to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool _value)
        {
            active = _value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // The component joins the object first, then Awake runs, as in the engine.
        public Component AddComponent(Type _type)
        {
            Component component = (Component)Activator.CreateInstance(_type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.live.Add(behaviour);
                EngineLoop.Send(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found && component)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool _includeInactive = false)
        {
            List<T> found = new List<T>();
            collect(this, found, _includeInactive);
            return found.ToArray();
        }

        static void collect<T>(GameObject _go, List<T> _found, bool _includeInactive)
        {
            if (!_includeInactive && !_go.activeSelf)
            {
                return;
            }
            foreach (Component component in _go.components)
            {
                if (component is T item && component)
                {
                    _found.Add(item);
                }
            }
            foreach (Transform child in _go.transform.children.ToArray())
            {
                collect(child.gameObject, _found, _includeInactive);
            }
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                DestroyImmediate(child.gameObject);
            }
            foreach (Component component in components.ToArray())
            {
                DestroyImmediate(component);
            }
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool _includeInactive = false)
        {
            return gameObject.GetComponentsInChildren<T>(_includeInactive);
        }

        internal override void OnDestroyed()
        {
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // DestroyImmediate runs OnDestroy, as in the engine.
        internal override void OnDestroyed()
        {
            EngineLoop.live.Remove(this);
            EngineLoop.Send(this, "OnDestroy");
            base.OnDestroyed();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition;
        public Vector3 localEulerAngles;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public void SetParent(Transform _parent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = _parent;
            _parent?.children.Add(this);
        }

        /// <summary>
        /// This matches only the direct children's names, while the engine also accepts a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string _name)
        {
            return children.Find(_child => _child.name == _name);
        }
    }

    /// <summary>
    /// The engine's frame loop: the host calls Tick once a frame, which sets Time.deltaTime and
    /// runs Update on every live, enabled behaviour of an active object.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        /// <summary>
        /// Only Update is sent, so Start, OnEnable, LateUpdate and FixedUpdate never run, unlike in
        /// the engine.
        /// </summary>
        public static void Tick(float _deltaTime)
        {
            Time.deltaTime = _deltaTime;
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    Send(behaviour, "Update");
                }
            }
        }

        /// <summary>Destroys every object with a live behaviour, as loading a new scene would.</summary>
        public static void Reset()
        {
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                Object.DestroyImmediate(behaviour.gameObject);
            }
        }

        internal static void Send(MonoBehaviour _behaviour, string _message)
        {
            for (Type type = _behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(_message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(_behaviour, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return;
                }
            }
        }
    }
}
