// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour), its message loop, coroutines and Instantiate/Destroy rules, written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        private readonly int _instanceId = ++s_nextId;
        private string _name = "";
        internal bool _destroyed;

        public Object() { s_live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;
        public override int GetHashCode() => _instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null)) return !Alive(b);
            if (ReferenceEquals(b, null)) return !Alive(a);
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) EngineLoop.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity accepts only a root GameObject or a component on one here and otherwise warns
            // and keeps nothing, while this stub marks the root of whatever hierarchy the target
            // sits in as persistent.
            if (go != null) go.transform.root.gameObject._persistent = true;
        }

        internal virtual void OnDestroyedByEngine() { _destroyed = true; s_live.Remove(this); }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, false, Tuple.Create(position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, true, Tuple.Create(position, rotation));
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type)
        {
            // Only live objects that are active in the hierarchy (components also enabled when they are Behaviours).
            return s_live.Where(o => Alive(o) && type.IsInstanceOfType(o) && IsFindable(o)).ToArray();
        }

        private static bool IsFindable(Object o)
        {
            if (o is GameObject go) return go.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy
                && (!(c is Behaviour b) || b.enabled);
            return true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity sends Awake and OnEnable to a new ScriptableObject, but this stub only constructs
        /// it and runs no message on it.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _persistent;
        private readonly Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any integer is stored here, while Unity requires a layer in the range 0 to 31 and
        /// reports anything else as an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as a tag here, while Unity throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; t != null; t = t._parent)
                    if (!t.gameObject._activeSelf) return false;
                return !_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = EngineLoop.SnapshotActive(this);
            _activeSelf = value;
            EngineLoop.ApplyActivationChanges(before);
        }

        private void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: not a component type: " + componentType);
            if (componentType == typeof(Transform)) return _transform;
            // RequireComponent and DisallowMultipleComponent attributes are not read here, so no
            // required components are added and duplicates are allowed, unlike Unity.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            c.OnAddedByEngine();
            if (activeInHierarchy) EngineLoop.Activate(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !component.Equals(null); }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => _components.Where(c => Alive(c) && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            Collect(_transform, type, includeInactive, result);
            return result.ToArray();
        }
        private static void Collect(Transform t, Type type, bool includeInactive, List<Component> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.gameObject.GetComponents(type));
            foreach (Transform child in t._children.ToArray()) Collect(child, type, includeInactive, result);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => GetComponentsInParent(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            for (Transform t = _transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.GetComponents(type));
            return result.ToArray();
        }

        /// <summary>
        /// The name is compared whole, so a path such as "Parent/Child" finds nothing here, while
        /// Unity walks a name containing '/' as a hierarchy path.
        /// </summary>
        public static GameObject Find(string name)
            => s_live.OfType<GameObject>().FirstOrDefault(g => Alive(g) && g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);
        internal virtual void OnAddedByEngine() { }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => _gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => _gameObject.GetComponentsInParent(type, includeInactive);
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        /// <summary>
        /// A root transform always reports 0 here, while Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent != null ? _parent._children.IndexOf(this) : 0;
        public bool hasChanged { get; set; }

        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent != null ? _parent.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent != null ? _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition) : _localPosition;
            set => localPosition = _parent != null ? _parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _localRotation : _localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = _localScale;
                for (Transform p = _parent; p != null; p = p._parent) s = Vector3.Scale(s, p._localScale);
                return s;
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Translate(Vector3 t, Space space = Space.Self) => position += space == Space.Self ? TransformDirection(t) : t;
        public void Rotate(Vector3 euler, Space space = Space.Self)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (space == Space.Self) localRotation = _localRotation * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void LookAt(Transform target) => LookAt(target.position);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        public Transform Find(string n)
        {
            string[] parts = n.Split('/');
            Transform current = this;
            foreach (string part in parts)
            {
                current = current._children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, null) || p._destroyed) p = null;
            if (p == _parent) return;
            if (p != null && p.IsChildOf(this)) throw new InvalidOperationException("SetParent would make a cycle");
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var before = EngineLoop.SnapshotActive(gameObject);
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (p != null)
                {
                    Vector3 ps = p.lossyScale;
                    localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
                else localScale = ws;
            }
            EngineLoop.ApplyActivationChanges(before);
        }
        private static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? a : a / b;

        public void DetachChildren() { foreach (Transform c in _children.ToArray()) c.SetParent(null, true); }
        internal void CopyLocalPose(Transform src) { _localPosition = src._localPosition; _localRotation = src._localRotation; _localScale = src._localScale; }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled;
                _enabled = value;
                EngineLoop.EnabledChanged(this, was);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        internal int LastStepFrame = -1;
        internal float WaitUntil = -1f;
        internal bool WaitRealtime;
        internal Coroutine WaitFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }

        // Runs the routine until it yields something that makes it wait, or until it has finished.
        internal void Step()
        {
            LastStepFrame = Time.frameCount;
            while (!Done)
            {
                if (Stack.Count == 0) { Done = true; return; }
                IEnumerator top = Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Done = true; return; }
                if (!more) { Stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: return;
                    case WaitForSeconds w: WaitUntil = Time.time + w.Seconds; WaitRealtime = false; return;
                    case WaitForSecondsRealtime w: WaitUntil = Time.unscaledTime + w.Seconds; WaitRealtime = true; return;
                    case Coroutine c: if (!c.Done) { WaitFor = c; return; } continue;
                    case IEnumerator nested: Stack.Push(nested); continue;
                    // Any other yielded value, such as WaitForEndOfFrame or WaitForFixedUpdate,
                    // resumes on the next frame's coroutine pass here, while Unity resumes
                    // WaitForEndOfFrame later in the same frame and WaitForFixedUpdate after a
                    // physics step.
                    default: return;
                }
            }
        }

        internal bool Ready()
        {
            if (WaitFor != null) { if (!WaitFor.Done) return false; WaitFor = null; }
            if (WaitUntil >= 0f)
            {
                if ((WaitRealtime ? Time.unscaledTime : Time.time) < WaitUntil) return false;
                WaitUntil = -1f;
            }
            return true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _startQueued;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            _coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Done = true; _coroutines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (Coroutine c in _coroutines) c.Done = true; _coroutines.Clear(); }
        /// <summary>
        /// Invoke runs as a coroutine in this stub, so StopAllCoroutines or deactivation cancels it
        /// and it cannot start on an inactive GameObject, while in Unity only CancelInvoke stops an
        /// Invoke.
        /// </summary>
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));
        private IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            EngineLoop.SendMessage(this, methodName);
        }
    }

    /// The engine's frame loop and lifecycle bookkeeping; the host drives it one frame at a time.
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<(Object obj, float when)> s_pendingDestroy = new List<(Object, float)>();
        public const float FrameSeconds = 1f / 60f;

        /// Runs one frame: time, Start, Update, coroutines, LateUpdate, OnGUI, then due destructions.
        public static void RunFrame()
        {
            // Every frame lasts exactly FrameSeconds of unscaled time, and no FixedUpdate message
            // is sent at any point, unlike Unity's player loop, which runs FixedUpdate in
            // fixedDeltaTime steps.
            Time.Advance(FrameSeconds);
            Input.BeginFrame();
            List<MonoBehaviour> behaviours = LiveBehaviours();
            foreach (MonoBehaviour b in behaviours)
                if (Object.Alive(b) && b._awoken && !b._started && b.isActiveAndEnabled) { b._started = true; RunStart(b); }
            foreach (MonoBehaviour b in behaviours) if (Ready(b)) SendMessage(b, "Update");
            foreach (MonoBehaviour b in behaviours)
            {
                if (!Object.Alive(b) || !b.gameObject.activeInHierarchy) continue;
                // A routine that already ran this frame (started during it) waits for the next one.
                foreach (Coroutine c in b._coroutines.ToArray())
                {
                    if (c.Done || c.LastStepFrame == Time.frameCount || !c.Ready()) continue;
                    c.Step();
                }
                b._coroutines.RemoveAll(c => c.Done);
            }
            foreach (MonoBehaviour b in behaviours) if (Ready(b)) SendMessage(b, "LateUpdate");
            GUI.BeginFrame();
            foreach (MonoBehaviour b in behaviours) if (Ready(b)) SendMessage(b, "OnGUI");
            GUI.EndFrame();
            Input.EndFrame();
            FlushDestroyed();
        }

        private static bool Ready(MonoBehaviour b) => Object.Alive(b) && b.isActiveAndEnabled && b._started;

        private static List<MonoBehaviour> LiveBehaviours()
            => Object.s_live.OfType<MonoBehaviour>().Where(b => Object.Alive(b) && b.gameObject != null).ToList();

        private static void RunStart(MonoBehaviour b)
        {
            MethodInfo m = FindMessage(b.GetType(), "Start");
            if (m == null) return;
            object result = Invoke(b, m);
            if (result is IEnumerator routine) b.StartCoroutine(routine);
        }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // Only methods without parameters are found, so a message method declared with
                    // arguments is never called.
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                s_messages[(type, name)] = found;
                return found;
            }
        }

        internal static object SendMessage(MonoBehaviour b, string name)
        {
            MethodInfo m = FindMessage(b.GetType(), name);
            return m == null ? null : Invoke(b, m);
        }

        private static object Invoke(MonoBehaviour b, MethodInfo m)
        {
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // Awake (once) and OnEnable for a component whose GameObject is active in the hierarchy.
        internal static void Activate(Component c)
        {
            if (c is AudioSource source && source.enabled) source.OnBecameActiveByEngine();
            if (!(c is MonoBehaviour b) || !Object.Alive(b)) return;
            if (!b._awoken) { b._awoken = true; SendMessage(b, "Awake"); }
            if (Object.Alive(b) && b._enabled && b.gameObject.activeInHierarchy) SendMessage(b, "OnEnable");
        }

        private static void Deactivate(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            b.StopAllCoroutines();
            if (b._awoken && b._enabled) SendMessage(b, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b, bool wasActiveAndEnabled)
        {
            if (b is AudioSource source && b.isActiveAndEnabled && !wasActiveAndEnabled) source.OnBecameActiveByEngine();
            if (!(b is MonoBehaviour mb) || !mb.gameObject.activeInHierarchy) return;
            if (b.isActiveAndEnabled && !wasActiveAndEnabled)
            {
                if (!mb._awoken) { mb._awoken = true; SendMessage(mb, "Awake"); }
                SendMessage(mb, "OnEnable");
            }
            else if (!b.isActiveAndEnabled && wasActiveAndEnabled && mb._awoken) SendMessage(mb, "OnDisable");
        }

        internal static List<(GameObject go, bool active)> SnapshotActive(GameObject root)
        {
            var list = new List<(GameObject, bool)>();
            Walk(root.transform, t => list.Add((t.gameObject, t.gameObject.activeInHierarchy)));
            return list;
        }

        internal static void ApplyActivationChanges(List<(GameObject go, bool active)> before)
        {
            foreach (var (go, was) in before)
            {
                if (!Object.Alive(go)) continue;
                bool now = go.activeInHierarchy;
                if (now == was) continue;
                foreach (Component c in go._components.ToArray())
                {
                    if (!Object.Alive(c)) continue;
                    if (now) Activate(c); else Deactivate(c);
                }
            }
        }

        private static void Walk(Transform t, Action<Transform> visit)
        {
            visit(t);
            foreach (Transform child in t._children.ToArray()) Walk(child, visit);
        }

        internal static void ScheduleDestroy(Object obj, float when)
        {
            if (!s_pendingDestroy.Any(p => ReferenceEquals(p.obj, obj) && p.when <= when)) s_pendingDestroy.Add((obj, when));
        }

        /// Destroys what is due, as Unity does at the end of a frame.
        private static void FlushDestroyed()
        {
            var due = s_pendingDestroy.Where(p => p.when <= Time.time).ToList();
            s_pendingDestroy.RemoveAll(p => due.Contains(p));
            foreach (var (obj, _) in due) if (Object.Alive(obj)) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    var all = new List<Transform>();
                    Walk(go.transform, all.Add);
                    bool active = go.activeInHierarchy;
                    foreach (Transform t in all)
                        foreach (Component c in t.gameObject._components.ToArray())
                            if (active && Object.Alive(c)) Deactivate(c);
                    foreach (Transform t in all)
                        foreach (Component c in t.gameObject._components.ToArray())
                            DestroyComponent(c);
                    go.transform._parent?._children.Remove(go.transform);
                    go.transform._parent = null;
                    foreach (Transform t in all) t.gameObject.OnDestroyedByEngine();
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component comp:
                    if (comp.gameObject != null && comp.gameObject.activeInHierarchy) Deactivate(comp);
                    DestroyComponent(comp);
                    comp.gameObject?._components.Remove(comp);
                    break;
                default:
                    obj.OnDestroyedByEngine();
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (!Object.Alive(c)) return;
            if (c is MonoBehaviour b) { b.StopAllCoroutines(); if (b._awoken) SendMessage(b, "OnDestroy"); }
            c.OnDestroyedByEngine();
        }

        /// Unloads the scene: every root GameObject not kept by DontDestroyOnLoad is destroyed at once.
        public static void UnloadScene()
        {
            foreach (GameObject go in Object.s_live.OfType<GameObject>().Where(g => Object.Alive(g) && g.transform.parent == null && !g._persistent).ToList())
                if (Object.Alive(go)) DestroyNow(go);
        }

        /// Destroys every live GameObject (the game closing): OnDisable/OnDestroy run on each.
        public static void Shutdown()
        {
            foreach (GameObject go in Object.s_live.OfType<GameObject>().Where(g => Object.Alive(g) && g.transform.parent == null).ToList())
                if (Object.Alive(go)) DestroyNow(go);
            s_pendingDestroy.Clear();
        }
    }

    /// Instantiate: copies a hierarchy (or a plain object) with only what Unity serializes.
    internal static class Cloner
    {
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, Tuple<Vector3, Quaternion> pose)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject srcRoot = original is GameObject g ? g : ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                GameObject copy = CopyHierarchy(srcRoot, map);
                copy.name = srcRoot.name + "(Clone)";
                foreach (var pair in map.ToList()) if (pair.Key is Component sc) CopyFields(sc, pair.Value, map);
                copy._activeSelf = srcRoot._activeSelf;
                Transform t = copy.transform;
                if (pose != null)
                {
                    if (parent != null) { t._parent = parent; parent._children.Add(t); }
                    t.position = pose.Item1; t.rotation = pose.Item2;
                }
                else if (parent != null)
                {
                    if (worldStays)
                    {
                        t._parent = parent; parent._children.Add(t);
                        t.position = srcRoot.transform.position; t.rotation = srcRoot.transform.rotation;
                    }
                    else { t._parent = parent; parent._children.Add(t); }
                }
                else
                {
                    t.position = srcRoot.transform.position; t.rotation = srcRoot.transform.rotation;
                }
                EngineLoop.ApplyActivationChanges(AllInactiveSnapshot(copy));
                return original is GameObject ? copy : map[original];
            }
            Object plain = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, plain, new Dictionary<Object, Object>());
            plain.name = original.name + "(Clone)";
            return plain;
        }

        private static List<(GameObject, bool)> AllInactiveSnapshot(GameObject root)
        {
            var list = EngineLoop.SnapshotActive(root);
            return list.Select(p => (p.Item1, false)).ToList();
        }

        private static GameObject CopyHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            copy._activeSelf = false; // set after the whole copy exists, so no message runs half-way
            map[src] = copy;
            map[src.transform] = copy.transform;
            copy.transform.CopyLocalPose(src.transform);
            foreach (Component c in src._components)
            {
                if (c is Transform || !Object.Alive(c)) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc._gameObject = copy;
                copy._components.Add(cc);
                if (c is Behaviour b) ((Behaviour)cc)._enabled = b._enabled;
                map[c] = cc;
            }
            foreach (Transform child in src.transform._children)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy._activeSelf = child.gameObject._activeSelf;
                childCopy.transform._parent = copy.transform;
                copy.transform._children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                    || t == typeof(Transform) || t == typeof(GameObject) || t == typeof(ScriptableObject)) continue;
                foreach (FieldInfo f in t.GetFields(AllInstance))
                {
                    // Engine components keep their native state on copy; scripts keep only serialized fields.
                    if (!engineType && !IsSerialized(f)) continue;
                    if (engineType && f.IsInitOnly) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, engineType));
                }
            }
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (!f.IsPublic && !Attribute.IsDefined(f, typeof(SerializeField))) return false;
            return IsSerializableType(f.FieldType);
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.Assembly == typeof(Object).Assembly && (t.IsValueType || t.IsSerializable)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && !IsList(t.GetElementType()) && IsSerializableType(t.GetElementType());
            if (IsList(t)) { Type e = t.GetGenericArguments()[0]; return !e.IsArray && !IsList(e) && IsSerializableType(e); }
            if (t.IsGenericType || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t) || t == typeof(object)) return false;
            return t.IsSerializable;
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        private static object CopyValue(object value, Type declared, Dictionary<Object, Object> map, bool engineType)
        {
            // A null field stays null in the copy, while Unity's serializer cannot store null for
            // a plain serializable class and gives the clone a new default instance in that field.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (value is Array arr)
            {
                Type e = t.GetElementType();
                Array copy = Array.CreateInstance(e, arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), e, map, engineType), i);
                return copy;
            }
            if (IsList(t))
            {
                var list = (IList)Activator.CreateInstance(t);
                Type e = t.GetGenericArguments()[0];
                foreach (object item in (IList)value) list.Add(CopyValue(item, e, map, engineType));
                return list;
            }
            if (engineType && !t.IsValueType && t.Assembly != typeof(Object).Assembly) return value;
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly && !t.IsSerializable) return value;
            // The copy takes the runtime type of the value, so a subclass instance stays a
            // subclass, while Unity serializes a field by its declared type unless
            // SerializeReference is used.
            object dst = t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true);
            for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (FieldInfo f in bt.GetFields(AllInstance))
                {
                    if (f.IsStatic) continue;
                    if (!(engineType || t.Assembly == typeof(Object).Assembly) && !IsSerialized(f)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(value), f.FieldType, map, engineType));
                }
            return dst;
        }
    }

    public static class Time
    {
        private static float s_time, s_unscaled, s_delta, s_unscaledDelta;
        private static int s_frame;
        public static float time => s_time;
        public static float unscaledTime => s_unscaled;
        public static float deltaTime => s_delta;
        public static float unscaledDeltaTime => s_unscaledDelta;
        /// <summary>
        /// Unity averages this value over recent frames, while this stub returns the current
        /// frame's deltaTime unchanged.
        /// </summary>
        public static float smoothDeltaTime => s_delta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Unity advances fixedTime in fixedDeltaTime steps, while this stub returns the scaled
        /// frame time.
        /// </summary>
        public static float fixedTime => s_time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_frame;
        /// <summary>
        /// Unity reads the real clock here, while this stub returns the sum of the simulated
        /// unscaled frame lengths, so it advances only when RunFrame is called.
        /// </summary>
        public static float realtimeSinceStartup => s_unscaled;
        /// <summary>
        /// Unity resets this on every scene load, but this stub returns the scaled total time, and
        /// UnloadScene does not reset it.
        /// </summary>
        public static float timeSinceLevelLoad => s_time;

        internal static void Advance(float seconds)
        {
            s_frame++;
            s_unscaledDelta = seconds;
            s_delta = seconds * timeScale;
            s_unscaled += seconds;
            s_time += s_delta;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Unity starts with the cursor unlocked and visible, while this stub starts with it locked
        /// and hidden.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's width and height are read-only and follow the real window, while in this stub
        /// they are plain settable values starting at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to the console with a fixed prefix, not to a Unity log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Error  : Unity Log] " + exception);
        /// <summary>
        /// The context object is ignored in these overloads, while Unity uses it to highlight that
        /// object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message, Object context) => LogError(message);
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.s_live.Where(o => Object.Alive(o) && type.IsInstanceOfType(o)).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            // Only these built-in layer names exist, so NameToLayer gives -1 and GetMask ignores
            // any layer a project would define in its settings.
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
        }
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | (1 << i));
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
        /// <summary>
        /// IsValid always returns true, even for a default Scene, while Unity returns false for one
        /// that is not loaded.
        /// </summary>
        public bool IsValid() => true;
    }

    public static class SceneManager
    {
        /// <summary>
        /// A single fixed scene named "Main" with handle 1 is always returned, while Unity returns
        /// the scene actually loaded as active.
        /// </summary>
        private static readonly Scene s_active = new Scene { name = "Main", handle = 1 };
        public static Scene GetActiveScene() => s_active;
    }
}
