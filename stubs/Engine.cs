// Stand-in for the Unity engine's runtime: the object registry, scenes, Unity's messages under Unity's
// rules (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnTriggerEnter/Exit),
// Invoke/InvokeRepeating, deferred Destroy, keys, and Instantiate's deep copy. The stand-in game
// (stubs/Game) calls Frame once a frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("StandInGame")]

namespace StandIn
{
    public sealed class SceneData
    {
        private static int lastHandle;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal SceneData(string name) { this.name = name; handle = ++lastHandle; }
        public string name { get; }
        public int handle { get; }
        public bool loaded { get; internal set; } = true;
    }

    public static class Engine
    {
        private static readonly List<Object> objects = new List<Object>();
        private static int deadObjects;
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> messages = new();

        private class Invocation
        {
            public MonoBehaviour target;
            public string method;
            public float due, repeat;
        }
        private static readonly List<Invocation> invocations = new List<Invocation>();

        public static readonly List<SceneData> Scenes = new List<SceneData>();
        public static readonly SceneData DontDestroyScene = new SceneData("DontDestroyOnLoad");
        public static SceneData ActiveScene { get; private set; }

        public static readonly HashSet<KeyCode> KeysHeld = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        /// <summary>Where a message or an invoked method threw; Unity logs it and carries on.</summary>
        public static Action<string> OnException = text => Debug.LogError(text);

        public static SceneData LoadScene(string name)
        {
            var scene = new SceneData(name);
            Scenes.Add(scene);
            ActiveScene ??= scene;
            return scene;
        }

        /// <summary>A place for objects that belong to no scene, as an asset bundle's contents do.</summary>
        public static GameObject CreateAsset(string name) => new GameObject(name, (SceneData)null);

        internal static void Track(Object o) => objects.Add(o);

        internal static IEnumerable<Object> Objects(Type type)
        {
            foreach (Object o in objects.ToArray())
                if (!o.destroyed && type.IsInstanceOfType(o)) yield return o;
        }

        internal static void MoveToScene(GameObject go, SceneData scene)
        {
            RemoveRoot(go);
            go.sceneData = scene;
            scene?.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            go.sceneData?.roots.Remove(go);
            go.sceneData = null;
        }

        internal static int RootIndex(GameObject go) => go.sceneData?.roots.IndexOf(go) ?? 0;

        internal static GameObject FindActiveByName(string name)
        {
            foreach (Object o in Objects(typeof(GameObject)))
                if (o is GameObject g && g.name == name && g.scene.IsValid() && g.activeInHierarchy) return g;
            return null;
        }

        // ---- components and messages ----

