using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// Whether the telescope filter (lobby vision) is showing on this machine, checked
/// at most once a frame.
/// </summary>
internal static class LobbyVision
{
    private static bool hooked;
    private static bool on;
    private static bool volumeFailed;
    private static int checkedFrame = -1;

    internal static bool On
    {
        get
        {
            int frame = Time.frameCount;
            // The filter state is read once a frame and cached, so repeated On reads in a frame
            // are cheap.
            if (frame != checkedFrame)
            {
                checkedFrame = frame;
                // A true from the hook's last announcement wins. Otherwise the filter volume is
                // looked at directly.
                on = hooked || FilterShowing();
            }
            return on;
        }
    }

    private static bool FilterShowing()
    {
        // After one failure the volume is never read again, so the warning is logged only once.
        if (volumeFailed) return false;
        try
        {
            PostProcessingManager manager = PostProcessingManager.instance;
            if (manager is null) return false;
            UnityEngine.Rendering.Volume volume = manager.lobbyVisionPPVolume;
            // The filter counts as showing only when its volume is enabled, active in the scene
            // and weighted more than half.
            return volume != null && volume.enabled && volume.gameObject.activeInHierarchy && volume.weight > 0.5f;
        }
        catch (Exception e)
        {
            volumeFailed = true;
            Plugin.log.LogWarning($"[LobbyVision] could not read the telescope filter ({e.GetType().Name}: {e.Message})");
            return false;
        }
    }

    internal static void InstallHook(Harmony harmony)
    {
        try
        {
            MethodInfo target = AccessTools.Method(typeof(LobbyVisionToggler), "SetLobbyVisionActive");
            if (target == null) throw new MissingMethodException("LobbyVisionToggler.SetLobbyVisionActive not found");
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(LobbyVision).GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic)));
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[LobbyVision] could not hook the telescope filter announcement ({e.GetType().Name}: {e.Message}); using the filter itself");
        }
    }

    private static void Postfix(bool __0)
    {
        // __0 is the first argument of SetLobbyVisionActive, the state the game announced.
        hooked = __0;
    }
}

/// <summary>
/// The plugin's entry point: hooks the game, registers the SDK's components with
/// IL2CPP and looks for .puzzlepack files.
/// </summary>
[BepInPlugin("garnetor.BigPuzzleSDK", "Big Puzzle SDK", "1.0.0")]
public class Plugin : BasePlugin
{
    internal const string Version = "1.0.0";

    internal static ManualLogSource log;

    // Turns on the creator keys (ctrl+F1 teleport, ctrl+F2 reload, ctrl+F3 template dump).
    internal static ConfigEntry<bool> devKeys;

    public override void Load()
    {
        log = Log;
        devKeys = Config.Bind("Creator", "DevKeys", false,
            "Turns on the puzzle creator keys: Ctrl+F1 teleports to a puzzle's debugTeleport, Ctrl+F2 reloads every puzzle (host only, for everyone), Ctrl+F3 dumps the game's templates to BepInEx/BigPuzzleSDK_TemplateDump.txt. Leave off when just playing.");
        if (devKeys.Value) log.LogInfo("[Puzzle] Creator keys on: Ctrl+F1 teleport, Ctrl+F2 reload, Ctrl+F3 template dump.");

        Harmony harmony = new Harmony("garnetor.BigPuzzleSDK");

        harmony.PatchAll();
        SyncedValue.InstallHook(harmony);
        LobbyVision.InstallHook(harmony);
        PuzzleAudio.InstallHooks(harmony);
        ModGourd.InstallHooks(harmony);
        PuzzleSave.InstallHooks(harmony);
        SoundPegAudio.InstallHook(harmony);
        HeldJoinFix.InstallHook(harmony);
        LobbyData.Install(harmony);
        SdkJoinGate.Install(harmony);
        ItemUse.Install(harmony);

        // IL2CPP needs a type registered before it can attach to a GameObject.
        // Base classes from this assembly are registered first.
        foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
        {
            if (!type.IsAbstract && typeof(MonoBehaviour).IsAssignableFrom(type))
                RegisterType(type);
        }

        PuzzleLibrary.Scan();

        GameObject host = new GameObject("BigPuzzleSDK");
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<BigPuzzleEditor>();
    }

