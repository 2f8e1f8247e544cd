/*
 * Makes joining a world with custom puzzles depend on the joining player having the SDK, by
 * patching the game's networking code with Harmony through reflection. On the joining PC,
 * WriterPrefix adds the suffix to the version in the outgoing join request while JoiningSdkLobby
 * is set. On the host, ReceivePrefix strips the suffix before the game's own check runs and
 * refuses requests without it while any puzzle pack is loaded. Install must run first, because it
 * stores the Harmony instance that InstallClient needs, and InstallClient can be called again
 * until the writer is found.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace BigPuzzleSDK;

/// <summary>
/// Turns away join requests from players without the SDK while this world has custom
/// puzzles. A player with the SDK marks their join request by adding "sdk" to the game
/// version they send; the host checks for that suffix and removes it again before the
/// game's own check sees the version.
/// </summary>
internal static class SdkJoinGate
{
    /// <summary>
    /// Matched with an ordinal check at the end of the version, so a version "1.2" goes out as
    /// "1.2sdk" and the host cuts three characters to get "1.2" back.
    /// </summary>
    const string Suffix = "sdk";
    const byte RefusalCode = 2;
    static MethodInfo denyEntry;        // HouseAuthenticator.DenyEntry(connection, code, message)
    /// <summary>
    /// Both the client hook and the host hook set these from the same message type, and both read
    /// them.
    /// </summary>
    static PropertyInfo versionProp;    // InitialialAuthRequestMessage.versionNumber
    static PropertyInfo nameProp;       // InitialialAuthRequestMessage.displayName
    /// <summary>
    /// These cap the log lines at 5 on the joining side and 20 on the host.
    /// </summary>
    static int clientLogs, hostLogs;
    internal static bool JoiningSdkLobby;
    static Harmony harmonyInstance;
    /// <summary>
    /// clientHooked stops the writer from being patched twice; clientTries counts failed attempts
    /// so only the first three failures are logged.
    /// </summary>
    static bool clientHooked;
    static int clientTries;

    internal static void Install(Harmony harmony)
    {
        // Kept so a later call to InstallClient can patch without being handed the Harmony
        // instance.
        harmonyInstance = harmony;
        bool hooked = false;
        // The join request hook goes first; InstallClient can be called again later if the
        // message types it needs aren't loaded yet.
        InstallClient();
        try
        {
            var ha = FindType("Mirror.Authenticators.HouseAuthenticator");
            var receive = ha == null ? null :
                AccessTools.Method(ha, "OnInitialAuthRequestMessage");
            denyEntry = ha == null ? null : AccessTools.Method(ha, "DenyEntry");
            // The second parameter of the receive method is the join request message; its
            // properties are read here only if the client hook has not already filled them in.
            if (receive != null && versionProp == null)
            {
                versionProp = receive.GetParameters()[1].ParameterType.GetProperty("versionNumber");
                nameProp = receive.GetParameters()[1].ParameterType.GetProperty("displayName");
            }
            // The prefix needs all three members: versionProp to read the version and denyEntry to
            // refuse, so without any one of them joining players are not checked.
            if (receive != null && versionProp != null && denyEntry != null)
            {
                harmony.Patch(receive, prefix: new HarmonyMethod(
                    typeof(SdkJoinGate).GetMethod(nameof(ReceivePrefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
                hooked = true;
            }
            // The postfix is added whenever DenyEntry exists, so refusals by the game itself are
            // logged even if the check above could not be hooked.
            if (denyEntry != null)
                harmony.Patch(denyEntry, postfix: new HarmonyMethod(
                    typeof(SdkJoinGate).GetMethod(nameof(DenyPostfix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning(
                $"[SdkGate] could not hook the game's join check ({e.GetType().Name}: {e.Message}); " +
                "this PC can't check joining players.");
        }
        Plugin.log.LogInfo(
            $"[SdkGate] hooks: marking my join request {(clientHooked ? "ready" : "NOT available yet")}, " +
            $"checking joining players {(hooked ? "ready" : "NOT available")}.");
    }

    /// <summary>Finds a type in any loaded assembly, loading Assembly-CSharp once if it isn't found.</summary>
    static Type FindType(string name)
    {
        // The second pass runs only after trying to load Assembly-CSharp; if the type is still
        // missing, null is returned.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Errors from one assembly are swallowed so the search goes on through the rest.
                try { var t = asm.GetType(name, false); if (t != null) return t; } catch (Exception) { }
            }
            if (pass == 0)
            {
                try { Assembly.Load("Assembly-CSharp"); } catch (Exception) { }
            }
        }
        return null;
    }

    /// <summary>Hooks the writer of my own join request, unless that is already done.</summary>
    internal static void InstallClient()
    {
        if (clientHooked || harmonyInstance == null) return;
        string why = "";
        try
        {
            var generated = FindType("Mirror.GeneratedNetworkCode");
            MethodInfo writer = null;
            if (generated == null) why = "Mirror.GeneratedNetworkCode not found";
            else
            {
                // The writer is picked by its shape, not its name: void, with a NetworkWriter and
                // a join request message as its two parameters; the first match is used.
                foreach (var m in generated.GetMethods(BindingFlags.Static | BindingFlags.Public))
                {
                    var ps = m.GetParameters();
                    if (m.ReturnType == typeof(void) && ps.Length == 2 &&
                        ps[0].ParameterType.Name == "NetworkWriter" &&
                        ps[1].ParameterType.Name == "InitialialAuthRequestMessage")
                    {
                        writer = m;
                        break;
                    }
                }
                if (writer == null)
                    why = "no writer for the join request among " +
                          generated.GetMethods(BindingFlags.Static | BindingFlags.Public).Length + " methods";
            }
            if (writer != null)
            {
                versionProp = writer.GetParameters()[1].ParameterType.GetProperty("versionNumber");
                nameProp = writer.GetParameters()[1].ParameterType.GetProperty("displayName");
                harmonyInstance.Patch(writer, prefix: new HarmonyMethod(
                    typeof(SdkJoinGate).GetMethod(nameof(WriterPrefix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
                clientHooked = true;
                if (clientTries > 0)
                    Plugin.log.LogInfo("[SdkGate] join request hook ready (on attempt " + (clientTries + 1) + ").");
            }
        }
        catch (Exception e)
        {
            why = e.GetType().Name + ": " + (e.InnerException ?? e).Message;
        }
        // clientTries goes up only on a failed attempt, so the third failure is the last one that
        // logs a warning.
        if (!clientHooked && clientTries++ < 3)
            Plugin.log.LogWarning(
                $"[SdkGate] could not hook the join request writer ({why}); this PC won't tell hosts it has the SDK.");
    }

    /// <summary>
    /// Tags my own lobby join request with the suffix while joining a lobby that has SDK data.
    /// </summary>
    static void WriterPrefix(object __1)
    {
        try
        {
            // Unless the lobby is marked as having SDK data, the request is sent as it is.
            if (__1 == null || versionProp == null || !JoiningSdkLobby) return;
            var v = versionProp.GetValue(__1) as string;
            // This check keeps the suffix from being added twice if the same message is written
            // again.
            if (v == null || v.EndsWith(Suffix, StringComparison.Ordinal)) return;
            versionProp.SetValue(__1, v + Suffix);
            if (clientLogs++ < 5)
                Plugin.log.LogInfo(
                    $"[SdkGate] join request sent with the version '{v}{Suffix}' (the lobby has SDK data).");
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[SdkGate] could not mark the join request: {(e.InnerException ?? e).Message}");
        }
    }

    /// <summary>
    /// Returning true lets the game's own handler run; returning false skips it, so a refused
    /// request never reaches the game's check.
    /// </summary>
    static bool ReceivePrefix(object __instance, object __0, object __1)
    {
        try
        {
            if (__1 == null || versionProp == null) return true;
            // The connection with id 0 is always let through.
            if (__0 != null)
            {
                // The connection id is read by reflection; id 0 returns before any check or
                // stripping.
                var cp = __0.GetType().GetProperty("connectionId");
                object cid;
                if (cp != null && (cid = cp.GetValue(__0)) is int conn && conn == 0) return true;
            }
            string v = versionProp.GetValue(__1) as string ?? "";
            string n = nameProp != null ? nameProp.GetValue(__1) as string ?? "?" : "?";
            bool sdk = v.EndsWith(Suffix, StringComparison.Ordinal);
            // The suffix is removed before returning true, so the game compares the plain version
            // against its own.
            if (sdk) versionProp.SetValue(__1, v.Substring(0, v.Length - Suffix.Length));
            // With no packs loaded every request is let through, with or without the suffix.
            bool worldHasSdk = PuzzleLibrary.packs != null && PuzzleLibrary.packs.Count > 0;
            bool refuse = !sdk && worldHasSdk;
            if (hostLogs++ < 20)
                Plugin.log.LogInfo(
                    $"[SdkGate] join request from '{n}': version '{v}', {(sdk ? "has the SDK" : "no SDK")}{(refuse ? " -> refused" : "")}.");
            if (!refuse) return true;
            // The game's own DenyEntry sends the refusal with this code and message; the original
            // handler is then skipped.
            denyEntry.Invoke(__instance, new object[] { __0, RefusalCode,
                "This world uses custom puzzles. Install the Big Puzzle SDK to join." });
            HostNotice.Show(n + " tried to join without the SDK",
                "They were turned away: they would not see the custom puzzles.");
            return false;
        }
        catch (Exception e)
        {
            // Any failure while checking lets the game decide as if this hook were not there.
            Plugin.log.LogWarning($"[SdkGate] could not check a join request, letting the game handle it: {(e.InnerException ?? e).Message}");
            return true;
        }
    }

    static void DenyPostfix(object __0, byte __1, string __2)
    {
        // Exceptions are swallowed so that logging can never disturb the refusal itself.
        try { Plugin.log.LogInfo($"[SdkGate] the game refused a join: code {__1}, message '{__2}'."); }
        catch (Exception) { }
    }
}
