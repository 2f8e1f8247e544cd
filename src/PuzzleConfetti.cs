/*
 * Copies a reward-confetti object already loaded in the game into this host object and turns it
 * into a one-shot effect that plays particles and a sound when fired. SetupConfetti finds the
 * template and clones it under the host. It then takes the audio point and sound from the clone's
 * PeckEffectParticle components before destroying them, collects the particle systems, and
 * rebuilds static-batched meshes so they follow the copy. Meshes that cannot be read are drawn
 * every frame from Update instead. Fire runs once per instance and pushes a synced value, and the
 * change callback wired in Start calls Fire when that value becomes 1. Clips found by the first
 * instance are cached statically and reused by later ones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BigPuzzleSDK;

// MonoBehaviour
public class PuzzleConfetti : MonoBehaviour
{
    /// <summary>
    /// Tried first. The object search below runs only when this lookup returns nothing.
    /// </summary>
    const string ExactPath = "LandmarksPlayerCountAny/TellerWindow/Positioner/RewardConfetti";
    /// <summary>
    /// Name given to the clone. The search skips any path containing it, so an earlier copy is
    /// never picked as a template.
    /// </summary>
    const string CopyName = "VanillaConfetti";
    const string TemplateName = "RewardConfetti";
    /// <summary>
    /// Among search hits, one whose path contains this wins at once. Otherwise the first hit found
    /// is kept.
    /// </summary>
    const string PreferredPath = "TellerWindow/Positioner/RewardConfetti";

    /// <summary>
    /// Latch that limits Fire to one run per instance.
    /// </summary>
    bool fired;
    SyncedValue syncFired;
    Transform audioPoint;
    AudioSource source;
    readonly List<ParticleSystem> particles = new();
    readonly List<AudioClip> clips = new();
    readonly List<MeshRenderer> batchedOriginals = new();
    /// <summary>
    /// Sub-meshes that Update draws by hand because their combined mesh could not be read.
    /// </summary>
    readonly List<DrawPart> draws = new();

    /// <summary>
    /// Il2CppInterop-injected types need this pointer constructor so the runtime can wrap existing
    /// native objects.
    /// </summary>
    public PuzzleConfetti(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Live instances: added in Start and removed in OnDestroy.
    /// </summary>
    internal static readonly List<PuzzleConfetti> all = new();
    /// <summary>
    /// Shared by all instances and filled by the first one that collects clips.
    /// </summary>
    static readonly List<AudioClip> knownClips = new();

    /// <summary>
    /// Must run before Start, because Start only wires syncing when syncFired already exists. With
    /// no template it returns early, leaving the host's renderer and collider on, with no audio
    /// source and no sync.
    /// </summary>
    internal void SetupConfetti()
    {
        ManualLogSource log = Plugin.log;
        GameObject template = Templates.Find(ExactPath);

        if (template == null)
        {
            // Includes inactive and unloaded-scene objects, so templates not currently shown can
            // still be found.
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PeckEffectParticle>()))
            {
                var pep = o.TryCast<PeckEffectParticle>();
                if (pep == null || pep.name != TemplateName) continue;
                string p = PathOf(pep.transform);
                if (p.Contains(CopyName)) continue;
                if (template == null) template = pep.gameObject;
                if (p.Contains(PreferredPath)) { template = pep.gameObject; break; }
            }
            Templates.FoundBySearch(this, null, ExactPath, template);
        }

        if (template == null)
        {
            log.LogWarning($"[PuzzleConfetti] No vanilla '{TemplateName}' is loaded, so '{name}' has nothing to copy.");
            return;
        }

        // Read before cloning, so the copy can be given the template's world size whatever the
        // host's scale is.
        Vector3 templateWorldScale = template.transform.lossyScale;
        GameObject copy = Templates.Clone(template, transform);
        copy.name = CopyName;
        copy.transform.localPosition = Vector3.zero;
        // Keeps the template's own orientation but expresses it relative to the host's rotation.
        copy.transform.rotation = transform.rotation * template.transform.rotation;
        copy.SetActive(true);

        Vector3 hostWorldScale = transform.lossyScale;
        // Dividing by the host's world scale gives the template's world size back. For example,
        // template 2 and host 4 give a local 0.5. A zero host axis uses the template value
        // directly instead of dividing by zero.
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(hostWorldScale.x, 0) ? templateWorldScale.x : templateWorldScale.x / hostWorldScale.x,
            Mathf.Approximately(hostWorldScale.y, 0) ? templateWorldScale.y : templateWorldScale.y / hostWorldScale.y,
            Mathf.Approximately(hostWorldScale.z, 0) ? templateWorldScale.z : templateWorldScale.z / hostWorldScale.z);

        // The last non-null customAudioTransform wins. Read errors are swallowed so the component
        // is still destroyed, and DestroyImmediate removes it before the searches below run.
        foreach (UnityEngine.Component c in copy.GetComponentsInChildren(Il2CppType.Of<PeckEffectParticle>(), true))
        {
            var pep = c != null ? c.TryCast<PeckEffectParticle>() : null;
            if (pep == null) continue;
            try
            {
                if (pep.customAudioTransform != null) audioPoint = pep.customAudioTransform;
                if (pep.sound != null) FindClips(pep.sound, pep.sound.name);
            }
            catch (Exception) { }
            UnityEngine.Object.DestroyImmediate(pep);
        }
        // Passing true includes inactive children, so dormant particle systems are also played by
        // Fire.
        foreach (UnityEngine.Component c in copy.GetComponentsInChildren(Il2CppType.Of<ParticleSystem>(), true))
        {
            var ps = c != null ? c.TryCast<ParticleSystem>() : null;
            if (ps != null) particles.Add(ps);
        }
        // Turns on every renderer in the clone, whether or not it started enabled.
        foreach (UnityEngine.Component c in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            var ren = c != null ? c.TryCast<Renderer>() : null;
            if (ren != null) ren.enabled = true;
        }

        RebuildBatchedMeshes(template.transform, copy.transform);

        // Hides the host's own visible shape and collision so only the confetti copy remains.
        Renderer hostRenderer = GetComponent<Renderer>();
        if (hostRenderer != null) hostRenderer.enabled = false;
        Collider hostCollider = GetComponent<Collider>();
        if (hostCollider != null) hostCollider.enabled = false;

        // Falls back to the copy root when no PeckEffectParticle gave a custom audio transform.
        if (audioPoint == null) audioPoint = copy.transform;
        source = audioPoint.gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        // Fully 3D sound, at full volume within 1 unit and fading out by 30 units.
        source.spatialBlend = 1f;
        source.minDistance = 1f;
        source.maxDistance = 30f;

        // The label includes the host's name, so two hosts with the same name produce the same
        // label.
        syncFired = new SyncedValue(transform, $"confetti {name}", true, false);
    }

    /// <summary>
    /// Unity's static batching merges meshes into "Combined Mesh" assets with world-space vertices,
    /// which would stay where the template was. Each such renderer in the copy is matched to its
    /// template counterpart by relative path. Its vertices are then moved into that original's
    /// local space so they follow the copy.
    /// </summary>
    void RebuildBatchedMeshes(Transform template, Transform copy)
    {
        ManualLogSource log = Plugin.log;
        foreach (UnityEngine.Component c in copy.GetComponentsInChildren(Il2CppType.Of<MeshRenderer>(), true))
        {
            var mr = c != null ? c.TryCast<MeshRenderer>() : null;
            if (mr == null) continue;

            try
            {
                MeshFilter mf = mr.gameObject.GetComponent<MeshFilter>();
                Mesh oldMesh = mf != null ? mf.sharedMesh : null;
                if (oldMesh == null || !oldMesh.name.StartsWith("Combined Mesh")) continue;

                // The copy is a clone, so a path relative to the copy root finds the same child
                // under the template root. The root itself maps to the root.
                Transform original = mr.transform == copy ? template : template.Find(PathOf(mr.transform, copy));
                if (original == null)
                {
                    log.LogWarning($"[PuzzleConfetti]   no original found for '{mr.name}'");
                    continue;
                }

                Matrix4x4 toLocal = original.worldToLocalMatrix;
                var materials = mr.sharedMaterials;
                // The renderer uses consecutive sub-meshes starting here, one per material, and
                // parts is at least 1.
                int start = mr.subMeshStartIndex;
                int parts = Mathf.Max(1, materials.Length);

                // A child with an identity local transform, so a mesh in the original's local
                // space renders at the renderer's place.
                GameObject direct = new GameObject("DispenserVisual");
                direct.layer = mr.gameObject.layer;
                direct.transform.SetParent(mr.transform, false);
                MeshFilter directFilter = direct.AddComponent<MeshFilter>();
                MeshRenderer directRenderer = direct.AddComponent<MeshRenderer>();

                if (oldMesh.isReadable)
                {
                    var srcVertices = oldMesh.vertices;
                    var srcNormals = oldMesh.normals;
                    var srcColours = oldMesh.colors32;
                    var srcUv = oldMesh.uv;

                    // Copies only the vertices this renderer's sub-meshes use, renumbered in
                    // first-use order. For example, indices 7, 9, 7 become vertices 0 and 1 with
                    // triangle indices 0, 1, 0.
                    var remap = new Dictionary<int, int>();
                    var vertices = new List<Vector3>();
                    var normals = new List<Vector3>();
                    var colours = new List<Color32>();
                    var uv = new List<Vector2>();
                    var subMeshes = new List<int[]>();

                    for (int g = 0; g < parts; g++)
                    {
                        Il2CppStructArray<int> oldTriangles = oldMesh.GetIndices(start + g);
                        var newTriangles = new int[oldTriangles.Length];
                        for (int t = 0; t < oldTriangles.Length; t++)
                        {
                            int oldIndex = oldTriangles[t];
                            if (!remap.TryGetValue(oldIndex, out int newIndex))
                            {
                                newIndex = vertices.Count;
                                remap[oldIndex] = newIndex;

                                vertices.Add(toLocal.MultiplyPoint3x4(srcVertices[oldIndex]));
                                // An attribute is added only when the source array covers the
                                // index. Any attribute that ends up shorter than the vertex list
                                // is dropped at assignment below.
                                if (srcNormals != null && srcNormals.Length > oldIndex) normals.Add(toLocal.MultiplyVector(srcNormals[oldIndex]).normalized);
                                if (srcColours != null && srcColours.Length > oldIndex) colours.Add(srcColours[oldIndex]);
                                if (srcUv != null && srcUv.Length > oldIndex) uv.Add(srcUv[oldIndex]);
                            }
                            newTriangles[t] = newIndex;
                        }
                        subMeshes.Add(newTriangles);
                    }

                    var mesh = new Mesh();
                    mesh.name = "PuzzleDispenser";
                    mesh.vertices = vertices.ToArray();
                    if (normals.Count == vertices.Count) mesh.normals = normals.ToArray();
                    if (colours.Count == vertices.Count) mesh.colors32 = colours.ToArray();
                    if (uv.Count == vertices.Count) mesh.uv = uv.ToArray();
                    mesh.subMeshCount = subMeshes.Count;
                    for (int g = 0; g < subMeshes.Count; g++) mesh.SetTriangles(subMeshes[g], g);
                    // Needed because the vertices moved, and stale bounds would cull the mesh in
                    // the wrong place.
                    mesh.RecalculateBounds();

                    directFilter.sharedMesh = mesh;
                    directRenderer.sharedMaterials = materials;
                }
                else
                {
                    // Non-readable meshes get a draw-only fallback.
                    UnityEngine.Object.Destroy(direct);
                    for (int g = 0; g < parts; g++)
                    {
                        // Sub-meshes without a material are not queued, since DrawMesh needs one.
                        if (g >= materials.Length || materials[g] == null) continue;
                        draws.Add(new DrawPart
                        {
                            mesh = oldMesh,
                            sub = start + g,
                            material = materials[g],
                            anchor = mr.transform,
                            toLocal = toLocal,
                            layer = mr.gameObject.layer,
                        });
                    }
                }

                // Stops the world-space combined mesh from also drawing, and disables any LOD
                // group so it no longer controls the renderer.
                mr.enabled = false;
                var group = mr.gameObject.GetComponent<LODGroup>();
                if (group != null) group.enabled = false;
                batchedOriginals.Add(mr);
            }
            catch (Exception e)
            {
                // A failure affects only this renderer, and the loop goes on with the next one.
                log.LogWarning($"[PuzzleConfetti]   could not rebuild '{mr.name}': {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Graphics.DrawMesh renders for one frame only, so it is resubmitted every frame.
    /// </summary>
    void Update()
    {
        // One DrawMesh per render-capable sub-part, submitted every frame.
        foreach (DrawPart part in draws)
        {
            // Parts whose anchor is gone or inactive are skipped, so they disappear with their
            // object.
            if (part.anchor == null || part.mesh == null || part.material == null || !part.anchor.gameObject.activeInHierarchy) continue;
            // toLocal maps the world-space batched vertices into the original's local space, and
            // the anchor's matrix then places them at the copy.
            Graphics.DrawMesh(part.mesh, part.anchor.localToWorldMatrix * part.toLocal, part.material, part.layer, null, part.sub);
        }
    }

    class DrawPart
    {
        public Mesh mesh;
        public int sub;
        public Material material;
        public Transform anchor;
        public Matrix4x4 toLocal;
        public int layer;
    }

    /// <summary>
    /// Builds a slash-joined name path, stopping before stopAt. For example, C under A/B with
    /// stopAt A gives "B/C". With a null stopAt the path runs up to the scene root.
    /// </summary>
    static string PathOf(Transform t, Transform stopAt = null)
    {
        string p = t.name;
        for (Transform x = t.parent; x != null && x != stopAt; x = x.parent) p = x.name + "/" + p;
        return p;
    }

    /// <summary>
    /// Drops cached clips that have been destroyed. When the cache is empty this instance searches
    /// and seeds it, so a search that finds nothing leaves it empty for the next caller. Otherwise
    /// the cache is copied without searching.
    /// </summary>
    void FindClips(Il2CppSystem.Object asset, string assetName)
    {
        knownClips.RemoveAll(c => c == null);
        if (knownClips.Count == 0) { CollectClips(asset, assetName); knownClips.AddRange(clips); }
        else clips.AddRange(knownClips);
    }

    void CollectClips(Il2CppSystem.Object asset, string assetName)
    {
        var names = new List<string>();
        // Reflects over the wrapper's public properties for an AudioClip or a one-argument generic
        // collection of AudioClip. Errors reading any property are swallowed.
        foreach (PropertyInfo info in ((object)asset).GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!info.CanRead || info.GetIndexParameters().Length != 0) continue;
            Type type = info.PropertyType;
            bool direct = type == typeof(AudioClip);
            bool collection = type.IsGenericType && type.GetGenericArguments().Length == 1 && type.GetGenericArguments()[0] == typeof(AudioClip);
            if (info.DeclaringType == ((object)asset).GetType()) names.Add($"{info.Name}:{type.Name}");
            if (!direct && !collection) continue;
            try
            {
                object value = info.GetValue(asset);
                if (value == null) continue;
                if (value is AudioClip one) { clips.Add(one); continue; }
                if (value is Il2CppReferenceArray<AudioClip> array)
                {
                    foreach (AudioClip clip in array) if (clip != null) clips.Add(clip);
                    continue;
                }

                // Other collections are read through their Count and indexer properties by
                // reflection.
                PropertyInfo count = value.GetType().GetProperty("Count");
                PropertyInfo item = value.GetType().GetProperty("Item");
                if (count == null || item == null) continue;
                int total = (int)count.GetValue(value);
                for (int i = 0; i < total; i++)
                    if (item.GetValue(value, new object[] { i }) is AudioClip clip && clip != null) clips.Add(clip);
            }
            catch (Exception) { }
        }

        // The name search runs only when reflection found no clips.
        if (clips.Count > 0) return;

        // Strips an "sfx_" prefix and a "_random" suffix. For example, "SFX_Pop_Random" becomes
        // "pop", and any clip whose name contains that or "confetti" is kept.
        string wanted = assetName.ToLowerInvariant();
        if (wanted.StartsWith("sfx_")) wanted = wanted.Substring(4);
        if (wanted.EndsWith("_random")) wanted = wanted.Substring(0, wanted.Length - 7);
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<AudioClip>()))
        {
            var clip = o.TryCast<AudioClip>();
            if (clip == null) continue;
            string clipName = clip.name.ToLowerInvariant();
            if (clipName.Contains(wanted) || clipName.Contains("confetti")) clips.Add(clip);
        }
    }

    /// <summary>
    /// The latch is set before anything plays, so the sync callback triggered by this push cannot
    /// start a second play.
    /// </summary>
    internal void Fire()
    {
        if (fired) return;
        fired = true;
        if (syncFired != null) syncFired.Push(1);

        int played = 0;
        foreach (ParticleSystem particle in particles)
        {
            if (particle == null) continue;
            // Passing true also plays child systems. A failing system is logged and the rest still
            // play.
            try { particle.Play(true); played++; }
            catch (Exception e) { Plugin.log.LogWarning($"[PuzzleConfetti] '{name}' could not play '{particle.name}': {e.GetType().Name}: {e.Message}"); }
        }

        try
        {
            if (source != null && clips.Count > 0)
            {
                // The integer Range excludes its maximum, so any index into clips can be picked.
                AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Count)];
                source.clip = clip;
                source.Play();
            }
        }
        catch (Exception e) { Plugin.log.LogWarning($"[PuzzleConfetti] '{name}' could not play its sound: {e.GetType().Name}: {e.Message}"); }
    }

    void Start()
    {
        all.Add(this);
        // Wired only if setup created the synced value. Values other than 1 are ignored.
        if (syncFired != null) { syncFired.onChanged = v => { if (v == 1) Fire(); }; syncFired.Register(); }
    }
    void OnDestroy()
    {
        all.Remove(this);
    }
}