    private static readonly HashSet<Type> registered = new HashSet<Type>();

    private static void RegisterType(Type t)
    {
        if (!registered.Add(t)) return;
        // Registers a base class from this assembly first. IL2CPP needs a parent type injected
        // before any class derived from it. The set stops a type being registered twice.
        if (t.BaseType != null && t.BaseType.Assembly == t.Assembly)
        {
            RegisterType(t.BaseType);
        }
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp(t);
    }
}

public class BigPuzzleEditor : MonoBehaviour
{
    private const float LoadDelaySeconds = 2f;
    private int teleportIndex;

    /// <summary>The script looking after the puzzles.</summary>
    internal static BigPuzzleEditor instance;

    private bool reloadRequested;
    private readonly List<GameObject> activePuzzles = new List<GameObject>();

    /// <summary>
    /// Which host puzzle list the loaded puzzles stand for; null when none were
    /// built for a host.
    /// </summary>
    private string builtFor;

    public BigPuzzleEditor(IntPtr ptr) : base(ptr)
    {
    }

    private void Start()
    {
        instance = this;
        ReloadChannel.onReload = () => { reloadRequested = true; };

        WorldManager.OnWorldManagerStart += (Il2CppSystem.Action)new Action(() =>
        {
            // Polls every half second until the local player exists. WaitForPlayer then stops the
            // polling and loads after LoadDelaySeconds.
            InvokeRepeating(nameof(WaitForPlayer), 0f, 0.5f);
        });
    }

    private void WaitForPlayer()
    {
        if (NetworkClient.localPlayer == null) return;
        CancelInvoke(nameof(WaitForPlayer));
        Invoke(nameof(LoadPuzzle), LoadDelaySeconds);
    }

    /// <summary>Every .puzzlepack under the plugins folder, in load order.</summary>
    internal static List<string> FindPuzzlePacks()
    {
        List<string> found = new List<string>();
        try
        {
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.puzzlepack", SearchOption.AllDirectories))
                found.Add(path);
        }
        catch (Exception e)
        {
            Plugin.log.LogError($"[Puzzle] Could not search for puzzle packs: {e.GetType().Name}: {e.Message}");
        }

        // Sorted by file name first and full path second, without regard to case. Every machine
        // then gets the same order wherever the packs sit under the plugins folder.
        found.Sort((a, b) =>
        {
            int c = string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });
        return found;
    }

    private void LoadPuzzle()
    {
        // A reload cancels the delayed steps of the previous load so they do not run against
        // torn-down puzzles.
        CancelInvoke(nameof(ApplySavedGourds));
        CancelInvoke(nameof(CleanRegistries));

        // Let the save code note what it needs before anything is torn down.
        PuzzleSave.BeforeBuild();

        // Despawn the networked items left from the last load.
        NetItems.UnspawnAll();
        // Remove the vanilla copies BEFORE the old puzzles are torn down.
        PuzzleVanillaCopy.DestroyAllProps();

        // Let go of any pose-able pieces a player is still gripping before their
        // puzzle is destroyed.
        PoseRelease.EmptyPosesIn(activePuzzles);

        // DestroyImmediate, not Destroy, so the old puzzles are gone before the new ones with the
        // same names are built in this same frame.
        foreach (GameObject old in activePuzzles)
        {
            if (old != null) UnityEngine.Object.DestroyImmediate(old);
        }
        activePuzzles.Clear();
        // Cleared so the next host list is built even if it matches the one before.
        builtFor = null;

        // Drop any host puzzle list that has not been built yet.
        HostPuzzleQueue.puzzles = null;

        List<PuzzlePack> packs = PuzzleLibrary.packs;

        // Ticket numbers are handed out again in the order puzzles are built.
        foreach (PuzzlePack p in packs) p.firstTicket = -1;
        PuzzleLoader.BeginLoadAll();

        // A client on a server waits for the host's answer to the handshake
        // rather than building its own puzzles.
        if (NetworkClient.active && !NetworkServer.active)
        {
            SdkHandshake.AnswerAgain();
            Plugin.log.LogInfo("[Puzzle] waiting for the host's list of puzzles");
        }
        else if (packs.Count == 0)
        {
            Plugin.log.LogInfo($"[Puzzle] No .puzzlepack files found under {Paths.PluginPath}");
        }
        else
        {
            List<string> spawned = new List<string>();
            foreach (PuzzlePack pack in packs)
            {
                GameObject spawnedPuzzle = PuzzleLoader.LoadPuzzlePackage(pack);
                if (spawnedPuzzle == null) continue;

                activePuzzles.Add(spawnedPuzzle);
                spawned.Add(spawnedPuzzle.name);
            }

            Plugin.log.LogInfo($"[Puzzle] {activePuzzles.Count} of {packs.Count} puzzle(s) loaded: {string.Join(", ", spawned)}; {Tickets.Summary()}");

            PuzzleSave.ApplyBuilt();

            // Saved gourds are applied after the cleanup at 0.5 s, giving the puzzles time to
            // settle.
            Invoke(nameof(ApplySavedGourds), 1.5f);
            Invoke(nameof(CleanRegistries), 0.5f);
        }
    }

