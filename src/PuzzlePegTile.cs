using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// One tile, drawn from its own picture sheet.
/// </summary>
public partial class PuzzlePegTile : MonoBehaviour
{
    public PuzzlePegTile(IntPtr ptr) : base(ptr) { }

    internal PuzzlePegSet ImageSet
    {
        [HideFromIl2Cpp]
        get => imageSet;
    }

    public int Image => image;
    internal Texture2D CustomSheet => customSheet;

    void Awake() => all.Add(this);

    internal void SetupTile()
    {
        ManualLogSource log = Plugin.log;

        // A copy of the game's peg tile prop, mounted under this slot until it is spawned.
        GameObject source = Templates.Find(ExactPath);
        if (source == null)
        {
            Il2CppArrayBase<UnityEngine.Object> tiles =
                Resources.FindObjectsOfTypeAll(Il2CppType.Of<PegTileRenderer>());
            for (int index = 0; index < tiles.Count; index++)
            {
                PegTileRenderer found = tiles[index].TryCast<PegTileRenderer>();
                if (found == null || found.name != TemplateName) continue;
                if (found.gameObject.GetComponent<Prop>() == null) continue;
                string path = PathOf(found.transform);
                // Props already held by a puzzle load or mounted as another slot's tile are not
                // taken as a source, so a copy is never made of a copy.
                if (path.Contains("PuzzleLoadHolder") || path.StartsWith("PuzzleTile")) continue;
                if (source == null) source = found.gameObject;   // any real load, as a fallback
                // A match on the preferred rack path wins and ends the search; otherwise the first
                // usable prop found is kept.
                if (path.EndsWith(PreferredPath)) { source = found.gameObject; break; }
            }
            // The search result, even a null one, is handed to the template cache under the exact
            // path.
            Templates.FoundBySearch(this, null, ExactPath, source);
        }
        if (source == null)
        {
            log.LogWarning($"[PuzzlePegTile] No vanilla '{TemplateName}' is loaded, so '{name}' has nothing to copy.");
            return;
        }

        tile = Templates.Clone(source, transform);
        tile.name = "PuzzleTile";
        tile.SetActive(false);
        tile.transform.localPosition = Vector3.zero;
        tile.transform.localRotation = Quaternion.identity;

        // The local scale is set so the tile keeps the source's world size under this slot. For
        // example, a source world scale of 2 under a slot of world scale 4 gives a local scale of
        // 0.5.
        Vector3 from = source.transform.lossyScale;
        Vector3 mine = transform.lossyScale;
        // A zero-sized slot axis would divide by zero, so on that axis the source scale is used as
        // it stands.
        tile.transform.localScale = new Vector3(
            Mathf.Approximately(mine.x, 0f) ? from.x : from.x / mine.x,
            Mathf.Approximately(mine.y, 0f) ? from.y : from.y / mine.y,
            Mathf.Approximately(mine.z, 0f) ? from.z : from.z / mine.z);

        // The clone carries its template's network identity and home; both are cleared so it
        // can be spawned as a prop of its own.
        ResetIdentity(tile);
        DetachFromVanillaHome(tile);
        // The id is taken from this slot's transform, so it comes out the same wherever the same
        // slot is set up.
        netId = NetItems.IdFor(transform, "tile");
        NetItems.Prepare(tile, netId);
        ModGourd.MakeCrossProp(tile);
        face = tile.GetComponent<PegTileRenderer>();

        // The slot itself is hidden: the tile stands in its place.
        Renderer slot = GetComponent<Renderer>();
        if (slot != null) slot.enabled = false;
        Collider slotBody = GetComponent<Collider>();
        if (slotBody != null) slotBody.enabled = false;
    }

    static string PathOf(Transform t)
    {
        string path = t.name;
        for (Transform up = t.parent; up != null; up = up.parent) path = up.name + "/" + path;
        return path;
    }

    void Start()
    {
        if (tile == null) return;
        ManualLogSource log = Plugin.log;

        // On the server the tile is spawned and made a loose prop. A client whose tile is
        // already live leaves it be.
        if (!NetworkServer.active && tile.activeSelf) return;
        try
        {
            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            // The world scale is read before unparenting so it can be put back as the local scale
            // once the tile has no parent.
            Vector3 was = tile.transform.lossyScale;
            // The tile is unparented first, so destroying or moving the slot no longer carries the
            // tile with it.
            tile.transform.SetParent(null, true);
            tile.transform.position = position;
            tile.transform.rotation = rotation;
            tile.transform.localScale = was;    // back to its own overall scale

            ResetIdentity(tile);   // a clone reads as already-spawned, and Spawn skips anything
                                   // that has — so its spawn wouldn't reach the other players
            NetItems.Prepare(tile, netId);
            if (!NetworkServer.active) return;
            // If the spawn fails, the tile is left unspawned and is never woken on the server.
            if (!NetItems.Spawn(tile)) return;
            // The home is cleared again after the spawn, so spawning cannot restore the template's
            // home.
            DetachFromVanillaHome(tile);
            Prop prop = tile.GetComponent<Prop>();
            if (prop != null)
            {
                // An unpin failure is ignored, so the attempt to make the prop loose still runs.
                try { prop.ServerSetUnpinned(); } catch (Exception) { }
                try { prop.SetLoose(); }
                catch (Exception e) { log.LogWarning($"[PuzzlePegTile] SetLoose failed: {e.GetType().Name}: {e.Message}"); }
            }
            // Position and rotation are set again after the prop calls, which may have moved the
            // tile.
            tile.transform.position = position;
            tile.transform.rotation = rotation;
            Woke();
        }
        catch (Exception e)
        {
            // The inner is the real one: every reflection call in the chain wraps what it throws.
            Exception cause = e.InnerException ?? e;
            log.LogWarning($"[PuzzlePegTile] '{name}' could not spawn its tile: {cause.GetType().Name}: {cause.Message}");
        }
    }

