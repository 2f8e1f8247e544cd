namespace BigPuzzleSDK {

    // A copy of a real item (the cowbell), given the model and size of this
    // object. The copied item's own model parts and switch are removed or hidden.

    public class PuzzleItem : PuzzleVanillaCopy, ISavedHeld {

        // Parts removed from the copy by component type, and model children hidden
        // by name.
        private static readonly string[] RemovedParts = GameRefs.Item.RemovedParts;
        private static readonly string[] HiddenModels = GameRefs.Item.HiddenModels;

        // The preset sound sets an item can use, in the order of PuzzleItemSounds.
        private static readonly string[] SoundSets = GameRefs.Item.SoundSets;

        // The sound sets found already, keyed by asset name.
        private static readonly System.Collections.Generic.Dictionary<string, PropAudioReferences> setCache = new System.Collections.Generic.Dictionary<string, PropAudioReferences>();

        private UnityEngine.Transform pivot;

        private PuzzleEvent onPickedUp;
        private PuzzleEvent onDropped;
        // On Use and On Release: the holder put the use button down, and let it go again.
        private PuzzleEvent onUse;
        private PuzzleEvent onRelease;
        // The animation the holder plays while using the item.
        private PuzzleItemUseAnimation useAnimation;

        public PuzzleItem(nint ptr) : base(ptr) { }

        public bool IsHeld { get => held; }

        // Setup, after the copy of the item is made: strips the copied item's own
        // parts, puts this object's model on the bell and moves this object's
        // children under the copy.
        internal void SetupItem(UnityEngine.GameObject copy) {
            var log = Plugin.log;
            prop = copy.GetComponent<Prop>();
            if (prop == null) {
                log.LogWarning($"[PuzzleItem] '{name}': the copied item has no Prop.");
                return;
            }
            copy.transform.localScale = UnityEngine.Vector3.one;
            try { prop.useHeldSwitch = null; } catch (System.Exception) { }
            var remove = new System.Collections.Generic.List<UnityEngine.Object>();
            UnityEngine.Transform bell = null;
            // Inactive children are included, so parts and models under hidden objects are also
            // found and stripped or hidden.
            foreach (var c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<UnityEngine.Component>(), true)) {
                if (c == null) continue;
                string kind = c.GetIl2CppType().Name;
                if (System.Array.IndexOf(RemovedParts, kind) >= 0) remove.Add(c);
                var t = c.TryCast<UnityEngine.Transform>();
                if (t == null) continue;
                if (t.name == SwitchName) remove.Add(t.gameObject);
                else if (t.name == BellName) bell = t;
                else if (System.Array.IndexOf(HiddenModels, t.name) >= 0) t.gameObject.SetActive(false);
            }
            // Removal waits until the search is done, so the list being walked isn't changed under
            // it. DestroyImmediate is used so the later lookups and the collider sizing don't see
            // the removed parts this frame.
            foreach (var c in remove) UnityEngine.Object.DestroyImmediate(c);
            if (bell == null) { log.LogWarning($"[PuzzleItem] '{name}': the copied item has no model to replace."); return; }

            // The pivot's position and rotation, in this object's space.
            var srcMeshFilter = GetComponent<UnityEngine.MeshFilter>();
            var srcRenderer = GetComponent<UnityEngine.MeshRenderer>();
            var bellMeshFilter = bell.GetComponent<UnityEngine.MeshFilter>();
            var bellRenderer = bell.GetComponent<UnityEngine.MeshRenderer>();
            UnityEngine.Vector3 pivotPos = UnityEngine.Vector3.zero;
            UnityEngine.Quaternion pivotRot = UnityEngine.Quaternion.identity;
            // A pivot that is this object itself counts as no pivot, so it is cleared here and the
            // copy keeps its place.
            if (pivot != null && pivot != transform) {
                pivotPos = transform.InverseTransformPoint(pivot.position);
                // The relative rotation of the pivot to this object, inverted. The copy takes the
                // inverse of this, and the bell and moved children take it as is, so the two turns
                // cancel and the model keeps its look.
                pivotRot = UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.Inverse(transform.rotation) * pivot.rotation);
            } else pivot = null;

            // With a pivot set, the copy is placed at the pivot and the bell is
            // offset back, so the model stays where it was.
            if (pivot != null) {
                copy.transform.localPosition = pivotPos;
                copy.transform.localRotation = UnityEngine.Quaternion.Inverse(pivotRot);
            }
            bell.localRotation = pivotRot;
            // The offset is turned by the same rotation as the bell. With a pivot at (0, 1, 0) and
            // no turn, the copy sits at (0, 1, 0) and the bell at (0, -1, 0), so the model stays
            // at this object's origin.
            bell.localPosition = pivotRot * -pivotPos;
            bell.localScale = UnityEngine.Vector3.one;
            log.LogInfo($"[PuzzleItem] '{name}': pivot {(pivot != null ? "at " + pivotPos.ToString("0.###") + ", turned " + pivotRot.eulerAngles.ToString("0") + " (model)" : "not set")}.");
            bool sized = false;
            // Measured over every mesh the model is built from, for sizing the
            // bell's trigger box.
            UnityEngine.Bounds? bounds = null;
            if (srcMeshFilter != null && srcMeshFilter.sharedMesh != null && srcRenderer != null) {
                bellMeshFilter.sharedMesh = srcMeshFilter.sharedMesh;
                bellRenderer.sharedMaterials = srcRenderer.sharedMaterials;
                bellRenderer.enabled = true;
                // The identity matrix is used because the bell now sits where this object's own
                // mesh was.
                bounds = Grow(bounds, srcMeshFilter.sharedMesh.bounds, UnityEngine.Matrix4x4.identity);
                sized = true;
            } else {
                bellRenderer.enabled = false;
            }
            // This object's children (but not the copy or the pivot) lose their
            // colliders and are moved under the copy, turned around the pivot if
            // one is set.
            var moving = new System.Collections.Generic.List<UnityEngine.Transform>();
            for (int i = 0; i < transform.childCount; ++i) {
                var p = transform.GetChild(i);
                // The copy and the pivot are left out so neither is moved under the copy, which
                // would put the copy under itself.
                if (p != null && p.gameObject != copy && p != pivot) moving.Add(p);
            }
            UnityEngine.Transform parent = null;
            // The copy's kernal is preferred as the new parent; if it can't be read, the bell's
            // parent is used.
            try { parent = prop.kernal; } catch (System.Exception) { }
            if (parent == null) parent = bell.parent;
            int taken = 0;
            foreach (var piece in moving) {
                // Colliders are removed before the move so only the bell's box collider stays on
                // the item.
                foreach (var c in piece.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<UnityEngine.Collider>(), true)) {
                    if (c == null) continue;
                    UnityEngine.Object.DestroyImmediate(c);
                    ++taken;
                }
                foreach (var c in piece.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<UnityEngine.MeshFilter>(), true)) {
                    var mf = c == null ? null : c.TryCast<UnityEngine.MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    // The mesh's corners, mapped from the mesh into this object's space.
                    UnityEngine.Matrix4x4 matrix = transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    bounds = Grow(bounds, mf.sharedMesh.bounds, matrix);
                    sized = true;
                }
                var lp = piece.localPosition;
                var lr = piece.localRotation;
                // The local position and rotation are kept through the reparent and then turned
                // about the pivot, matching the bell's offset.
                piece.SetParent(parent, false);
                if (pivot != null) {
                    piece.localPosition = pivotRot * (lp - pivotPos);
                    piece.localRotation = pivotRot * lr;
                }
            }
            if (!sized) {
                log.LogWarning($"[PuzzleItem] '{name}': no mesh found on this object or under it, so the item will be invisible.");
            }
            // The bell's box collider is sized to the measured model, never
            // smaller than 2 cm a side.
            var col = bell.GetComponent<UnityEngine.BoxCollider>();
            if (col != null && bounds.HasValue) {
                col.center = bounds.Value.center;
                // Each side is clamped separately, so a flat model such as a card still gets a 2
                // cm thick trigger.
                col.size = UnityEngine.Vector3.Max(bounds.Value.size, new UnityEngine.Vector3(0.02f, 0.02f, 0.02f));
            }

            ApplyGroups();
            ApplySounds();

            // The id comes from this object's transform, so the same level object gets the same id
            // each time it is set up.
            itemId = NetItems.IdFor(transform, "prop0");
            // Mass is held at 0.01 or more, so zero or negative values still leave the rigidbody a
            // positive mass.
            try { prop.rb.mass = UnityEngine.Mathf.Max(0.01f, mass); }
            catch (System.Exception e) { log.LogWarning($"[PuzzleItem] could not set the mass: {e.GetType().Name}: {e.Message}"); }
        }

        // Whether the item can go in the backpack and on the belt, set through the
        // item's group list.
        private void ApplyGroups() {
            try {
                var groups = prop.propGroups;
                if (groups == null) { Plugin.log.LogWarning($"[PuzzleItem] '{name}': the item has no group list, so belt / backpack can't be set."); return; }
                SetGroup(groups, PropGroup.GoesInBackpack, canBackpack);
                SetGroup(groups, PropGroup.GoesInHolster, canBelt);
                ApplyCustomHomes();
            } catch (System.Exception e) { Plugin.log.LogWarning($"[PuzzleItem] '{name}': could not set belt / backpack: {e.GetType().Name}: {e.Message}"); }
        }

        // The item's custom homes for the same two groups: an entry for a place
        // the item can't go is dropped, and an entry is added for each place it can.
        private void ApplyCustomHomes() {
            try {
                var homes = prop.customHomes;
                var kept = new System.Collections.Generic.List<PropCustomHome>();
                for (int i = 0; homes != null && i < homes.Length; ++i) {
                    string g = homes[i].propGroup.ToString();
                    // Groups are compared by name, so only these two groups are dropped; every
                    // other home is kept.
                    if ((g == "GoesInBackpack" && !canBackpack) || (g == "GoesInHolster" && !canBelt)) continue;
                    kept.Add(homes[i]);
                }
                AddHome(kept, PropGroup.GoesInBackpack, canBackpack);
                AddHome(kept, PropGroup.GoesInHolster, canBelt);
                prop.customHomes = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<PropCustomHome>(kept.ToArray());
            } catch (System.Exception e) { Plugin.log.LogWarning($"[PuzzleItem] '{name}': could not set belt / backpack positions: {e.GetType().Name}: {e.Message}"); }
        }

        private static void AddHome(System.Collections.Generic.List<PropCustomHome> list, PropGroup group, bool wanted) {
            if (!wanted) return;
            // One home per group at most: an existing entry for the group, from the copy or kept
            // above, is left as it is.
            foreach (var h in list) if (h.propGroup == group) return;
            // The struct is boxed in an object so the reflection SetValue calls write into this
            // one copy; on an unboxed struct each call would change a throwaway copy.
            object h1 = default(PropCustomHome);
            var t = typeof(PropCustomHome);
            t.GetField("propGroup").SetValue(h1, group);
            var r = t.GetField("rotation");
            // The rotation is only set if the field exists with the expected type; otherwise the
            // default is left.
            if (r != null && r.FieldType == typeof(UnityEngine.Quaternion)) r.SetValue(h1, UnityEngine.Quaternion.identity);
            list.Add((PropCustomHome)h1);
        }

        // Adds the group if wanted and missing; removes every entry of it if not wanted.
        private static void SetGroup(Il2CppSystem.Collections.Generic.List<PropGroup> groups, PropGroup group, bool wanted) {
            bool has = groups.Contains(group);
            if (wanted && !has) groups.Add(group);
            else if (!wanted && has) { while (groups.Remove(group)) { } }
        }

        // Points the copy's sounds at the chosen preset sound set, taken from a prop
        // already loaded in the scene. If none is found, the cowbell's sounds stay.
        private void ApplySounds() {
            int s = (int)sounds;
            // A value outside the known sets falls back to the first one.
            if (s < 0 || s >= SoundSets.Length) s = 0;
            string asset = SoundSets[s];
            try {
                var set = FindSet(asset);
                if (set == null) { Plugin.log.LogWarning($"[PuzzleItem] '{name}': no '{asset}' sound set is loaded in this lobby, so it keeps the cowbell's sounds."); return; }
                prop.propAudio = set;
            } catch (System.Exception e) { Plugin.log.LogWarning($"[PuzzleItem] '{name}': could not set its sounds: {e.GetType().Name}: {e.Message}"); }
        }

        private PropAudioReferences FindSet(string asset) {
            // A cached entry that reads as null, such as a destroyed asset, is searched again.
            if (setCache.TryGetValue(asset, out var hit) && hit != null) return hit;
            // Only other props in a valid scene are searched.
            foreach (var o in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Prop>())) {
                var p = o == null ? null : o.TryCast<Prop>();
                // This item's own Prop is skipped, so it never picks up the cowbell sounds it
                // already has; props in no valid scene, such as loaded prefabs, are skipped too.
                if (p == null || p.Pointer == prop.Pointer || !p.gameObject.scene.IsValid()) continue;
                PropAudioReferences set = null;
                try { set = p.propAudio; } catch (System.Exception) { }
                if (set == null || set.name != asset) continue;
                setCache[asset] = set;
                return set;
            }
            return null;
        }

        public bool SavesOnReload { get => savesOnReload; }

        // The game's prop the item is made from.
        internal Prop GameProp { get => prop; }

        internal PuzzleItemUseAnimation UseAnimation { get => useAnimation; }

        // On the host: the holder put the use button down (On Use) or let it go (On Release).
        internal void RaiseUse(bool down) {
            if (down) {
                if (onUse != null) onUse.Invoke();
            } else if (onRelease != null) onRelease.Invoke();
        }

        public ulong ItemId { get => itemId; }
        public UnityEngine.MonoBehaviour Owner { get => this; }

        // The items among the copies whose setup found a Prop.
        internal static System.Collections.Generic.IEnumerable<PuzzleItem> Items() {
            foreach (var src in all) {
                var item = src as PuzzleItem;
                if (item != null && item.prop != null) yield return item;
            }
        }

        // Carried, or restored from a save and still near where it was put.
        public bool CountsAsHeld() {
            if (IsCarried()) return true;
            // A restored item counts as held while it stays within SpawnRadius of its spot, even
            // when nobody carries it.
            return fromSave && NearSpawn();
        }

        private bool NearSpawn() {
            // Any error while reading the position counts as not near.
            try { return UnityEngine.Vector3.Distance(prop.transform.position, spawnCenter) <= SpawnRadius; }
            catch (System.Exception) { return false; }
        }

        // Held, in an inventory, or in a home belonging to a character or an inventory.
        internal bool IsCarried() {
            try {
                // Any error counts as not carried.
                if (prop.exclusiveHolder != null || prop.isInInventory) return true;
                var home = prop.currentHome;
                return home != null && (home.parentCharacter != null || home.isInventory);
            } catch (System.Exception) { return false; }
        }

        // Moves a saved item back to where it was, unpinned and at rest.
        public void SendTo(UnityEngine.Vector3 position) {
            try {
                // fromSave is set first, so the item counts as held from its spot at once, even if
                // the move below fails.
                fromSave = true;
                spawnCenter = position;
                var t = prop.transform;
                // The item is unpinned before it moves; if that fails the move still goes ahead.
                try { prop.ServerSetUnpinned(); } catch (System.Exception) { }
                t.position = position;
                var rb = prop.rb;
                if (rb != null) {
                    // The rigidbody is moved too, and its velocity is cleared, so physics neither
                    // pulls it back nor flings it.
                    rb.position = position;
                    rb.linearVelocity = UnityEngine.Vector3.zero;
                    rb.angularVelocity = UnityEngine.Vector3.zero;
                }
            } catch (System.Exception e) { Plugin.log.LogWarning($"[PuzzleItem] '{name}': could not move it to the spawn area: {e.GetType().Name}: {e.Message}"); }
        }

        private const string BellName = "cowbell_large_bell";
        private const string SwitchName = "CowbellSwitchSystem";

        // Grows the bounds by the eight corners of a mesh's bounds, mapped through
        // the matrix.
        private static UnityEngine.Bounds Grow(System.Nullable<UnityEngine.Bounds> into, UnityEngine.Bounds bounds, UnityEngine.Matrix4x4 matrix) {
            UnityEngine.Vector3 c = bounds.center, e = bounds.extents;
            // With no bounds yet, the start is the mapped center with no size, so the first box
            // doesn't include the origin.
            UnityEngine.Bounds b = into ?? new UnityEngine.Bounds(matrix.MultiplyPoint3x4(c), UnityEngine.Vector3.zero);
            for (int i = 0; i < 8; ++i) {
                // The low three bits of i choose the minus or plus extent on x, y and z, giving
                // all eight corners.
                UnityEngine.Vector3 corner = c + new UnityEngine.Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(matrix.MultiplyPoint3x4(corner));
            }
            return b;
        }

        // Checked every 0.1 s: a restored item that has left its spot stops
        // counting as restored, and on the host a change of held state fires
        // the picked-up or dropped event.
        internal void Watch() {
            if (prop == null || UnityEngine.Time.time < nextCheck) return;
            // The next check is set before the work, so a throw below still waits 0.1 s before
            // trying again.
            nextCheck = UnityEngine.Time.time + 0.1f;
            bool now = false;
            try { now = prop._collidersAreHeld || prop._isInInventory; } catch (System.Exception) { }
            // Only the host clears fromSave, once the item is neither held nor carried and has
            // left the spawn radius.
            if (fromSave && PuzzleSDK.IsHost && !now && !IsCarried() && !NearSpawn()) fromSave = false;
            // held is updated on every peer, but only the host fires the events, so each change
            // fires once.
            if (now == held) return;
            held = now;
            if (!PuzzleSDK.IsHost) return;
            if (now) {
                if (onPickedUp != null) onPickedUp.Invoke();
            } else if (onDropped != null) onDropped.Invoke();
        }

        private Prop prop;
        private bool fromSave;
        private ulong itemId;
        private UnityEngine.Vector3 spawnCenter;
        // The distance from the spawn spot within which a restored item still counts as held.
        private const float SpawnRadius = 8f;
        private float mass = 1f;

        private bool held;
        private bool watching;
        private float nextCheck;
        // The sound set the item uses.
        private PuzzleItemSounds sounds = PuzzleItemSounds.Peg;
        // Which of the belt and the backpack the item can be stored in.
        private bool canBelt = true;
        private bool canBackpack = true;
        private bool savesOnReload = true;
    }
}
