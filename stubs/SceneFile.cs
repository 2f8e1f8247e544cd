// Stand-in for Unity's asset bundles and scene files: one plain JSON format of the stand-in engine's own.
// A file holds named assets (textures, audio clips, materials, shaders, prefab GameObjects...) and, for a
// world, root GameObjects. An object has a name, active flag, layer, transform, components by type name
// with field values, and children. A value is a number, bool, string, array ([x,y,z] for a vector, a
// list for arrays and lists), an object of field values (structs and plain classes), {"asset": name} or
// {"ref": path, "type": name, "index": n} (a GameObject or component, by path from the file's roots).
// A real Unity bundle is not read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly HashSet<string> open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        [NonSerialized] private Dictionary<string, Object> assets = new Dictionary<string, Object>();
        [NonSerialized] private string path;

        public AssetBundle(IntPtr pointer) : base(pointer) { }

        public IntPtr m_CachedPtr => Pointer;

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (open.Contains(full))
            {
                Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            try
            {
                var bundle = new AssetBundle(IntPtr.Zero) { path = full, name = Path.GetFileName(path) };
                bundle.assets = StandIn.SceneFile.Read(File.ReadAllText(full), null);
                open.Add(full);
                return bundle;
            }
            catch (Exception e)
            {
                Debug.LogError($"Unable to read header from archive file: {path} ({e.GetType().Name}: {e.Message})");
                return null;
            }
        }

        /// <summary>
        /// Unlike Unity, where the request completes over later frames, this stub loads the bundle
        /// at once, so the request is already done when it is returned.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };

        public Object LoadAsset(string name, Il2CppSystem.Type type) =>
            assets.TryGetValue(name, out Object asset) && type.SystemType.IsInstanceOfType(asset) ? asset : null;

        /// <summary>
        /// The asset is looked up at once here, while Unity loads it in the background and fills in
        /// the request later.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync(string name, Il2CppSystem.Type type) => new AssetBundleRequest { asset = LoadAsset(name, type) };

        public Il2CppReferenceArray<Object> LoadAllAssets() => new List<Object>(assets.Values).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object asset in assets.Values) DestroyImmediate(asset);
            assets.Clear();
            if (path != null) open.Remove(path);
            DestroyImmediate(this);
        }
    }

    public class AssetBundleCreateRequest
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest
    {
        public Object asset { get; internal set; }
    }
}

namespace StandIn
{
    public static class SceneFile
    {
        private static readonly Assembly engine = typeof(Object).Assembly;

        private class PendingRef
        {
            public object target;
            public MemberInfo member;
            public int arrayIndex = -1;
            public JsonElement value;
            public Type type;
        }

        /// <summary>Reads a file: its assets by name, and its root objects into the scene (null: none).</summary>
        public static Dictionary<string, Object> Read(string json, SceneData scene)
        {
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var ctx = new Context { scene = scene };
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("assets", out JsonElement assetList))
                foreach (JsonElement a in assetList.EnumerateArray()) ctx.DeclareAsset(a);
            if (root.TryGetProperty("objects", out JsonElement objects))
                foreach (JsonElement o in objects.EnumerateArray())
                {
                    Transform parent = o.TryGetProperty("path", out JsonElement path) ? ctx.Place(path.GetString()) : null;
                    GameObject built = ctx.Build(o, parent, scene);
                    if (parent == null) ctx.roots.Add(built);
                }
            foreach (var pair in ctx.prefabs) ctx.roots.Add(pair.Value);
            ctx.Fill();
            return ctx.assets;
        }

        private class Context
        {
            public SceneData scene;
            public readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
            public readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
            public readonly List<GameObject> roots = new List<GameObject>();
            private readonly List<(object target, JsonElement fields)> toFill = new();
            private readonly List<PendingRef> refs = new List<PendingRef>();

            public void DeclareAsset(JsonElement a)
            {
                string name = a.GetProperty("name").GetString();
                string typeName = a.TryGetProperty("type", out JsonElement t) ? t.GetString() : "GameObject";
                if (typeName == "GameObject")
                {
                    GameObject prefab = Build(a, null, null);
                    prefabs[name] = prefab;
                    assets[name] = prefab;
                    return;
                }
                Type type = FindType(typeName) ?? throw new InvalidDataException($"unknown asset type '{typeName}'");
                var asset = (Object)type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null)
                    .Invoke(new object[] { IntPtr.Zero });
                asset.name = name;
                if (scene == null && asset is Shader shader) shader.inBundle = true;
                assets[name] = asset;
                if (a.TryGetProperty("fields", out JsonElement fields)) toFill.Add((asset, fields));
            }