    /// <summary>Runs the registry cleanup once the puzzles have settled.</summary>
    private void CleanRegistries()
    {
        RegistryCleanup.Run();
    }

    /// <summary>
    /// Refreshes the switches a player was already holding when the puzzles were
    /// built. Safe to repeat.
    /// </summary>
    private void RefreshHeldSwitches()
    {
        HeldSwitchRefresh.Run();
    }

    private void ApplySavedGourds()
    {
        PuzzleSave.ApplyGourds();
    }

    private void Update()
    {
        NetItems.Tick();
        HeldJoinFix.Tick();
        PuzzleAudio.Tick();
        SyncedValue.Tick();
        SyncedVars.Tick();
        SyncedStore.Tick();
        PlayerCommands.Tick();
        SdkHandshake.Tick();
        ItemUse.Tick();
        ItemUseAnimation.Tick();

        // The host's own puzzle list arrived (or changed): build it here.
        if (HostPuzzleQueue.puzzles != null) BuildHostPuzzles();
        HostNotice.Tick();
        JoinPopup.Tick();

        bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool devOn = Plugin.devKeys != null && Plugin.devKeys.Value && ctrlHeld;
        bool devHost = devOn && SdkHandshake.DevKeysAllowed;
        // Say why when a key would have fired but the session has the puzzle
        // creator keys off.
        if (devOn && !devHost && (Input.GetKeyDown(KeyCode.F1) || Input.GetKeyDown(KeyCode.F2)))
            Plugin.log.LogInfo("[Puzzle] Creator keys are off in this session: every player needs DevKeys turned on.");
        // Only the host, or single player, rebuilds. The reload is announced so the others rebuild
        // in step.
        if (devHost && Input.GetKeyDown(KeyCode.F2))
        {
            // With no client active this is single player and counts as the host.
            if (SyncedValue.IsHost || !NetworkClient.active)
            {
                // Snapshot the LIVE state first so rebuilt machines continue
                // where they were.
                PuzzleSave.SnapshotForReload();
                PuzzleLibrary.Scan();
                LoadPuzzle();
                // Everyone else rebuilds too.
                ReloadChannel.Announce();
            }
            else
            {
                Plugin.log.LogInfo("[Puzzle] Ctrl+F2: only the host can reload the puzzles.");
            }
        }

        // The host reloaded (ctrl+F2): the same rebuild runs here.
        if (reloadRequested)
        {
            reloadRequested = false;
            Plugin.log.LogInfo("[Puzzle] the host reloaded the puzzles; reloading here too");
            PuzzleLibrary.Scan();
            LoadPuzzle();
        }

        if (devHost && Input.GetKeyDown(KeyCode.F1))
            TeleportToPuzzle();

        if (devHost && Input.GetKeyDown(KeyCode.F3))
            TemplateDump.Run();
    }

    /// <summary>The loaded puzzles no longer belong to any host.</summary>
    internal void ForgetBuilt()
    {
        // The text is not null, so BuildHostPuzzles tears the current puzzles down. It never
        // matches a real list key, so the next list arrival is rebuilt.
        builtFor = "(new connection)";
    }

