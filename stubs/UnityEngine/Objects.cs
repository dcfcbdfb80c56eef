// Engine stand-in: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour with
// its messages), coroutines with their yield instructions, and the script attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    // Everything alive in the scene, in creation order.
    internal static class Scene
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>();
    }

    public class Object
    {
        private static int s_lastId;
        private readonly int _id = Interlocked.Increment(ref s_lastId);
        private string _name = "";
        private bool _destroying;
        internal bool destroyed;

        /// <summary>
        /// A destroyed object still gives and takes its name here, and for a component this goes
        /// through its GameObject; the engine throws a MissingReferenceException when a destroyed
        /// object's name is read or set.
        /// </summary>
        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _id;

        // Immediate here (the engine defers it to the end of the frame).
        public static void Destroy(Object obj)
        {
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }

            if (obj) obj.DestroyNow();
        }

        internal void DestroyNow()
        {
            if (_destroying || destroyed) return;
            _destroying = true;
            Teardown();
            destroyed = true;
        }

        // What destroying the object does besides marking it; runs once.
        internal virtual void Teardown() { }

        // Objects on active GameObjects only; disabled components are included.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in Scene.Objects)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                found.AddRange(go.components.OfType<T>());
            }

            return found.ToArray();
        }

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null) return !Alive(b);
            if ((object)b == null) return !Alive(a);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => Alive(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => Alive(this) ? $"{name} ({GetType().FullName})" : "null";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;


        public GameObject(string name)
        {
            this.name = name;
            Scene.Objects.Add(this);
            transform = (Transform)Attach(typeof(Transform));
        }

        /// <summary>
        /// The transform stays readable after the GameObject is destroyed; the engine throws a
        /// MissingReferenceException for that access.
        /// </summary>
        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here, both directly and through Component.tag; the
        /// engine throws when a tag is set that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // A destroyed GameObject makes SetActive simply return here; the engine throws a
            // MissingReferenceException instead.
            if (value == _activeSelf || destroyed) return;
            _activeSelf = value;
            RefreshHierarchy();
        }

        // Brings the messages of this object's and its descendants' components up to date.
        internal void RefreshHierarchy()
        {
            foreach (var c in components.ToArray()) c.Refresh();
            foreach (var child in transform.children.ToArray()) child.gameObject.RefreshHierarchy();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // This stub throws InvalidOperationException for a destroyed GameObject; the engine
            // throws a MissingReferenceException there.
            if (destroyed) throw new InvalidOperationException($"Can't add {type.Name} to a destroyed GameObject.");
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null)
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }

            foreach (var requirement in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(requirement.m_Type0) == null)
                    AddComponent(requirement.m_Type0);

            var component = Attach(type);
            component.Refresh();
            return component;
        }

        private Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Scene.Components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        // This object's and its active descendants' components (all descendants with includeInactive).
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children)
                if (includeInactive || child.gameObject.activeInHierarchy)
                    child.gameObject.CollectInChildren(found, includeInactive);
        }

        // Components get OnDisable/OnDestroy first, then the children go, then the object itself.
        internal override void Teardown()
        {
            foreach (var c in components.ToArray())
                if (c != transform) c.DestroyNow();
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            transform.Detach();
            transform.DestroyNow();
            Scene.Objects.Remove(this);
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

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Sends the messages due after the component's or its object's state changed.
        internal virtual void Refresh() { }

        // Calls an engine message by name; only MonoBehaviours receive them.
        internal virtual object Send(string message, object arg = null) => null;

        internal virtual void BeforeDestroy() { }

        internal override void Teardown()
        {
            BeforeDestroy();
            gameObject.components.Remove(this);
            Scene.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        private bool _live; // OnEnable sent and OnDisable not yet

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!destroyed) Refresh();
            }
        }

        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject.activeInHierarchy;

        internal override void Refresh()
        {
            var live = _enabled && gameObject.activeInHierarchy;
            if (live == _live) return;
            _live = live;
            Send(live ? "OnEnable" : "OnDisable");
        }

        internal override void BeforeDestroy()
        {
            if (!_live) return;
            _live = false;
            Send("OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private bool _awoken;
        internal bool started;

        // Awake comes the first time the object is active (even when the behaviour is disabled);
        // an inactive object stops the behaviour's coroutines.
        internal override void Refresh()
        {
            var active = gameObject.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                Send("Awake");
                if (destroyed) return;
            }

            if (!active) StopAllCoroutines();
            base.Refresh();
        }

        internal override void BeforeDestroy()
        {
            base.BeforeDestroy();
            StopAllCoroutines();
            if (_awoken) Send("OnDestroy");
        }

        // Messages are found by name on the runtime type and its bases, public or not; an
        // exception inside one is logged, as the engine does, and does not reach the caller.
        internal override object Send(string message, object arg = null)
        {
            var method = FindMessage(GetType(), message, arg?.GetType());
            if (method == null) return null;
            try
            {
                return method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, arg == null ? null : new[] { arg }, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string name, Type argType)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out var method)) return method;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var signature = argType == null ? Type.EmptyTypes : new[] { argType };
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, flags, null, signature, null);
                return s_messages[(type, name)] = method;
            }
        }

        // The routine runs at once up to its first yield.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }

            var coroutine = new Coroutine(this, routine);
            Coroutine.Running.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }

        public void StopCoroutine(IEnumerator routine) =>
            Coroutine.Running.FirstOrDefault(c => ReferenceEquals(c.owner, this) && ReferenceEquals(c.routine, routine))?.Stop();

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.owner, this)) routine.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Coroutine.Running.Where(c => ReferenceEquals(c.owner, this)).ToList()) c.Stop();
        }
    }

    public class YieldInstruction { }

    // Resumes at the end of the frame, after the cameras rendered.
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Resumes in the coroutine phase of the first later frame whose Time.time reaches the target.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        // Started and not finished or stopped, in start order.
        internal static readonly List<Coroutine> Running = new List<Coroutine>();

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool finished;
        private object _wait;
        private int _waitFrame;
        private EngineHost.Phase _waitPhase;
        private double _resumeTime;
        private List<Coroutine> _waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        // Whether what the routine last yielded lets it go on in this phase of the current frame.
        internal bool IsReady(EngineHost.Phase phase)
        {
            var laterFrame = Time.frameCount > _waitFrame;
            return _wait switch
            {
                Coroutine _ => false, // resumed by that coroutine when it finishes
                WaitForEndOfFrame _ => phase == EngineHost.Phase.EndOfFrame && (laterFrame || _waitPhase < phase),
                WaitForSeconds _ => phase == EngineHost.Phase.Coroutines && laterFrame && Time.timeAsDouble >= _resumeTime,
                _ => phase == EngineHost.Phase.Coroutines && laterFrame, // null and anything else: next frame
            };
        }

        internal void Resume()
        {
            while (!finished)
            {
                bool more;
                try
                {
                    more = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, owner);
                    Stop();
                    return;
                }

                if (finished) return; // stopped from inside the routine
                if (!more)
                {
                    Finish();
                    return;
                }

                var yielded = routine.Current;
                if (yielded is IEnumerator nested) yielded = owner.StartCoroutine(nested);
                if (yielded is Coroutine child)
                {
                    if (child.finished) continue;
                    (child._waiters ??= new List<Coroutine>()).Add(this);
                }

                _wait = yielded;
                _waitFrame = Time.frameCount;
                _waitPhase = EngineHost.phase;
                if (yielded is WaitForSeconds wait) _resumeTime = Time.timeAsDouble + wait.seconds;
                return;
            }
        }

        internal void Stop()
        {
            finished = true;
            Running.Remove(this);
        }

        // Coroutines waiting for this one go on at once; a stopped one releases no waiters.
        private void Finish()
        {
            Stop();
            if (_waiters == null) return;
            foreach (var waiter in _waiters)
                if (!waiter.finished) waiter.Resume();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    // AddComponent adds the required components first when they are missing.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }
}
