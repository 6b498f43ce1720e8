// Stand-in for the Unity engine's core (UnityEngine.CoreModule): objects with Unity's null, GameObjects with
// ordered Transforms and components, the MonoBehaviour life cycle, coroutines, Instantiate and a frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every object not destroyed yet, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string _name = "";

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroys at once: the object compares equal to null from then on.</summary>
        public static void Destroy(Object obj)
        {
            // Unity's Destroy waits until after the current frame's Update loop; this stub removes
            // the object and runs OnDisable and OnDestroy before the next line of the caller runs.
            if (!(obj is null) && !obj.destroyed) obj.DestroyNow();
        }

        /// <summary>
        /// This stub does nothing here; in Unity, the call keeps the object alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T FindAnyObjectByType<T>() where T : Object
            => Live.OfType<T>().FirstOrDefault(o => o is Component c ? c.gameObject.activeInHierarchy
                : !(o is GameObject g) || g.activeInHierarchy);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>
        /// Copies a GameObject's whole hierarchy (or an asset) with its components' fields; references that lead
        /// inside the copied hierarchy are pointed at their copies, as Unity does.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(new Copier.ByReference());
            if (source == null)
            {
                var asset = (Object)Copier.Copy(original, map);
                asset.name = original.name + "(Clone)";
                return (T)asset;
            }
            GameObject copy = source.CloneTree(map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component c) Copier.CopyFields(c, pair.Value, typeof(Component), map);
            copy.name = source.name + "(Clone)";
            // This stub ignores worldPositionStays and keeps the copy's local values. In Unity,
            // passing true keeps the world position when the copy is parented.
            copy.transform.Attach(parent);
            if (copy.activeInHierarchy) copy.ActiveChanged(true);
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }
    }

    /// <summary>Copies field by field, as Unity's serialization does: Objects are remapped, the rest copied by value.</summary>
    internal static class Copier
    {
        internal sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        internal static void CopyFields(object from, object to, Type stopAt, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            // Unity's serialization does not copy plain C# delegate fields. This stub keeps them,
            // and rebinds each listener whose target lies inside the copied hierarchy to that
            // target's copy.
            if (value is Delegate d)
                return Delegate.Combine(d.GetInvocationList().Select(x => x.Target != null && map.TryGetValue(x.Target, out object target)
                    ? Delegate.CreateDelegate(x.GetType(), target, x.Method) : x).ToArray());
            if (!value.GetType().IsValueType && !value.GetType().IsSerializable) return value;
            return Copy(value, map);
        }

        internal static object Copy(object value, Dictionary<object, object> map)
        {
            Type type = value.GetType();
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            object result = FormatterServices.GetUninitializedObject(type);
            if (result is Object o) Object.Live.Add(o);
            if (!type.IsValueType) map[value] = result;
            CopyFields(value, result, null, map);
            return result;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] private Transform _transform;
        [NonSerialized] private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            _transform.gameObject = this;
            this.components.Add(_transform);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) ActiveChanged(!was);
        }

        /// <summary>Runs Awake/OnEnable or OnDisable down the hierarchy after activeInHierarchy changed.</summary>
        internal void ActiveChanged(bool active)
        {
            foreach (Component c in components.ToList())
                if (c is MonoBehaviour b && !c.destroyed) b.HierarchyActive(active);
            foreach (Transform child in _transform.Children.ToList())
                if (child.gameObject._activeSelf) child.gameObject.ActiveChanged(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(_transform is RectTransform))
            {
                var rect = new RectTransform { gameObject = this };
                rect.CopyLinks(_transform);
                components[0] = _transform = rect;
                return rect;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour b) b.HierarchyActive(true);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go._transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Copies this hierarchy without running any life cycle; map gets every original and its copy.</summary>
        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name, _transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy._activeSelf = _activeSelf;
            map[this] = copy;
            map[_transform] = copy._transform;
            foreach (Component c in components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in _transform.Children)
                child.gameObject.CloneTree(map)._transform.Attach(copy._transform);
            return copy;
        }

        internal override void DestroyNow()
        {
            if (activeInHierarchy) ActiveChanged(false);
            foreach (Transform child in _transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyNow();
            _transform.Attach(null);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject _gameObject;

        public GameObject gameObject
        {
            get => _gameObject;
            internal set => _gameObject = value;
        }

        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject?.name;
            set => _gameObject.name = value;
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (this is MonoBehaviour b) b.Destroying();
            _gameObject?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] internal List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        /// <summary>
        /// Unity's Find also follows paths such as "a/b" through nested children. This stub matches
        /// only the name of a direct child.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        /// <summary>
        /// This stub adds parent offsets only. Unity also applies each parent's rotation and scale
        /// when it converts between local and world position.
        /// </summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            Vector3 world = position;
            Attach(p);
            if (worldPositionStays) position = world;
            if (was != gameObject.activeInHierarchy) gameObject.ActiveChanged(!was);
        }

        /// <summary>Moves this transform to the end of p's children without any life cycle.</summary>
        internal void Attach(Transform p)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }

        internal void CopyLinks(Transform from)
        {
            _parent = from._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(from)] = this;
            Children = from.Children;
            foreach (Transform child in Children) child._parent = this;
            localPosition = from.localPosition;
            localEulerAngles = from.localEulerAngles;
            localScale = from.localScale;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 30f);
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && this is MonoBehaviour b) b.EnabledChanged(value);
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        [NonSerialized] private bool _awoken;
        [NonSerialized] internal bool started;
        [NonSerialized] private bool _onEnableCalled;

        internal void HierarchyActive(bool active)
        {
            if (active)
            {
                if (!_awoken)
                {
                    _awoken = true;
                    Call("Awake");
                }
                if (enabled && !destroyed && gameObject.activeInHierarchy) EnabledChanged(true);
            }
            else
            {
                PlayerLoop.StopCoroutines(this, null);
                if (enabled) EnabledChanged(false);
            }
        }

        internal void EnabledChanged(bool on)
        {
            if (on == _onEnableCalled) return;
            _onEnableCalled = on;
            Call(on ? "OnEnable" : "OnDisable");
        }

        internal void Destroying()
        {
            if (_onEnableCalled) EnabledChanged(false);
            PlayerLoop.StopCoroutines(this, null);
            if (_awoken) Call("OnDestroy");
        }

        /// <summary>Calls a life-cycle method of any visibility by name; an exception is logged as Unity does.</summary>
        internal void Call(string method)
        {
            Type type = GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            try
            {
                if (info == null) return;
                if (info.ReturnType == typeof(IEnumerator)) StartCoroutine((IEnumerator)info.Invoke(this, null));
                else info.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>
        /// Unity refuses to start a coroutine on an inactive GameObject and logs an error. This
        /// stub starts it anyway, and it runs its first step at once.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => PlayerLoop.StopCoroutines(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity calls Awake and OnEnable on a new ScriptableObject. This stub only constructs it,
        /// so no life-cycle method runs.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) { Seconds = seconds; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The frame loop (stand-in member): input, then Start and Update of every active behaviour, then coroutines.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<(Coroutine Routine, Func<bool> Ready)> Routines = new List<(Coroutine, Func<bool>)>();

        public static void Run(float seconds, float step = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += step) RunFrame(Math.Min(step, seconds - t));
        }

        public static void RunFrame(float seconds)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            // This stub has no timeScale, so scaled and unscaled time always advance together.
            Time.deltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.time += Time.deltaTime;
            InputSystem.InputSystem.Update();
            List<MonoBehaviour> behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.destroyed || b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                b.Call("Start");
            }
            // Unity also runs FixedUpdate, LateUpdate and its physics and rendering steps each
            // frame. This stub's loop calls only Start, Update and coroutine steps.
            foreach (MonoBehaviour b in behaviours)
                if (!b.destroyed && b.started && b.isActiveAndEnabled) b.Call("Update");
            foreach (var entry in Routines.ToList())
                if (!entry.Routine.Done && entry.Ready()) Step(entry.Routine);
            Routines.RemoveAll(r => r.Routine.Done);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = owner };
            coroutine.Stack.Push(routine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Coroutine only)
        {
            foreach (var entry in Routines)
                if (entry.Routine.Owner == owner && (only == null || only == entry.Routine)) entry.Routine.Done = true;
            if (only != null) only.Done = true;
        }

        private static void Step(Coroutine c)
        {
            Routines.RemoveAll(r => r.Routine == c);
            while (!c.Done)
            {
                bool moved;
                try
                {
                    moved = c.Stack.Peek().MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.Done = true;
                    return;
                }
                if (!moved)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0) c.Done = true;
                    continue;
                }
                object current = c.Stack.Peek().Current;
                if (current is IEnumerator nested)
                {
                    c.Stack.Push(nested);
                    continue;
                }
                float start = Time.time, realStart = Time.unscaledTime;
                int frame = Time.frameCount;
                Func<bool> ready = current is WaitForSeconds w ? () => Time.time - start >= w.Seconds
                    : current is WaitForSecondsRealtime r ? () => Time.unscaledTime - realStart >= r.Seconds
                    : current is Coroutine other ? () => other.Done
                    : (Func<bool>)(() => Time.frameCount > frame);
                Routines.Add((c, ready));
                return;
            }
        }
    }

    public static class Resources
    {
        /// <summary>All loaded objects of the type, inactive ones and those in no hierarchy too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Debug
    {
        /// <summary>
        /// This stub writes to standard output instead of Unity's log, and it has no log types or
        /// stack traces for plain messages.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }
}