    /// <summary>
    /// Builds the host's choice of puzzles from the queue SdkHandshake filled.
    /// Nothing is rebuilt when the loaded puzzles already stand for the same list.
    /// </summary>
    private void BuildHostPuzzles()
    {
        string key = HostPuzzleQueue.key;
        List<KeyValuePair<string, int>> wanted = HostPuzzleQueue.puzzles;
        // The queue is cleared before building, so Update builds each arrival only once.
        HostPuzzleQueue.puzzles = null;
        if (wanted == null) return;

        // The host resent the list it was built from, so nothing is torn down.
        if (builtFor == key) return;

        // Coming from another host's puzzles: the old copies and their
        // vanilla copies go first.
        if (builtFor != null)
        {
            PuzzleVanillaCopy.DestroyAllProps();
            // Let go of pose-able pieces before their objects are destroyed.
            PoseRelease.EmptyPosesIn(activePuzzles);
            foreach (GameObject old in activePuzzles)
            {
                if (old != null) UnityEngine.Object.DestroyImmediate(old);
            }
            activePuzzles.Clear();

            PuzzleLoader.BeginLoadAll();
        }

        builtFor = key;
        List<string> spawned = new List<string>();
        int unavailable = 0;
        foreach (KeyValuePair<string, int> entry in wanted)
        {
            PuzzlePack pack = PuzzleLibrary.FindHostPack(entry.Key);
            // A negative number from the host, or a pack that is not here, counts as unavailable
            // in the log rather than being built.
            if (pack == null || entry.Value < 0)
            {
                unavailable++;
                continue;
            }

            GameObject spawnedPuzzle = PuzzleLoader.LoadPuzzlePackage(pack, entry.Value);
            if (spawnedPuzzle == null) continue;

            activePuzzles.Add(spawnedPuzzle);
            spawned.Add(spawnedPuzzle.name);
        }

        // The same cleanup a freshly loaded save gets.
        CancelInvoke(nameof(CleanRegistries));
        Invoke(nameof(CleanRegistries), 0.5f);
        // Cancels only pending refreshes, then queues two. The later one catches switches that
        // settle slowly.
        CancelInvoke(nameof(RefreshHeldSwitches));
        Invoke(nameof(RefreshHeldSwitches), 1f);
        Invoke(nameof(RefreshHeldSwitches), 3f);

        Plugin.log.LogInfo($"[Puzzle] built {activePuzzles.Count} of the host's {wanted.Count} puzzle(s): {string.Join(", ", spawned)}" +
            (unavailable > 0 ? $"; {unavailable} missing or a different version here" : "") +
            $"; {Tickets.Summary()}");
    }

    private void TeleportToPuzzle()
    {
        PuzzleSDK target = null;
        // Destroyed puzzles are dropped first so the modulo runs over live entries only. An empty
        // list skips the loop.
        activePuzzles.RemoveAll(p => p == null);
        for (int attempt = 0; attempt < activePuzzles.Count && target == null; attempt++)
        {
            // Walks round-robin from where the last teleport left off. Each ctrl+F1 moves on to
            // the next puzzle with a debugTeleport and skips those without one. At most one pass
            // is made over the list.
            GameObject p = activePuzzles[teleportIndex % activePuzzles.Count];
            teleportIndex = (teleportIndex + 1) % activePuzzles.Count;

            PuzzleSDK sdk = p.GetComponentInChildren<PuzzleSDK>();
            if (sdk != null && sdk.debugTeleport != null) target = sdk;
        }

        if (target == null)
        {
            Plugin.log.LogWarning("[Puzzle] Ctrl+F1: no loaded puzzle has a debugTeleport set on its PuzzleSDK.");
            return;
        }

        Plugin.log.LogInfo($"[Puzzle] Ctrl+F1: teleporting to '{target.transform.root.name}'");

        NetworkIdentity player = NetworkClient.localPlayer;
        if (player == null) return;

        Vector3 pos = target.debugTeleport.position;

        PlayerCharacter pc = player.GetComponent<PlayerCharacter>();
        Rigidbody body = pc != null ? pc.rb : player.GetComponent<Rigidbody>();

        // The Rigidbody is moved and its velocity zeroed as well as the transform. Otherwise
        // physics could pull the player back or keep the old momentum.
        player.transform.position = pos;
        if (body != null)
        {
            body.position = pos;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }
}

/// <summary>
/// A place in a puzzle where any number of things happen, one after another, the
/// moment the puzzle fires. Add calls while the puzzle is being built; <see cref="Invoke"/>
/// runs them.
///
/// Every call runs on every machine: the host runs them when it fires the event, and
/// the others run them when the host's count reaches them.
/// </summary>
public class PuzzleEvent
{
    private const int Cycle = 100;
    private const int MaxCatchUp = 5;