            /// <summary>The object at a path, made (empty) where it does not exist yet.</summary>
            public Transform Place(string path)
            {
                Transform at = null;
                foreach (string part in path.Split('/'))
                {
                    Transform next = at != null ? at.Find(part) : roots.Find(r => r.name == part)?.transform;
                    if (next == null)
                    {
                        GameObject made = at == null && scene != null ? new GameObject(part) : Engine.CreateAsset(part);
                        if (at == null) { if (scene != null && made.scene.data != scene) Engine.MoveToScene(made, scene); roots.Add(made); }
                        else made.transform.SetParent(at, false);
                        next = made.transform;
                    }
                    at = next;
                }
                return at;
            }

            public GameObject Build(JsonElement e, Transform parent, SceneData into)
            {
                string name = e.TryGetProperty("name", out JsonElement n) ? n.GetString() : "GameObject";
                GameObject go = parent == null && into != null ? new GameObject(name) : Engine.CreateAsset(name);
                if (parent == null && into != null && go.scene.data != into) Engine.MoveToScene(go, into);
                bool active = !e.TryGetProperty("active", out JsonElement act) || act.GetBoolean();
                if (!active) go.SetActive(false);
                if (parent != null)
                {
                    go.transform.SetParent(parent, false);
                    Engine.RemoveRoot(go);
                }
                if (e.TryGetProperty("layer", out JsonElement layer)) go.layer = layer.GetInt32();
                if (e.TryGetProperty("tag", out JsonElement tag)) go.tag = tag.GetString();
                if (e.TryGetProperty("position", out JsonElement p)) go.transform.localPosition = (Vector3)Convert(p, typeof(Vector3));
                if (e.TryGetProperty("rotation", out JsonElement r)) go.transform.localRotation = Quaternion.Euler((Vector3)Convert(r, typeof(Vector3)));
                if (e.TryGetProperty("scale", out JsonElement s)) go.transform.localScale = (Vector3)Convert(s, typeof(Vector3));
                if (e.TryGetProperty("components", out JsonElement components))
                    foreach (JsonElement c in components.EnumerateArray())
                    {
                        string typeName = c.GetProperty("type").GetString();
                        Type type = FindType(typeName) ?? throw new InvalidDataException($"unknown component type '{typeName}' on '{name}'");
                        Component component = type == typeof(RectTransform) ? go.transform.ToRectTransform()
                            : typeof(Transform).IsAssignableFrom(type) ? go.transform : Engine.AttachUnwoken(go, type);
                        if (c.TryGetProperty("fields", out JsonElement fields)) toFill.Add((component, fields));
                    }
                if (e.TryGetProperty("children", out JsonElement children))
                    foreach (JsonElement child in children.EnumerateArray()) Build(child, go.transform, into);
                return go;
            }

            /// <summary>Sets every field once all objects exist, then the references, then wakes the scene.</summary>
            public void Fill()
            {
                foreach (var (target, fields) in toFill)
                    foreach (JsonProperty f in fields.EnumerateObject()) Set(target, f.Name, f.Value);
                foreach (PendingRef r in refs) Assign(r, Resolve(r.value, r.type));
                if (scene != null)
                    foreach (GameObject root in roots)
                        if (root.scene.IsValid() && root.activeInHierarchy) Engine.ActivityChanged(root, true);
            }

            private void Set(object target, string memberName, JsonElement value)
            {
                MemberInfo member = FindMember(target.GetType(), memberName)
                    ?? throw new InvalidDataException($"{target.GetType().Name} has no field '{memberName}'");
                Type type = member is PropertyInfo pi ? pi.PropertyType : ((FieldInfo)member).FieldType;
                Assign(new PendingRef { target = target, member = member }, Value(value, type, target, member));
            }

            private object Value(JsonElement value, Type type, object target, MemberInfo member, int index = -1)
            {
                if (value.ValueKind == JsonValueKind.Object && (value.TryGetProperty("ref", out _) || value.TryGetProperty("asset", out _)))
                {
                    refs.Add(new PendingRef { target = target, member = member, arrayIndex = index, value = value, type = type });
                    return null;
                }
                if (value.ValueKind == JsonValueKind.Array && IsList(type, out Type element))
                {
                    var items = new List<JsonElement>(value.EnumerateArray());
                    Array array = Array.CreateInstance(element, items.Count);
                    object list = type.IsArray ? array : Activator.CreateInstance(type, array);
                    for (int i = 0; i < items.Count; i++)
                    {
                        object v = Value(items[i], element, list, null, i);
                        if (v != null || !element.IsValueType) SetItem(list, i, v);
                    }
                    return list;
                }
                if (value.ValueKind == JsonValueKind.Object)
                {
                    object plain = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
                    foreach (JsonProperty f in value.EnumerateObject())
                    {
                        MemberInfo m = FindMember(type, f.Name) ?? throw new InvalidDataException($"{type.Name} has no field '{f.Name}'");
                        Type mt = m is PropertyInfo mp ? mp.PropertyType : ((FieldInfo)m).FieldType;
                        object v = Value(f.Value, mt, plain, m);
                        if (m is PropertyInfo p) p.SetValue(plain, v); else ((FieldInfo)m).SetValue(plain, v);
                    }
                    return plain;
                }
                return Convert(value, type);
            }

