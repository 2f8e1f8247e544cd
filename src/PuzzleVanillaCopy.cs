using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using LobbyNetworking;
using Mirror;
using SeaShell;
using UnityEngine;

namespace BigPuzzleSDK
{
    // a puzzle object made out of a single existing game object, copied from a template
    public class PuzzleVanillaCopy : MonoBehaviour
    {
        public PuzzleVanillaCopy(IntPtr ptr) : base(ptr)
        {
        }

        protected GameObject copy;   // assigned in SetupCopy

        internal static readonly List<PuzzleVanillaCopy> all = new List<PuzzleVanillaCopy>();
        internal List<PropHome> Homes => homes;
        readonly List<PeckSwitch> switches = new List<PeckSwitch>(); // switches of the copy that get their own ids
        readonly List<TrackedPeckState> states = new List<TrackedPeckState>(); // states of the copy that get their own ids
        readonly List<PlayerPose> poses = new List<PlayerPose>(); // poses of the copy that get their own ids
        readonly List<PropHome> homes = new List<PropHome>(); // homes of the copy that get their own ids
        List<ushort> ticketIds = new List<ushort>(); // ids handed out for the shells above, in order
        readonly List<ushort> originalTickets = new List<ushort>(); // ids the shells came with, kept before the first pass overwrites them
        readonly List<HeldProp> props = new List<HeldProp>(); // the networked pieces of the copy
        sealed class HeldProp
        {
            public GameObject go;
            public ulong id;             // stable network asset id for this piece
            public PropHome home;        // where it snaps back to (null if it has no home inside the copy)
            public bool spawned;         // already spawned for the network this session
            public bool isProp;          // the piece carries a Prop component
        }
        // the first piece of this object (null when it has none)
        internal GameObject FirstPropObject() => props.Count > 0 ? props[0].go : null;
        // the handled prop of this object, with its id (null when it has none)
        internal Prop FirstProp(out ulong id)
        {
            foreach (var p in props)
            {
                if (!p.isProp || p.go == null)
                    continue;
                id = p.id;
                return p.go.GetComponent<Prop>();
            }
            id = 0;
            return null;
        }
        protected readonly List<PropertyBlockHelper> repaint = new List<PropertyBlockHelper>(); // PropertyBlockHelpers to re-apply once the shader maps have streamed in

        // human name of the copied puzzle object, for log lines
        string Kind => GetType().Name;

        // puzzle components whose props and homes are set up to interact with the game's own
        bool CrossesWithGame => this is PuzzleCirclePeg || this is PuzzleCirclePegBoard || this is PuzzleSoundPeg || this is PuzzleSoundPegAnswer;

        // the key of this object's template in TemplatePaths
        string TemplateKey
        {
            get
            {
                // The blind-mask check comes first, so a blind-mask gate uses that template
                // whether it is one-way or two-way; its one-way form is then made by MakeOneWay.
                if (this is PuzzleNoItemsGate pg && pg.blindMask) return "PuzzleNoItemsGate BlindMask";
                if (this is PuzzleNoItemsGate tg && !tg.oneWay) return "PuzzleNoItemsGate TwoWay";
                if (this is PuzzleHook hook) return hook.UsesPackHanger ? "PuzzleHook PackHanger" : "PuzzleHook";
                return this is PuzzleVanillaItem v && v.itemType == PuzzleVanillaItemType.BuoyRed ? "PuzzleBuoyLight Red"
                     : this is PuzzleVanillaItem b && b.itemType == PuzzleVanillaItemType.Buoy ? "PuzzleBuoyLight"
                     : this is PuzzleVanillaItem p ? "PuzzleVanillaItem " + (p.itemType == PuzzleVanillaItemType.CowbellBig ? "Cowbell"
                                                                           : p.itemType.ToString())
                     : Kind;
            }
        }

