using System.Collections.Generic;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// A wall that voices do not pass through. Its colliders get the game's own voice-blocking
/// glass or wood material. The host can open and close the wall, and the state is synced.
/// </summary>
public class PuzzleSoundProof(nint ptr) : MonoBehaviour(ptr)
{
    // The layer every collider of the wall is put on.
    const int GlassLayer = 17;

    // The game's physics materials, cached by name.
    private static readonly Dictionary<string, PhysicsMaterial> materials = new();
    internal PuzzleSoundProofMaterial material;

    private bool applied;
    private bool appliedBlocking;
    private bool blocking = true;
    /// <summary>
    /// Null until SetupSoundproof runs; without it the wall is neither synced nor registered.
    /// </summary>
    SyncedValue sync;
    readonly List<Collider> colliders = new();

    // Awake runs its setup only once.
    private bool @set;

    public bool IsBlocking => blocking;

    internal void SetupSoundproof()
        => sync = new SyncedValue(transform, "soundproof " + name, false, false);

    private void Start()
    {
        if (sync == null) return;
        // Clients take the host's value: 1 means blocking, anything else means open.
        sync.onChanged = v => blocking = v == 1;
        sync.Register();
    }

    private void Update()
    {
        // The host pushes its state every frame.
        if (sync != null && SyncedValue.IsHost) sync.Push(blocking ? 1 : 0);
        // Colliders are touched only on the first frame and when the blocking state changes.
        if (applied && blocking == appliedBlocking) return;
        applied = true;
        appliedBlocking = blocking;
        foreach (var c in colliders)
            if (c != null)
                c.enabled = blocking;
    }

    /// <summary>Voices can't get through this wall.</summary>
    public void Close()
    {
        // Only the host changes the state; on clients the call does nothing.
        if (!PuzzleSDK.IsHost) return;
        blocking = true;
    }

    /// <summary>Voices can get back through this wall.</summary>
    public void Open()
    {
        if (!PuzzleSDK.IsHost) return;
        blocking = false;
    }

    private void Awake()
    {
        // Guards against the setup running twice and adding every collider to the list again.
        if (@set) return;
        @set = true;

        var log = Plugin.log;
        try
        {
            var wallName = material == PuzzleSoundProofMaterial.Glass
                ? "audio voiceblocking glass"
                : "audio voiceblocking wood";
            var surface = FindMaterial(wallName);
            if (surface == null)
                log.LogWarning(
                    $"[PuzzleSoundProof] the game's '{wallName}' material wasn't found; '{name}' won't block voices.");

            var count = 0;
            // Includes inactive children, so colliders that are turned on later are covered as
            // well.
            foreach (var c in GetComponentsInChildren<Collider>(true))
            {
                // Voices pass through triggers.
                if (c.isTrigger)
                {
                    log.LogWarning(
                        $"[PuzzleSoundProof] '{c.name}' is a trigger; voices pass through triggers, " +
                        "so it was made solid.");
                    c.isTrigger = false;
                }

                // Every collider is moved to this layer, even when the material lookup failed.
                c.gameObject.layer = GlassLayer;
                if (surface != null)
                    c.sharedMaterial = surface;
                colliders.Add(c);
                count++;
            }

            if (count == 0)
                log.LogWarning(
                    $"[PuzzleSoundProof] '{name}' has no collider, so it blocks nothing. " +
                    "Add colliders that cover the wall.");
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[PuzzleSoundProof] '{name}' could not be set up: {ex.GetType().Name}: {ex.Message}");
        }
    }

    internal static PhysicsMaterial FindMaterial(string wanted)
    {
        // A cached entry whose object has been destroyed compares equal to null and is searched
        // for again.
        if (materials.TryGetValue(wanted, out var found) && found != null) return found;

        // Search every loaded physics material for the wanted name.
        foreach (var raw in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<PhysicsMaterial>()))
        {
            var material = raw.TryCast<PhysicsMaterial>();
            if (material != null && material.name == wanted)
            {
                materials[wanted] = material;
                return material;
            }
        }
        return null;
    }
}