        /// <summary>Builds a component through its (IntPtr) constructor, as the interop layer does.</summary>
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == typeof(Transform)) return go.transform;
            if (type == typeof(RectTransform)) return go.transform.ToRectTransform();
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (go.GetComponent(Il2CppSystem.Type.Wrap(need.m_Type0)) == null) AddComponent(go, need.m_Type0);
            Component c = Construct<Component>(type);
            c.gameObjectRef = go;
            go.components.Add(c);
            if (c is Behaviour b && go.scene.IsValid() && go.activeInHierarchy) Wake(b);
            return c;
        }

        /// <summary>Adds a component without waking it, for a file being read; the reader wakes the scene.</summary>
        internal static Component AttachUnwoken(GameObject go, Type type)
        {
            Component c = Construct<Component>(type);
            c.gameObjectRef = go;
            go.components.Add(c);
            return c;
        }

        private static T Construct<T>(Type type) where T : Object
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            if (ctor == null) throw new MissingMethodException($"{type.FullName} has no (IntPtr) constructor");
            try { return (T)ctor.Invoke(new object[] { IntPtr.Zero }); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        private static void Wake(Behaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                SendMessage(b, "Awake");
            }
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) SendMessage(b, "OnEnable");
        }

        internal static void ActivityChanged(GameObject go, bool nowActive)
        {
            if (!go.scene.IsValid()) return;
            if (nowActive)
            {
                foreach (GameObject g in Tree(go, true))
                    foreach (Component c in g.components.ToArray())
                        if (c is Behaviour b && !b.destroyed && g.activeInHierarchy) Wake(b);
            }
            else
            {
                foreach (GameObject g in Tree(go, true))
                    foreach (Component c in g.components.ToArray())
                        if (c is Behaviour b && b.awoken && b.enabled && !b.destroyed) SendMessage(b, "OnDisable");
            }
        }

        /// <summary>The object and its descendants; with activeOnly, subtrees switched off below it are left out.</summary>
        private static IEnumerable<GameObject> Tree(GameObject go, bool activeOnly)
        {
            yield return go;
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (activeOnly && !child.gameObject.activeSelf) continue;
                foreach (GameObject g in Tree(child.gameObject, activeOnly)) yield return g;
            }
        }

        private static MethodInfo Message(Type type, string name, int argCount)
        {
            if (messages.TryGetValue((type, name, argCount), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (candidate.Name == name && candidate.GetParameters().Length == argCount) { m = candidate; break; }
            return messages[(type, name, argCount)] = m;
        }

        internal static void SendMessage(Object target, string name, params object[] args)
        {
            MethodInfo m = Message(target.GetType(), name, args.Length);
            // A message the type does not define is skipped silently here. That matches Unity for
            // Awake, Update and the like, but not for Invoke, where Unity logs an error when it
            // cannot find the method.
            if (m == null) return;
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e)
            {
                Exception inner = e.InnerException ?? e;
                OnException($"{inner.GetType().Name}: {inner.Message} (in {target.GetType().Name}.{name} on '{target.name}')\n{inner.StackTrace}");
            }
        }

        // ---- Invoke ----

        internal static void Schedule(MonoBehaviour target, string method, float delay, float repeat) =>
            invocations.Add(new Invocation { target = target, method = method, due = Time.time + Math.Max(0f, delay), repeat = repeat });

        internal static void Cancel(MonoBehaviour target, string method) =>
            invocations.RemoveAll(i => i.target == (object)target && (method == null || i.method == method));


        private static void RunInvocations()
        {
            foreach (Invocation i in invocations.ToArray())
            {
                if (!invocations.Contains(i) || i.due > Time.time) continue;
                if (i.target.destroyed) { invocations.Remove(i); continue; }
                if (i.repeat > 0f) i.due += i.repeat;
                else invocations.Remove(i);
                SendMessage(i.target, i.method);
            }
        }

        // ---- Destroy ----

        internal static void DestroyLater(Object o)
        {
            if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            // Destroying a Transform takes down its whole GameObject tree in this stub, whereas
            // Unity refuses to destroy a Transform component and logs an error telling the caller
            // to destroy the GameObject.
            if (o is GameObject go) DestroyTree(go);
            else if (o is Transform t) DestroyTree(t.gameObject);
            else if (o is Component c)
            {
                if (c is Behaviour b && b.awoken)
                {
                    if (b.enabled && c.gameObject.activeInHierarchy) SendMessage(b, "OnDisable");
                    SendMessage(b, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
                Kill(c);
            }
            else Kill(o);
        }

        private static void DestroyTree(GameObject go)
        {
            if (go.activeInHierarchy)
                foreach (GameObject g in Tree(go, true))
                    foreach (Component c in g.components.ToArray())
                        if (c is Behaviour b && b.awoken && b.enabled && !b.destroyed) SendMessage(b, "OnDisable");
            var all = new List<GameObject>(Tree(go, false));
            foreach (GameObject g in all)
                foreach (Component c in g.components.ToArray())
                    if (c is Behaviour b && b.awoken && !b.destroyed) SendMessage(b, "OnDestroy");
            if (go.transform.parentRef != null) go.transform.parentRef.children.Remove(go.transform);
            else RemoveRoot(go);
            go.transform.parentRef = null;
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components) Kill(c);
                Kill(g);
            }
        }

        private static void Kill(Object o)
        {
            o.destroyed = true;
            if (o is MonoBehaviour mb) Cancel(mb, null);
            if (++deadObjects > 1000)
            {
                objects.RemoveAll(x => x.destroyed);
                deadObjects = 0;
            }
        }

        // ---- the frame ----

        /// <summary>One frame: Start, Update, invokes, triggers, LateUpdate, then the frame's destroys.</summary>
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.unscaledTimeAsDouble += deltaTime;

            List<MonoBehaviour> live = LiveBehaviours();
            foreach (MonoBehaviour b in live)
                if (!b.started && Running(b)) { b.started = true; SendMessage(b, "Start"); }
            foreach (MonoBehaviour b in live)
                if (b.started && Running(b)) SendMessage(b, "Update");
            RunInvocations();
            // Trigger messages come after Update and the invokes in this stub. In Unity they are
            // sent during the physics step, which runs before Update in the frame.
            Triggers.Step();
            foreach (MonoBehaviour b in live)
                if (b.started && Running(b)) SendMessage(b, "LateUpdate");

            foreach (Object o in pendingDestroy.ToArray()) DestroyNow(o);
            pendingDestroy.Clear();
            KeysDown.Clear();
        }

        private static bool Running(Behaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy && b.gameObject.scene.IsValid();

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var live = new List<MonoBehaviour>();
            foreach (Object o in objects.ToArray())
                if (o is MonoBehaviour b && !b.destroyed && b.awoken && Running(b)) live.Add(b);
            return live;
        }

        internal static void SendTrigger(Component on, string message, Collider other)
        {
            // Only enabled behaviours get the trigger message here, whereas Unity also sends
            // OnTriggerEnter and OnTriggerExit to disabled MonoBehaviours on the object.
            foreach (Component c in on.gameObject.components.ToArray())
                if (c is MonoBehaviour b && !b.destroyed && b.enabled) SendMessage(b, message, other);
        }
    }

    /// <summary>Instantiate: a deep copy of a GameObject tree, or of an asset.</summary>
    internal static class Cloner
    {
        private static readonly Assembly engineAssembly = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3 pos, Quaternion rot)? place)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (source == null)
            {
                Object copy = Construct(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject root = CopyTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            root.name = source.name + "(Clone)";

            Transform rt = root.transform;
            if (place.HasValue)
            {
                Attach(rt, parent, false);
                rt.position = place.Value.pos;
                rt.rotation = place.Value.rot;
            }
            else if (parent == null)
            {
                Attach(rt, null, false);
                rt.localPosition = source.transform.position;
                rt.localRotation = source.transform.rotation;
            }
            else if (worldSpace)
            {
                Attach(rt, parent, false);
                rt.position = source.transform.position;
                rt.rotation = source.transform.rotation;
            }
            else Attach(rt, parent, false);

            if (root.scene.IsValid() && root.activeInHierarchy) Engine.ActivityChanged(root, true);
            return map[original];
        }

        private static void Attach(Transform t, Transform parent, bool worldPositionStays)
        {
            if (parent != null)
            {
                t.parentRef = parent;
                parent.children.Add(t);
            }
            else Engine.MoveToScene(t.gameObject, Engine.ActiveScene);
        }

        private static GameObject CopyTree(GameObject from, Dictionary<Object, Object> map)
        {
            var to = new GameObject(from.name, (SceneData)null) { layer = from.layer, tag = from.tag };
            if (from.transform is RectTransform) to.transform.ToRectTransform();
            if (!from.activeSelf) to.SetActive(false);
            map[from] = to;
            map[from.transform] = to.transform;
            foreach (Component c in from.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component copy = Construct(c.GetType()) as Component;
                copy.gameObjectRef = to;
                to.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in from.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parentRef = to.transform;
                to.transform.children.Add(childCopy.transform);
            }
            return to;
        }

        private static Object Construct(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            if (ctor == null) throw new MissingMethodException($"{type.FullName} has no (IntPtr) constructor");
            return (Object)ctor.Invoke(new object[] { IntPtr.Zero });
        }

        /// <summary>
        /// Copies what Unity serialises: the fields of the engine's and the game's own types. An injected
        /// class's managed fields are not serialised, so a plug-in's component starts from its constructor.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                if (t.Assembly != engineAssembly) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every field that is not readonly, not a delegate and not marked
                    // NonSerialized is copied, private ones included. Unity's Instantiate carries
                    // only the fields it serialises, which are public or marked SerializeField, so
                    // a private unmarked field would be copied here but not in Unity.
                    if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string: return value;
                case Array array:
                {
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                }
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (value is System.Collections.IList list && type.Assembly == typeof(List<>).Assembly)
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.Assembly != engineAssembly) return value;
            ConstructorInfo ctor = type.IsValueType ? null : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            object clone = type.IsValueType ? value : ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyPlain(value, clone, map);
            return clone;
        }

        /// <summary>A serialisable plain class or struct of the game's: copied field by field.</summary>
        private static void CopyPlain(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }
    }
}