        // a game release can ship a template's game object under another name. On a miss, take
        // a loaded scene-owned prop with the same name that isn't one of ours; a loose one
        // nobody holds is preferred over a held one.
        static GameObject FindMovedProp(string[] paths)
        {
            try
            {
                var names = new HashSet<string>();
                foreach (var path in paths)
                {
                    var slash = path.LastIndexOf('/');
                    // Only the last path segment is compared, because a moved object keeps its
                    // name but not its parent path.
                    names.Add(slash < 0 ? path : path.Substring(slash + 1));
                }
                // Used only when no loose prop with a matching name is found.
                GameObject residue = null; // a same-named prop that is held by something
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Prop>()))
                {
                    var p = o != null ? o.TryCast<Prop>() : null;
                    // Objects with no valid scene are assets or prefabs rather than loaded
                    // instances, so they are skipped.
                    if (p == null || !p.gameObject.scene.IsValid() || !names.Contains(p.gameObject.name))
                        continue;
                    // our own spawns, mod props, and props inside a load holder
                    if (p.GetComponentInParent<PuzzleVanillaCopy>() != null
                        || ModGourd.IsModded(p.gameObject)
                        || Templates.FullPath(p.transform).Contains("PuzzleLoadHolder"))
                        continue;
                    var empty = false;
                    // Reading the holder can throw through interop; in that case the prop is
                    // treated as held.
                    try { empty = p.exclusiveHolder == null; }
                    catch (Exception) { }
                    if (empty)
                        return p.gameObject; // the right one: a loose prop nobody holds
                    if (residue == null)
                        residue = p.gameObject; // a held copy: remember it, but look for a loose prop first
                }
                return residue;
            }
            catch (Exception) { }
            return null;
        }

        // builds the copy of the template under this object
        internal void SetupCopy(int index)
        {
            var log = Plugin.log;
            if (!TemplatePaths.TryGetValue(TemplateKey, out string[] paths))
            {
                log.LogWarning($"[{Kind}] has no template path.");
                return;
            }

            var go = Templates.Find(paths);
            if (go == null && this is PuzzleVanillaItem)
            {
                go = FindMovedProp(paths);
                if (go != null)
                    Templates.FoundBySearch(this, TemplateKey, paths[0], go);
            }
            if (go == null)
            {
                log.LogWarning($"[{Kind}] The game object it copies isn't loaded in this lobby ({paths[0]}), so '{name}' has nothing to copy.");
                return;
            }

            // a buoy is copied from its resting template
            if (this is PuzzleVanillaItem bp && bp.IsBuoy) go = bp.RestingTemplate(go);

            // Taken from the template before cloning, so the copy can be given the template's
            // world size wherever it is parented.
            var templateScale = go.transform.lossyScale;
            copy = Templates.Clone(go, transform);
            copy.name = "Vanilla" + Kind.Replace("Puzzle", "");
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // the pomodoro holder template needs its own offset and rotation
            if (this is PuzzleTimerGoal && go.name == "pomodoro_holder")
            {
                copy.transform.localPosition = new Vector3(0, 0.65f, 0);
                copy.transform.localRotation = Quaternion.Euler(270, 0, 0);
            }

            // keep the same world size despite the parent's scale
            var parentScale = transform.lossyScale;
            // Each axis divides the template's world scale by this object's world scale: a
            // template at 2 under a parent at 4 gets 0.5 and ends up at 2 again. A parent axis
            // near zero can't be divided by, so that axis keeps the template's scale unchanged.
            copy.transform.localScale = new Vector3(
                Mathf.Approximately(parentScale.x, 0f) ? templateScale.x : templateScale.x / parentScale.x,
                Mathf.Approximately(parentScale.y, 0f) ? templateScale.y : templateScale.y / parentScale.y,
                Mathf.Approximately(parentScale.z, 0f) ? templateScale.z : templateScale.z / parentScale.z);

            // saving and scene components off
            var doomed = new List<Component>();
            // Strips components whose IL2CPP type name is listed in RemovedComponents, searching
            // inactive children too; names are matched exactly, so a subclass under another name
            // stays.
            foreach (var c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Component>(), true))
                if (c != null && RemovedComponents.Contains(c.GetIl2CppType().Name))
                    doomed.Add(c);
            // Collected first and destroyed afterwards, so the array being walked is never changed
            // while it is read.
            foreach (var c in doomed) UnityEngine.Object.DestroyImmediate(c);

            // a blind-mask gate that only opens one way
            if (this is PuzzleNoItemsGate g && g.blindMask && g.oneWay)
                MakeOneWay(copy);

            if (this is PuzzleTimerSpawner ts)
                ts.ApplyTime(copy);

            if (this is PuzzleSoundPeg sp)
                SoundPegAudio.Apply(this, copy, sp.sound, sp.customClip);
            if (this is PuzzleSoundPegAnswer sa)
            {
                // the answer starts on track 1
                SoundPegAudio.Apply(this, copy, PuzzleSoundTrack.Sound1, null);
                sa.SetupSound(copy);
            }

            if (this is PuzzleCountInput ci)
                ci.SetupCounter(copy);
            if (this is PuzzleButtonNHold bh)
                bh.SetupButton(copy);
            if (this is PuzzleItem pi)
                pi.SetupItem(copy);
            if (this is PuzzleCountValidator vs)
                vs.SetupScreen(copy);

            // a peg takes the colour painted onto its copy
            if (this is PuzzleCirclePeg pc && pc != null)
                pc.ApplyColor(copy);

            if (this is PuzzleFireworkLauncher pf)
            {
                pf.RemoveButton(copy);
                pf.ApplyColor(copy);
            }
            if (this is PuzzleVanillaItem bw && bw.IsBuoy)
            {
                bw.EnsureBuoy(copy);
                bw.ResetBuoy(copy);
                bw.RemoveBase(copy);
            }
            if (this is PuzzleVanillaItem pv)
                pv.SetupItem(copy);

            // every networked piece of the copy is deactivated, stripped of its identity and
            // original holder, and given a stable id of its own; its home is kept only when
            // it lies inside the copy
            int pieceIndex = 0;
            foreach (var c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<NetworkIdentity>(), true))
            {
                if (c == null) continue;
                var pieceGo = c.gameObject;
                var pieceProp = pieceGo.GetComponent<Prop>();
                PropHome home = null;
                try { home = pieceProp != null ? pieceProp.startHome : null; }
                catch (Exception) { }
                // only homes inside this copy are reachable after re-parenting
                if (home != null && !home.transform.IsChildOf(copy.transform))
                    home = null;

                // Deactivated before its identity is reset and its new id is prepared; Start later
                // either spawns it on the server or sees it turned active by the network.
                pieceGo.SetActive(false);   // so Mirror wakes it fresh once it gets its id
                ResetIdentity(pieceGo);
                Detach(pieceGo);
                if (pieceProp != null)
                {
                    if (CrossesWithGame) ModGourd.MakeCrossProp(pieceGo);
                    else ModGourd.MakeModdedProp(pieceGo);
                }
                var held = new HeldProp { go = pieceGo, home = home, isProp = pieceProp != null };
                // The id comes from this object's transform and the piece's position in the child
                // order, so each piece gets the same id on every peer as long as the hierarchy
                // matches.
                held.id = NetItems.IdFor(transform, "prop" + pieceIndex++);
                NetItems.Prepare(pieceGo, held.id);
                props.Add(held);
            }
            // the kind of game item its prop is, for the hooks that take that kind
            if (this is PuzzleVanillaItem kind) PuzzleHook.NoteKind(FirstProp(out _), kind.itemType);
            // the copy itself is only activated here when it has no identity of its own
            if (copy.GetComponent<NetworkIdentity>() == null)
                copy.SetActive(true);

            // show all the renderers of the copy
            foreach (var c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Renderer>(), true))
            {
                var r = c != null ? c.TryCast<Renderer>() : null;
                if (r != null)
                    r.enabled = true;
            }

            // a hook lets go of the props it carries, and an invisible hook's renderers go off
            // again
            if (this is PuzzleHook hk)
            {
                hk.SetupHook(copy);
                hk.Prepare();
            }

            // hide the placeholder original
            var placeholderRenderer = GetComponent<Renderer>();
            if (placeholderRenderer != null)
                placeholderRenderer.enabled = false;
            var placeholderCollider = GetComponent<Collider>();
            if (placeholderCollider != null)
                placeholderCollider.enabled = false;

            // the switches of the copy
            foreach (var c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<PeckSwitch>(), true))
            {
                var ps = c != null ? c.TryCast<PeckSwitch>() : null;
                if (ps != null)
                    switches.Add(ps);
            }

            // the tracked states of the copy
            foreach (var c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<TrackedPeckState>(), true))
            {
                var s = c != null ? c.TryCast<TrackedPeckState>() : null;
                if (s != null)
                    states.Add(s);
            }

            // the player poses of the copy
            foreach (var c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<PlayerPose>(), true))
            {
                var pose = c != null ? c.TryCast<PlayerPose>() : null;
                if (pose != null)
                    poses.Add(pose);
            }

            // the prop homes of the copy
            foreach (var c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<PropHome>(), true))
            {
                var home = c != null ? c.TryCast<PropHome>() : null;
                if (home == null) continue;
                homes.Add(home);
                if (CrossesWithGame) ModGourd.MakeCrossHome(home);
                else ModGourd.MakeModdedHome(home);
                // the copied home neither pins a prop nor saves under the original's name
                try
                {
                    // Cleared so the copy's home does not hold the template's pinned prop and does
                    // not save or load under the original's saved home name.
                    home.pinnedProp = null;
                    home.saveableHomeName = SaveableHomeName.NONE;
                    home.keepSavedWhenLeavingHome = false;
                }
                catch (Exception) { }
            }

            // ids handed out, one per shell
            ticketIds = Tickets.Allocate(switches.Count + states.Count + poses.Count + homes.Count, $"{Kind} '{name}' ({switches.Count} switches, {states.Count} states, {poses.Count} poses, {homes.Count} homes)");
            // Only writes the new ids here; registering waits until Start, when the copy's
            // components are active.
            AssignTickets(register: false);
        }

        // switches off the back pose and back entries of the gate and paints its plaques
        void MakeOneWay(GameObject gate)
        {
            void MakeBack(string quad, Vector4 albedo)
            {
                foreach (var c in gate.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Transform>(), true))
                {
                    var t = c != null ? c.TryCast<Transform>() : null;
                    if (t == null || t.name != quad)
                        continue;
                    var painter = t.GetComponent<PropertyBlockHelper>();
                    if (painter == null)
                        continue;
                    try
                    {
                        var tints = painter.colorSettings;
                        for (var i = 0; tints != null && i < tints.Count; i++)
                        {
                            var tint = tints[i];
                            // A struct element: it is changed on a local copy and has to be
                            // written back into the list.
                            if (tint.propertyName == "_Tint") { tint.color = OneWayTint; tints[i] = tint; }
                        }
                        var maps = painter.vectorSettings;
                        for (var i = 0; maps != null && i < maps.Count; i++)
                        {
                            var map = maps[i];
                            if (map.propertyName == "_AlbedoMap_ST") { map.vector4 = albedo; maps[i] = map; }
                        }
                        // The painted values only show after Refresh, which RefreshRepaint does
                        // once the copy is active.
                        repaint.Add(painter);
                    }
                    catch (Exception e)
                    {
                        Plugin.log.LogWarning($"[PuzzleNoItemsGate] '{name}': could not paint the one-way plaque: {e.GetType().Name}: {e.Message}");
                    }
                }
            }
            // The two plaques get different albedo offsets, so each one shows a different part of
            // the texture.
            MakeBack("turnstile_plaque", new Vector4(1f, 1f, 0.5f, 0f));
            MakeBack("turnstile_plaque (1)", new Vector4(1f, 1f, 0f, 0.5f));

            var halfTurns = 0;
            foreach (var c in gate.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Transform>(), true))
            {
                var t = c != null ? c.TryCast<Transform>() : null;
                if (t == null)
                    continue;
                // Switching these off blocks passage from back to front; a single gate normally
                // has the back pose and at least one back entry, which is why fewer than two hits
                // triggers a warning.
                if (t.name == "TurnstilePose BackToFront" || t.name.StartsWith("PoseEntryCastableTarget Back"))
                {
                    t.gameObject.SetActive(false);
                    halfTurns++;
                    continue;
                }
            }
            if (halfTurns < 2)
                Plugin.log.LogWarning($"[PuzzleNoItemsGate] '{name}': expected to switch off the back pose and back entry, found {halfTurns} part(s); it may still open both ways.");
        }

        // hand out one ticket per switch, state, pose and home, registering it when asked
        void AssignTickets(bool register)
        {
            // One running index over all four lists, in the order switches, states, poses, homes.
            // Tickets.Allocate was asked for exactly that many ids in SetupCopy, so the order here
            // has to match the order the lists were filled.
            int i = 0;
            foreach (var ps in switches)
            {
                // If fewer ids came back than requested, the remaining shells keep their original
                // tickets.
                if (i >= ticketIds.Count) break;
                // Only active shells are registered. Inactive ones still get the new ticket
                // written, and RegisterAgain can register them later.
                if (!register) originalTickets.Add(ps.ticket);
                if (register && IsAwake(ps))
                    Register(ps.TryCast<ITicketed>(), originalTickets[i], ticketIds[i]);
                ps.useTicket = true;
                ps.ticket = ticketIds[i];
                ps.shellReference = new ShellReference(ticketIds[i]);
                i++;
            }
            foreach (var s in states)
            {
                if (i >= ticketIds.Count) break;
                if (!register) originalTickets.Add(s.ticket);
                if (register && IsAwake(s))
                    Register(s.TryCast<ITicketed>(), originalTickets[i], ticketIds[i]);
                s.ticket = ticketIds[i];
                s.shellReference = new ShellReference(ticketIds[i]);
                i++;
            }
            foreach (var pose in poses)
            {
                if (i >= ticketIds.Count) break;
                if (!register) originalTickets.Add(pose.ticket);
                if (register && IsAwake(pose))
                    Register(TryTicketed(pose), originalTickets[i], ticketIds[i]);
                pose.ticket = ticketIds[i];
                pose.shellReference = new ShellReference(ticketIds[i]);
                i++;
            }
            foreach (var home in homes)
            {
                if (i >= ticketIds.Count) break;
                if (!register) originalTickets.Add(home._ticket_k__BackingField);
                if (register && IsAwake(home))
                    Register(TryTicketed(home), originalTickets[i], ticketIds[i]);
                home._ticket_k__BackingField = ticketIds[i];
                home.shellReference = new ShellReference(ticketIds[i]);
                i++;
            }
        }

        // only components active in the hierarchy are registered
        static bool IsAwake(UnityEngine.Component c)
        {
            try { return c != null && c.gameObject.activeInHierarchy; }
            catch (Exception) { return false; }
        }
        static ITicketed TryTicketed(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o)
        {
            try { return o.TryCast<ITicketed>(); }
            catch (Exception) { return null; }
        }

        void Register(ITicketed item, ushort current, ushort wanted)
        {
            if (item is null) return;
            var office = TicketOffice.instance;
            if (office == null) return;
            try
            {
                // Writes go straight into the office's dictionary, so a removal here takes effect
                // for every lookup that follows.
                var d = office.tickets;   // the live dictionary, not a copy
                // drop the old registration only if it still belongs to this item
                if (current != wanted && d.ContainsKey(current) && d[current].Pointer == item.Pointer)
                    d.Remove(current);
                // Overwrites whatever is registered under the wanted id, so the last copy to
                // register one id owns it.
                d[wanted] = item;
            }
            catch (Exception e) { Plugin.log.LogWarning($"[{Kind}] id registration failed: {e.GetType().Name}: {e.Message}"); }
        }

        void Start()
        {
            all.Add(this);
            AssignTickets(register: true);
            RefreshRepaint();
            if (this is PuzzleSoundPegAnswer sa) sa.StartSound();
            if (this is PuzzleCountInput ci) ci.StartCounter();
            if (this is PuzzleCountValidator vs) vs.StartScreen();
            foreach (var p in props)
            {
                if (p.go == null)
                    continue;
                try
                {
                    if (!p.isProp)
                    {
                        // a piece that isn't a prop takes its identity and is spawned by the server in place
                        ResetIdentity(p.go);
                        NetItems.Prepare(p.go, p.id);
                        // Only the server spawns it; on clients Update shows it once the network
                        // activates it.
                        if (NetworkServer.active && NetItems.Spawn(p.go))
                        {
                            p.spawned = true;
                            ShowRenderers(p.go);
                            RefreshRepaint();
                        }
                        continue;
                    }

                    // remember where it sits, so it can be put back after spawning
                    var pos = p.go.transform.position;
                    var scale = p.go.transform.lossyScale;
                    var rot = p.go.transform.rotation;

                    // on a client an already active prop counts as spawned
                    bool server = NetworkServer.active;
                    // On a client the server spawns the prop, so an active one has already arrived
                    // and is left where it is.
                    if (!server && p.go.activeSelf)
                    {
                        p.spawned = true;
                        continue;
                    }

                    // out of the copy's hierarchy, keeping its world placement
                    p.go.transform.SetParent(null, true);
                    p.go.transform.position = pos;
                    p.go.transform.rotation = rot;
                    p.go.transform.localScale = scale;

                    ResetIdentity(p.go);
                    NetItems.Prepare(p.go, p.id);

                    // only the server spawns it
                    if (!server) continue;
                    if (!NetItems.Spawn(p.go)) continue;
                    p.spawned = true;
                    Detach(p.go);

                    // unpinned, then put back in its home if it has one
                    var prop = p.go.GetComponent<Prop>();
                    if (prop != null)
                    {
                        // Unpinned first so that any pin carried over from the template is dropped
                        // before it is pinned to its own home.
                        try { prop.ServerSetUnpinned(); }
                        catch (Exception) { }
                        if (p.home != null)
                        {
                            try { prop.ServerSetPinned(p.home); }
                            catch (Exception e) { Plugin.log.LogWarning($"[{Kind}] '{name}' could not put '{p.go.name}' back in its holder: {e.GetType().Name}: {e.Message}"); }
                        }
                        else
                        {
                            // no reachable home: stay a loose prop, exactly where it was placed
                            try { prop.SetLoose(); } catch (Exception) { }
                        }
                    }

                    // restore the exact world placement
                    p.go.transform.position = pos;
                    p.go.transform.rotation = rot;
                    ShowRenderers(p.go);
                    RefreshRepaint();
                }
                catch (Exception e)
                {
                    // reflection wraps the real error: unwrap it
                    var inner = e.InnerException ?? e;
                    Plugin.log.LogWarning($"[{Kind}] '{name}' could not spawn '{p.go.name}': {inner.GetType().Name}: {inner.Message}");
                }
            }
        }

        void Update()
        {
            if (this is PuzzleTimerGoal tg) tg.Watch();
            if (this is PuzzleCirclePegBoard bd) bd.Watch();
            if (this is PuzzleCountValidator vs) vs.Watch();
            if (this is PuzzleCountInput ci) ci.Watch();
            if (this is PuzzleButtonNHold bh) bh.Watch();
            if (this is PuzzleItem pi) pi.Watch();
            if (this is PuzzleVanillaItem vi) { vi.Watch(); vi.ApplyPending(); vi.ApplyLight(); vi.WatchFlare(); vi.WatchTorch(); vi.WatchColor(); }
            if (this is PuzzleFireworkLauncher pf) pf.WatchFired();
            if (this is PuzzleHook hk) hk.Watch();
            // Called from every copy's Update, so it runs once per copy each frame.
            FlareSweep.Tick();
            // pieces that became active since (e.g. spawned by the network) get their renderers shown
            foreach (var p in props)
            {
                // Each piece is handled once: the spawned flag is set the first time it is seen
                // active.
                if (p.spawned || p.go == null || !p.go.activeSelf)
                    continue;
                p.spawned = true;
                ShowRenderers(p.go);
                RefreshRepaint();
            }
        }

        // re-applies every registered PropertyBlockHelper that is active
        void RefreshRepaint()
        {
            foreach (var h in repaint)
            {
                try { if (h != null && h.gameObject.activeInHierarchy) h.Refresh(); }
                catch (Exception) { }
            }
        }

        static void ShowRenderers(GameObject go)
        {
            foreach (var c in go.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Renderer>(), true))
            {
                var r = c != null ? c.TryCast<Renderer>() : null;
                if (r != null) r.enabled = true;
            }
        }

        // destroys every prop this mod created for its puzzle objects
        internal static void DestroyAllProps()
        {
            // Walks a snapshot, because destroying objects can trigger OnDestroy, which removes
            // entries from all.
            foreach (var puzzle in all.ToArray())
            {
                if (puzzle == null) continue;
                foreach (var p in puzzle.props)
                {
                    // Only props are destroyed; pieces that aren't props stay under the copy and
                    // are removed along with it.
                    if (p.go == null || !p.isProp) continue;
                    try { UnityEngine.Object.DestroyImmediate(p.go); }
                    catch (Exception) { }
                    // Cleared so that OnDestroy and Update skip it from now on.
                    p.go = null;
                }
            }
        }

        // re-registers the ids of every copy
        internal static void RegisterAgain()
        {
            foreach (var puzzle in all.ToArray())
            {
                if (puzzle == null) continue;
                try { puzzle.AssignTickets(register: true); }
                catch (Exception) { }
            }
        }

        void OnDestroy()
        {
            all.Remove(this);
            foreach (var p in props)
                if (p.go != null && p.isProp) UnityEngine.Object.Destroy(p.go);   // props were detached from us, so they go by hand
        }

        static readonly Dictionary<string, string[]> TemplatePaths = GameRefs.Copies.TemplatePaths;

        // components stripped from a copy
        static readonly HashSet<string> RemovedComponents = new HashSet<string>
        {
            "SaveIdentity", "BuoySaver", "PeckEffectSavableHome", "PeckEffectGourdMap",
            "LandmarkSaveSetter", "CullingLocation", "TerrainAligner", "ClearStamp",
        };

        static readonly Color OneWayTint = new Color(0.774f, 0.091f, 0.119f, 1f);

        // clears the network identity so the piece can be spawned afresh; reflection because
        // these members aren't all publicly writable
        static void ResetIdentity(GameObject go)
        {
            var ni = go.GetComponent<NetworkIdentity>();
            if (ni == null) return;
            // Resetting sceneId and netId to zero makes Mirror treat the piece as new rather than
            // as the template's scene object.
            SetMember(ni, "hasSpawned", false);
            SetMember(ni, "sceneId", 0UL);
            SetMember(ni, "netId", 0U);
        }

        // cuts the prop loose from its original home, parent and saved identity
        static void Detach(GameObject go)
        {
            try
            {
                var prop = go.GetComponent<Prop>();
                if (prop == null) return;
                prop.startHome = null;
                prop.originalParent = null;
                // Pointing to ticket 0 with a blank guid keeps the copy from loading or saving
                // itself as the original prop.
                prop.propHomeShellReference = new ShellReference(0);
                prop.canSaveHomeWithGuid = false;
                prop.savablePropGuid = "";
            }
            catch (Exception e) { Plugin.log.LogWarning($"[Copy] could not detach '{go.name}' from its original holder: {e.GetType().Name}: {e.Message}"); }
        }

        static void SetMember(NetworkIdentity target, string member, object value)
        {
            try
            {
                var p = target.GetType().GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A writable property is tried first and a field second; any failure is ignored,
                // so a member that is missing is simply left as it was.
                if (p != null && p.CanWrite) { p.SetValue(target, value); return; }
                var f = target.GetType().GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) f.SetValue(target, value);
            }
            catch (Exception) { }
        }
    }
}
