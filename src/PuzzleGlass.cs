using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK;

// A pane of clear glass you can look through and walk into.
//
// Borrows the game's own glass material rather than shipping an asset.
public class PuzzleGlass : MonoBehaviour
{
    private const int GlassLayer = 17;

    internal PuzzleGlassStyle style;
    internal PuzzleGlassSound sound;
    // A wire mesh molded into the glass.
    internal bool wire;

    private static readonly Dictionary<string, UnityEngine.Material?> looks = new();
    private const float WireTilesPerMeter = 6f;
    private const string WireMaterialName = "SoundproofWire";

    private bool set;

    public PuzzleGlass(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Unknown styles fall back to the plain glass material.
    /// </summary>
    private static string LookName(PuzzleGlassStyle s) => s switch
    {
        PuzzleGlassStyle.Rippled => "hhGlass_hifreq", // the vanilla see-through glass ripple
        PuzzleGlassStyle.Clear => "hhGlass_lowfreq", // the vanilla see-through glass clean
        _ => "hhGlass",
    };

    private static string SoundName(PuzzleGlassSound s) => s switch
    {
        PuzzleGlassSound.Thick => "audio glass thick",
        PuzzleGlassSound.Soundproof => "audio voiceblocking glass", // voices can't cross this pane
        _ => "audio glass",
    };

    private void Awake()
    {
        // Guards against running the setup twice on the same object.
        if (set) return;
        set = true;

        BepInEx.Logging.ManualLogSource log = Plugin.log;
        try
        {
            // LOOK: swap the look material onto every renderer already in the wrapper.
            string lookName = LookName(style);
            UnityEngine.Material? look = FindLook(lookName);
            if (look == null)
                log.LogWarning($"[PuzzleGlass] the game's '{lookName}' material wasn't found; '{name}' keeps its own material.");

            int rendererCount = 0;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (look != null)
                {
                    // At least one slot is kept so a renderer with no materials still gets the
                    // glass look.
                    int count = Math.Max(1, r.sharedMaterials.Length);
                    UnityEngine.Material[] glassMats = new UnityEngine.Material[count];
                    for (int i = 0; i < count; i++) glassMats[i] = look;
                    r.sharedMaterials = glassMats;
                }

                // Glass shares the door's voice-blocking layer number.
                r.gameObject.layer = GlassLayer;
                if (wire) AddWire(r);
                rendererCount++;
            }
            if (rendererCount == 0)
                log.LogWarning($"[PuzzleGlass] '{name}' has no renderer, so there is no glass to see.");

            // VOICE: give every collider the game's audio material for this kind of glass.
            string wanted = SoundName(sound);
            UnityEngine.PhysicsMaterial? voiceMaterial = PuzzleSoundProof.FindMaterial(wanted);
            if (voiceMaterial == null)
                log.LogWarning($"[PuzzleGlass] the game's '{wanted}' material wasn't found; '{name}' won't affect voices.");

            int colliderCount = 0;
            foreach (Collider col in GetComponentsInChildren<Collider>(true))
            {
                if (col.isTrigger)
                {
                    log.LogWarning($"[PuzzleGlass] '{col.name}' is a trigger; glass is solid, so it was made solid.");
                    // A trigger would let players pass through, so it is forced solid.
                    col.isTrigger = false;
                }

                col.gameObject.layer = GlassLayer;
                if (voiceMaterial != null) col.sharedMaterial = voiceMaterial;
                colliderCount++;
            }
            if (colliderCount == 0)
                log.LogWarning($"[PuzzleGlass] '{name}' has no collider, so players walk straight through it. Add a Box Collider.");
        }
        catch (Exception ex)
        {
            log.LogWarning($"[PuzzleGlass] '{name}' could not be set up: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // Molds a wire into the glass by giving each renderer a child that copies its
    // mesh, thinned to half along the glass's thickness, with the game's wire material.
    private void AddWire(Renderer glass)
    {
        MeshFilter? filter = glass.GetComponent<MeshFilter>();
        Mesh? mesh = filter != null ? filter.sharedMesh : null;
        if (mesh == null) return;

        UnityEngine.Material? wireLook = FindLook(WireMaterialName);
        if (wireLook == null)
        {
            Plugin.log.LogWarning($"[PuzzleGlass] the game's '{WireMaterialName}' material wasn't found; '{name}' has no wire.");
            return;
        }

        // Sizes are taken in world units so the thinnest axis is found after scaling; Abs undoes
        // negative scale.
        Bounds b = mesh.bounds;
        Vector3 s = Vector3.Scale(b.size, glass.transform.lossyScale);
        s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));

        // The two largest dimensions lie along the glass; the short one is its
        // thickness.
        int axis = s.x <= s.y && s.x <= s.z ? 0 : s.y <= s.z ? 1 : 2;
        Vector3 scale = Vector3.one;
        scale[axis] = 0.5f;

        // Pivot the scale about the mesh's centre rather than the object's own
        // origin, so the wire stays centred in the glass whatever its pivot.
        GameObject wireGo = new("PuzzleGlass wire");
        wireGo.layer = glass.gameObject.layer;
        wireGo.transform.SetParent(glass.transform, false);
        wireGo.transform.localScale = scale;
        // Shifting by centre minus the scaled centre keeps the mesh centre fixed, e.g. centre z
        // 0.2 at scale 0.5 gives an offset of 0.1.
        wireGo.transform.localPosition = b.center - Vector3.Scale(b.center, scale);
        wireGo.AddComponent<MeshFilter>().sharedMesh = mesh;

        MeshRenderer wireRenderer = wireGo.AddComponent<MeshRenderer>();
        // The two axes other than the thickness give the pane's width and height in metres.
        float wireWidth = axis == 0 ? s.z : s.x;
        float wireHeight = axis == 1 ? s.z : s.y;
        // A new material per wire keeps the tiling of one pane from changing the game's shared
        // wire material.
        UnityEngine.Material mat = new(wireLook) { name = "SoundproofWire (PuzzleGlass)" };
        const float TilesPerMeter = WireTilesPerMeter;
        // Both texture names are set since the shader may use either; 6 tiles a metre on a 2 m
        // pane gives 12 repeats.
        mat.SetTextureScale("_AlbedoMap", new Vector2(wireWidth * TilesPerMeter, wireHeight * TilesPerMeter));
        mat.SetTextureScale("_MainTex", new Vector2(wireWidth * TilesPerMeter, wireHeight * TilesPerMeter));

        int count = Mathf.Max(1, mesh.subMeshCount);
        UnityEngine.Material[] mats = new UnityEngine.Material[count];
        for (int i = 0; i < count; i++) mats[i] = mat;
        wireRenderer.sharedMaterials = mats;
    }

    private static UnityEngine.Material? FindLook(string wanted)
    {
        // A cached material that Unity has since destroyed compares as null, so the scan runs
        // again.
        if (looks.TryGetValue(wanted, out UnityEngine.Material? cached) && cached != null) return cached;
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<UnityEngine.Material>()))
        {
            UnityEngine.Material? m = o.TryCast<UnityEngine.Material>();
            if (m != null && m.name == wanted) { looks[wanted] = m; return m; }
        }
        return null;
    }
}