    private class Call
    {
        public object target;
        public MethodInfo method;
        public object[] args;
        public string description;
    }

    private readonly List<Call> calls = new List<Call>();

    /// <summary>Number of calls added, for the load summary in the console.</summary>
    public int Count => calls.Count;

    /// <summary>Adds a call that runs every time the event fires.</summary>
    public void Add(object target, MethodInfo method, object[] args, string description)
    {
        calls.Add(new Call { target = target, method = method, args = args, description = description });
    }

    private SyncedValue channel;
    private int fired;
    private int lastSeen = -1;

    /// <summary>True for the host with any players around, and for single player.</summary>
    internal static bool RunsHere => NetworkServer.active || !NetworkClient.active;

    /// <summary>Called while the puzzle is being built.</summary>
    internal void AttachChannel(Transform parent, string label)
    {
        channel = new SyncedValue(parent, "event " + label, true);
        // A channel that could not be set up is dropped. Invoke then only runs the calls here, and
        // the other machines never see this event fire.
        if (!channel.Ready) { channel = null; return; }
        channel.onChanged = OnHostFired;
        channel.RegisterSoon();
    }

    /// <summary>
    /// Fires the event everywhere: on every machine in the game right now and on every
    /// machine that joins later. Host only (somewhere with no players it fires here).
    /// </summary>
    public void Invoke()
    {
        // A joined client never fires on its own. Its calls run only through OnHostFired when the
        // host's count changes.
        if (!RunsHere) return;
        RunCalls(1);
        // With no server running there is nobody to tell. The calls have already run here.
        if (channel != null && NetworkServer.active)
        {
            // The count runs 1..Cycle and wraps (100 becomes 1), so it never pushes 0. Each fire
            // is a change the others can see. A gap of Cycle or more fires looks smaller on the
            // far side.
            fired = fired % Cycle + 1;
            channel.Push(fired);
        }
    }

    /// <summary>
    /// Fires the event on this machine only, with nothing sent to anyone else.
    /// </summary>
    public void InvokeLocal() => RunCalls(1);

    private void OnHostFired(int value)
    {
        int times = 1;
        // Runs the calls once for each step the host's count moved, so missed fires are caught up.
        // The step is taken modulo Cycle and kept within 1..MaxCatchUp. For example, seeing 7
        // after 98 gives ((7 - 98) % 100 + 100) % 100 = 9, clamped to 5. The same value seen twice
        // gives 0, raised to 1. On the first value seen there is no earlier count, so the calls
        // run once.
        if (lastSeen >= 0) times = Mathf.Clamp(((value - lastSeen) % Cycle + Cycle) % Cycle, 1, MaxCatchUp);
        lastSeen = value;
        RunCalls(times);
    }

    private void RunCalls(int times)
    {
        for (int t = 0; t < times; t++)
        {
            foreach (Call c in calls)
            {
                try
                {
                    c.method.Invoke(c.target, c.args);
                }
                catch (Exception e)
                {
                    // MethodInfo.Invoke wraps the target's exception in a
                    // TargetInvocationException, so the inner one is logged. One failing call is
                    // logged and the rest still run.
                    Exception inner = e.InnerException ?? e;
                    Plugin.log.LogWarning($"[PuzzleEvent] {c.description} failed: {inner.GetType().Name}: {inner.Message}");
                }
            }
        }
    }
}
