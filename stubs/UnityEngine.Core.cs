// Stand-in for UnityEngine's core: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour,
// scenes, Resources, Time, Input, Debug and Application. The hierarchy, active flags, components and
// Unity's messages follow Unity's rules; StandIn.Engine (Engine.cs) runs the frames.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = "";

        public Object(IntPtr pointer) : base(pointer) { Engine.Track(this); }

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }


        public int GetInstanceID() => (int)(long)Pointer;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            Cloner.Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Cloner.Clone(original, null, false, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Cloner.Clone(original, parent, false, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        /// <summary>Destroyed at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.DestroyLater(obj); }
        /// <summary>
        /// The delay t is ignored here, so the object goes at the end of this frame, unlike Unity,
        /// which destroys it t seconds later.
        /// </summary>
        public static void Destroy(Object obj, float t) { if (obj) Engine.DestroyLater(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) Engine.DestroyNow(obj); }
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, so assets are destroyed too,
        /// unlike Unity, which refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj) Engine.DestroyNow(obj); }

        /// <summary>
        /// This stub moves the whole root of any object or component it is given, unlike Unity,
        /// which only warns and does nothing when the target is not a root object or a component on
        /// one.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) Engine.MoveToScene(go.transform.root.gameObject, Engine.DontDestroyScene);
        }

        /// <summary>The first active, enabled object of the type in the loaded scenes.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Engine.Objects(typeof(T)))
            {
                if (o is Component c && c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy
                    && (o is not Behaviour b || b.enabled)) return (T)o;
                if (o is GameObject g && g.scene.IsValid() && g.activeInHierarchy) return (T)o;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal SceneData sceneData;
        [NonSerialized] private bool active = true;

        public GameObject(IntPtr pointer) : base(pointer) { Init("New Game Object", Engine.ActiveScene); }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : base(IntPtr.Zero) { Init(name, Engine.ActiveScene); }

        /// <summary>An object outside every scene, as an asset bundle's prefab is.</summary>
        internal GameObject(string name, SceneData scene) : base(IntPtr.Zero) { Init(name, scene); }

        private void Init(string name, SceneData scene)
        {
            this.name = name;
            components.Add(new Transform(IntPtr.Zero) { gameObjectRef = this });
            if (scene != null) Engine.MoveToScene(this, scene);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when a tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneData);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool wasActive = activeInHierarchy;
            active = value;
            if (wasActive != activeInHierarchy) Engine.ActivityChanged(this, activeInHierarchy);
        }

        public Component AddComponent(Il2CppSystem.Type componentType) => Engine.AddComponent(this, componentType.SystemType);
        public T AddComponent<T>() where T : Component => (T)Engine.AddComponent(this, typeof(T));

        public Component GetComponent(Il2CppSystem.Type type) => Find(type.SystemType);
        public T GetComponent<T>() where T : class => Find(typeof(T)) as T;
        public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;

        private Component Find(Type type)
        {
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Il2CppArrayBase<Component> GetComponents(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Component>(components.FindAll(c => !c.destroyed && type.SystemType.IsInstanceOfType(c)).ToArray());

        public Il2CppArrayBase<T> GetComponents<T>() where T : class =>
            new Il2CppReferenceArray<T>(components.FindAll(c => !c.destroyed && c is T).ConvertAll(c => c as T).ToArray());

        public Component GetComponentInChildren(Il2CppSystem.Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive)
        {
            foreach (Component c in Walk(type.SystemType, includeInactive)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            foreach (Component c in Walk(typeof(T), includeInactive)) return c as T;
            return null;
        }

        public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type) => GetComponentsInChildren(type, false);

        public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive) =>
            new Il2CppReferenceArray<Component>(new List<Component>(Walk(type.SystemType, includeInactive)).ToArray());

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            new Il2CppReferenceArray<T>(new List<Component>(Walk(typeof(T), includeInactive)).ConvertAll(c => c as T).ToArray());

        public Component GetComponentInParent(Il2CppSystem.Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Il2CppSystem.Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.Find(type.SystemType);
                if (c != null) return c;
            }
            return null;
        }

        public T GetComponentInParent<T>() where T : class => GetComponentInParent(Il2CppSystem.Type.Wrap(typeof(T)), false) as T;
        public T GetComponentInParent<T>(bool includeInactive) where T : class =>
            GetComponentInParent(Il2CppSystem.Type.Wrap(typeof(T)), includeInactive) as T;

        /// <summary>This object and its descendants depth first, the components of the type on each.</summary>
        internal IEnumerable<Component> Walk(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in components.ToArray())
                if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            foreach (Transform child in transform.children.ToArray())
                foreach (Component c in child.gameObject.Walk(type, includeInactive))
                    yield return c;
        }

        public static GameObject Find(string name) => Engine.FindActiveByName(name);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectRef;

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;

        public override string name
        {
            get => gameObjectRef != null ? gameObjectRef.name : base.name;
            set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; }
        }

        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public Component GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) where T : class => gameObject.TryGetComponent(out component);
        public Il2CppArrayBase<Component> GetComponents(Il2CppSystem.Type type) => gameObject.GetComponents(type);
        public Il2CppArrayBase<T> GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public Component GetComponentInChildren(Il2CppSystem.Type type) => gameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type) => gameObject.GetComponentsInChildren(type);
        public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive) => gameObject.GetComponentsInChildren(type, includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component GetComponentInParent(Il2CppSystem.Type type) => gameObject.GetComponentInParent(type);
        public Component GetComponentInParent(Il2CppSystem.Type type, bool includeInactive) => gameObject.GetComponentInParent(type, includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) where T : class => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool awoken, started;
        private bool isEnabled = true;

        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && gameObject != null && gameObject.activeInHierarchy)
                    Engine.SendMessage(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        public void Invoke(string methodName, float time) => Engine.Schedule(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.Schedule(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.Cancel(this, null);
        public void CancelInvoke(string methodName) => Engine.Cancel(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        [NonSerialized] internal Transform parentRef;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        public Transform(IntPtr pointer) : base(pointer) { }

        public Transform parent
        {
            get => parentRef;
            set => SetParent(value, true);
        }

        public Transform root { get { Transform t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentRef != null ? parentRef.children.IndexOf(this) : Engine.RootIndex(gameObject);


        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentRef) return;
            for (Transform t = newParent; t != null; t = t.parentRef)
                if (t == this) throw new InvalidOperationException("A transform cannot become its own descendant");
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentRef != null) parentRef.children.Remove(this);
            else Engine.RemoveRoot(gameObject);
            parentRef = newParent;
            // An unparented object goes to the active scene here, unlike Unity, which keeps it in
            // the scene it was already in.
            if (newParent != null) newParent.children.Add(this);
            else Engine.MoveToScene(gameObject, Engine.ActiveScene);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 p = parentRef != null ? parentRef.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(scale.x, p.x), Div(scale.y, p.y), Div(scale.z, p.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.ActivityChanged(gameObject, gameObject.activeInHierarchy);
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix =>
            parentRef != null ? parentRef.localToWorldMatrix * Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale)
                              : Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentRef != null ? parentRef.TransformPoint(m_LocalPosition) : m_LocalPosition;
            set => m_LocalPosition = parentRef != null ? parentRef.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentRef != null ? parentRef.rotation * m_LocalRotation : m_LocalRotation;
            set => m_LocalRotation = parentRef != null ? Quaternion.Inverse(parentRef.rotation) * value : value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => parentRef != null ? Vector3.Scale(parentRef.lossyScale, m_LocalScale) : m_LocalScale;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);


        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentRef) if (t == other) return true;
            return false;
        }

        /// <summary>A child by name, or a path of names separated by '/', inactive children included.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>Puts a RectTransform in this Transform's place, as Unity does when a UI component is added.</summary>
        internal RectTransform ToRectTransform()
        {
            if (this is RectTransform same) return same;
            var rect = new RectTransform(IntPtr.Zero) { gameObjectRef = gameObjectRef, parentRef = parentRef };
            Transform t = rect;
            t.m_LocalPosition = m_LocalPosition;
            t.m_LocalRotation = m_LocalRotation;
            t.m_LocalScale = m_LocalScale;
            foreach (Transform child in children) { child.parentRef = rect; rect.children.Add(child); }
            children.Clear();
            if (parentRef != null) parentRef.children[parentRef.children.IndexOf(this)] = rect;
            gameObjectRef.components[gameObjectRef.components.IndexOf(this)] = rect;
            destroyed = true;
            return rect;
        }

        public IEnumerator<Transform> GetEnumerator() => ((IEnumerable<Transform>)children.ToArray()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public RectTransform(IntPtr pointer) : base(pointer) { }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>The lower-left corner's offset from its anchor, as in Unity derived from the position and size.</summary>
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }

        /// <summary>The upper-right corner's offset from its anchor.</summary>
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        /// <summary>The rectangle in local space: the anchors' share of the parent's rect plus sizeDelta, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = new Vector2(parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects, inactive ones and assets alike.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Object>(new List<Object>(Engine.Objects(type.SystemType)).ToArray());

        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(new List<Object>(Engine.Objects(typeof(T))).ConvertAll(o => (T)o).ToArray());
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.KeysHeld.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Engine.KeysDown.Contains(key);
    }

    public struct LayerMask
    {
        public int value;
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public interface ILogger
    {
        void Log(LogType logType, object message);
    }

    public static class Debug
    {
        /// <summary>
        /// Unity's log calls are written to a BepInEx log source named Unity instead of Unity's own
        /// console.
        /// </summary>
        private static readonly BepInEx.Logging.ManualLogSource unity = new BepInEx.Logging.ManualLogSource("Unity");

        public static void Log(object message) => unity.LogInfo(message);
        /// <summary>
        /// The context object is ignored in this stub, whereas Unity uses it to point at that
        /// object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => unity.LogInfo(message);
        public static void LogWarning(object message) => unity.LogWarning(message);
        public static void LogWarning(object message, Object context) => unity.LogWarning(message);
        public static void LogError(object message) => unity.LogError(message);
        public static void LogError(object message, Object context) => unity.LogError(message);
        public static void LogException(Exception exception) => unity.LogError(exception);
    }

    public static class Application
    {
        /// <summary>
        /// This can be set here, unlike Unity's, which is read-only and comes from the player
        /// settings.
        /// </summary>
        public static string version { get; set; } = "1.0";
        /// <summary>
        /// A fixed string in this stub, unlike Unity, which reports the version of the engine
        /// actually running.
        /// </summary>
        public static string unityVersion => "2022.3.0f1";
        public static string persistentDataPath { get; set; } = "";
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }

        public string name => data?.name;
        /// <summary>
        /// The path is built from the scene's name under one fixed folder, unlike Unity, which
        /// gives the scene asset's real location in the project.
        /// </summary>
        public string path => data != null ? "Assets/Scenes/" + data.name + ".unity" : null;
        /// <summary>
        /// The index is the scene's place in the engine's list of scenes, unlike Unity, which takes
        /// it from the build settings and gives -1 for a scene not in the build.
        /// </summary>
        public int buildIndex => data != null ? Engine.Scenes.IndexOf(data) : -1;
        public bool isLoaded => data != null && data.loaded;
        public int handle => data?.handle ?? 0;
        public bool IsValid() => data != null;

        public Il2CppReferenceArray<GameObject> GetRootGameObjects() =>
            new Il2CppReferenceArray<GameObject>(data != null ? data.roots.ToArray() : new GameObject[0]);

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object o) => o is Scene s && s.data == data;
        public override int GetHashCode() => data?.handle ?? 0;
    }

    public static class SceneManager
    {
        public static int sceneCount => Engine.Scenes.Count;
        public static Scene GetSceneAt(int index) => new Scene(Engine.Scenes[index]);
    }
}