    // Once the tile is live: its renderers on, its picture shown, and a repaint scheduled
    // shortly after.
    void Woke()
    {
        // Inactive children are included, so every renderer under the tile is switched on.
        foreach (Component arr in tile.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            Renderer r = arr != null ? arr.TryCast<Renderer>() : null;
            if (r != null) r.enabled = true;
        }
        spawned = true;
        ShowImage();
        // The repaint is set for half a second after waking. For example, waking at 10.0 s
        // repaints at 10.5 s.
        reapplyAt = Time.time + 0.5f;   // the late one — see Update
    }

    // Draws the tile's set and image on its face, from a copy of the artwork table with the custom
    // sheet for a Custom tile, and records them as shown.
    void ShowImage()
    {
        shownImage = image;
        shownSet = imageSet;
        if (face == null) return;
        try
        {
            if (originalData == null) originalData = face.pegTileDataSet;
            face.pegTileDataSet = imageSet == PuzzlePegSet.Custom && customSheet != null && originalData != null
                ? PuzzleDisplay.BuildCustomData(originalData, customSheet, name)
                : originalData;
            face.propGroup = PuzzleDisplay.GroupFor((PuzzleImageSet)imageSet, image);
            face.Refresh();
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzlePegTile] '{name}' could not show image {image}: {e.GetType().Name}: {e.Message}");
        }
    }

    void Update()
    {
        if (tile == null || face == null) return;
        if (!spawned)
        {
            // A tile still inactive is polled each frame until it goes live, which is how clients
            // wake theirs.
            if (tile.activeSelf) Woke();
            return;
        }
        // First-frame image. Some renderers only pick up a new picture when something refreshes
        // them — so repaint once shortly after the tile wakes.
        if (reapplyAt > 0f && Time.time >= reapplyAt)
        {
            reapplyAt = 0f;
            // Setting the shown image to -1 forces the next check to redraw the picture.
            shownImage = -1;
        }
        if (image != shownImage || imageSet != shownSet) ShowImage();

        // The ink rule: the picture is hidden unless the lobby's vision is on, and the renderer
        // is refreshed only on a change.
        if (invisibleInkView)
        {
            int hidden = LobbyVision.On ? 0 : 1;
            if (hidden != shownHidden)
            {
                shownHidden = hidden;
                try
                {
                    face.hidden = hidden == 1;
                    face.Refresh();
                }
                catch (Exception e)
                {
                    Plugin.log.LogWarning($"[PuzzlePegTile] '{name}' could not hide its picture: " +
                                          $"{e.GetType().Name}: {e.Message}");
                    // After a failure, the ink rule is turned off for this tile so it does not
                    // fail again every frame.
                    invisibleInkView = false;
                }
            }
        }
    }

    void OnDestroy()
    {
        all.Remove(this);
        // This slot owns the unparented tile, so the tile is destroyed along with it.
        if (tile != null) UnityEngine.Object.Destroy(tile);
    }

    static void ResetIdentity(GameObject go)
    {
        NetworkIdentity identity = go.GetComponent<NetworkIdentity>();
        if (identity == null) return;
        // The spawned flag, scene id and net id are all cleared, so Mirror treats the clone as a
        // new, unspawned object.
        SetMember(identity, "hasSpawned", false);
        SetMember(identity, "sceneId", 0ul);
        SetMember(identity, "netId", 0u);
    }

    static void SetMember(NetworkIdentity target, string member, object value)
    {
        try
        {
            // Non-public members are searched too. A writable property is tried before a field of
            // the same name.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo property = target.GetType().GetProperty(member, flags);
            if (property != null && property.CanWrite)
            {
                property.SetValue(target, value);
                return;
            }
            FieldInfo field = target.GetType().GetField(member, flags);
            if (field != null) field.SetValue(target, value);
        }
        catch (Exception) { }
    }

    static void DetachFromVanillaHome(GameObject go)
    {
        try
        {
            Prop prop = go.GetComponent<Prop>();
            if (prop == null) return;
            prop.startHome = null;
            prop.originalParent = null;
            prop.propHomeShellReference = new SeaShell.ShellReference((ushort)0);
            prop.canSaveHomeWithGuid = false;
            // The home references and save guid are cleared, so the copy is never saved or
            // returned as the template's prop.
            prop.savablePropGuid = "";
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzlePegTile] could not detach the tile from its home: {e.GetType().Name}: {e.Message}");
        }
    }

    internal static readonly List<PuzzlePegTile> all = new();

    const string ExactPath = "LandmarksPlayerCountAny/BlindfoldFishTrap/Positioner/Rack/PegTileRack_SetA/Pegtiles/PegTileProp1";
    const string TemplateName = "PegTileProp1";
    const string PreferredPath = "PegTileRack_SetA/Pegtiles/PegTileProp1";

    PuzzlePegSet imageSet;
    Texture2D customSheet;
    int image = 1;
    int shownImage = -1;

    PuzzlePegSet shownSet;

    bool invisibleInkView;
    int shownHidden = -1;

    GameObject tile;
    PegTileRenderer face;
    bool spawned;
    ulong netId;
    PegTileDataSet originalData;

    // Some renderers only pick up a fresh render texture when something refreshes them, so the
    // tile's face is repainted once, shortly after it wakes.
    float reapplyAt;
}