            private object Resolve(JsonElement value, Type type)
            {
                if (value.TryGetProperty("asset", out JsonElement asset))
                    return assets.TryGetValue(asset.GetString(), out Object found) ? found
                        : throw new InvalidDataException($"no asset named '{asset.GetString()}'");
                string path = value.GetProperty("ref").GetString();
                GameObject go = FindPath(path) ?? throw new InvalidDataException($"no object at '{path}'");
                string typeName = value.TryGetProperty("type", out JsonElement t) ? t.GetString() : null;
                if (typeName == null || typeName == "GameObject") return typeof(Transform).IsAssignableFrom(type) ? go.transform : go;
                Type want = FindType(typeName) ?? throw new InvalidDataException($"unknown type '{typeName}'");
                int index = value.TryGetProperty("index", out JsonElement i) ? i.GetInt32() : 0;
                foreach (Component c in go.components) if (want.IsInstanceOfType(c) && index-- == 0) return c;
                throw new InvalidDataException($"no {typeName} on '{path}'");
            }

            private GameObject FindPath(string path)
            {
                string[] parts = path.Split('/', 2);
                foreach (GameObject root in roots)
                {
                    if (root.name != parts[0]) continue;
                    if (parts.Length == 1) return root;
                    Transform t = root.transform.Find(parts[1]);
                    if (t != null) return t.gameObject;
                }
                if (scene != null)
                    foreach (GameObject root in scene.roots)
                        if (root.name == parts[0])
                            return parts.Length == 1 ? root : root.transform.Find(parts[1])?.gameObject;
                return null;
            }

            private static void Assign(PendingRef r, object value)
            {
                if (r.arrayIndex >= 0) SetItem(r.target, r.arrayIndex, value);
                else if (r.member is PropertyInfo p) p.SetValue(r.target, value);
                else if (r.member is FieldInfo f) f.SetValue(r.target, value);
            }

            private static void SetItem(object list, int index, object value)
            {
                if (list is Array a) a.SetValue(value, index);
                else list.GetType().GetProperty("Item").SetValue(list, value, new object[] { index });
            }
        }

        private static bool IsList(Type type, out Type element)
        {
            element = null;
            if (type.IsArray) { element = type.GetElementType(); return true; }
            for (Type t = type; t != null; t = t.BaseType)
                if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Il2CppArrayBase<>) || t.GetGenericTypeDefinition() == typeof(List<>)
                    || t.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>)))
                {
                    element = t.GetGenericArguments()[0];
                    return true;
                }
            return false;
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, all | BindingFlags.DeclaredOnly);
                if (p != null && p.SetMethod != null) return p;
                FieldInfo f = t.GetField(name, all | BindingFlags.DeclaredOnly) ?? t.GetField($"<{name}>k__BackingField", all | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>A type of the engine or the game, by full or simple name.</summary>
        public static Type FindType(string name)
        {
            Type t = engine.GetType(name);
            if (t != null) return t;
            foreach (Type candidate in engine.GetTypes())
                if (candidate.Name == name && candidate.IsPublic) return candidate;
            return null;
        }

        private static object Convert(JsonElement e, Type type)
        {
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.Null ? null : e.GetString();
            if (type == typeof(bool)) return e.GetBoolean();
            if (type.IsEnum) return e.ValueKind == JsonValueKind.String ? Enum.Parse(type, e.GetString()) : Enum.ToObject(type, e.GetInt64());
            if (type.IsPrimitive) return System.Convert.ChangeType(e.GetDouble(), type, System.Globalization.CultureInfo.InvariantCulture);
            if (e.ValueKind == JsonValueKind.Array)
            {
                var n = new List<float>();
                foreach (JsonElement x in e.EnumerateArray()) n.Add(x.GetSingle());
                float At(int i) => i < n.Count ? n[i] : (i == 3 ? 1f : 0f);
                if (type == typeof(Vector2)) return new Vector2(At(0), At(1));
                if (type == typeof(Vector3)) return new Vector3(At(0), At(1), At(2));
                if (type == typeof(Vector4)) return new Vector4(At(0), At(1), At(2), At(3));
                if (type == typeof(Color)) return new Color(At(0), At(1), At(2), At(3));
                if (type == typeof(Quaternion)) return n.Count == 3 ? Quaternion.Euler(At(0), At(1), At(2)) : new Quaternion(At(0), At(1), At(2), At(3));
            }
            if (e.ValueKind == JsonValueKind.Null) return null;
            throw new InvalidDataException($"cannot read {e.GetRawText()} as {type.Name}");
        }
    }
}
