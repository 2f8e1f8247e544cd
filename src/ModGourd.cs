using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace BigPuzzleSDK
{
    /// <summary>
    /// How modded and vanilla gourds are kept apart.
    ///
    /// Each gourd we hand to an outcome, and each <c>PropHome</c> that gourd pins in,
    /// is recorded by pointer. A modded prop may only go into a modded home and a
    /// vanilla prop only into a vanilla home, unless the prop or the home was
    /// declared as crossing. With nothing modded recorded, vanilla matching and pin
    /// permission are untouched.
    /// </summary>
    internal static class ModGourd
    {
        private static readonly HashSet<nint> moddedProps = new HashSet<nint>();
        private static readonly HashSet<nint> moddedHomes = new HashSet<nint>();

        // Props and homes that may cross the modded/vanilla line.
        private static readonly HashSet<nint> crossProps = new HashSet<nint>();
        private static readonly HashSet<nint> crossHomes = new HashSet<nint>();

        internal static void MakeCrossProp(GameObject go)
        {
            var prop = go != null ? go.GetComponent<Prop>() : null;
            if (prop != null)
            {
                // A crossing prop is also recorded as modded, so the crossProps check in Allowed
                // is reached only through the propModded branch.
                moddedProps.Add(prop.Pointer);
                crossProps.Add(prop.Pointer);
            }
        }

        internal static void MakeCrossHome(PropHome home)
        {
            if (home != null)
            {
                // A crossing home is also recorded as modded; Allowed consults crossHomes only
                // when homeModded is true.
                moddedHomes.Add(home.Pointer);
                crossHomes.Add(home.Pointer);
            }
        }

        internal static void MakeModdedProp(GameObject go)
        {
            var prop = go != null ? go.GetComponent<Prop>() : null;
            if (prop != null) moddedProps.Add(prop.Pointer);
        }

        internal static void MakeModdedHome(PropHome home)
        {
            if (home != null) moddedHomes.Add(home.Pointer);
        }

        internal static void InstallHooks(Harmony harmony)
        {
            try
            {
                MethodInfo safe = AccessTools.Method(typeof(PropHome), nameof(PropHome.IsSafeToPlace));
                if (safe == null) throw new MissingMethodException("PropHome.IsSafeToPlace not found");
                // Without this hook, a refused pair is still stopped by the pin prefixes, so the
                // gourd is dropped rather than shown as placeable.
                harmony.Patch(safe, prefix: new HarmonyMethod(typeof(ModGourd).GetMethod(
                    nameof(SafeToPlacePrefix), BindingFlags.NonPublic | BindingFlags.Static)),
                    postfix: new HarmonyMethod(typeof(ModGourd).GetMethod(
                    nameof(SafeToPlacePostfix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[Gourd] could not hook PropHome.IsSafeToPlace ({e.GetType().Name}: {e.Message}); a refused gourd is dropped instead");
            }

            try
            {
                // The game's own placement check for a held prop, patched so a
                // refusal of the modded rule answers false there too.
                MethodInfo match = AccessTools.Method(typeof(CastableOutcome), nameof(CastableOutcome.MatchesConditions));
                if (match == null) throw new MissingMethodException("CastableOutcome.MatchesConditions not found");
                harmony.Patch(match, postfix: new HarmonyMethod(typeof(ModGourd).GetMethod(
                    nameof(OutcomePostfix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[Gourd] could not hook CastableOutcome.MatchesConditions ({e.GetType().Name}: {e.Message}); a refused gourd is dropped instead");
            }

            // Both pin paths are blocked, the server pin and the predicted client placement, so
            // neither side can place a refused prop.
            Block(harmony, nameof(Prop.ServerSetPinned));
            Block(harmony, nameof(Prop.PredictivelyPlaceInHome));
        }

        /// <summary>
        /// Refuses the outcome's match when the prop the player holds may not go
        /// into the outcome's home under the modded rule.
        /// </summary>
        private static void OutcomePostfix(CastableOutcome __instance,
                                           PlayerCharacter playerCharacter, ref bool __result)
        {
            // A match already refused by the game is left refused; the postfix can only turn true
            // into false, never the reverse.
            if (!__result || __instance == null || playerCharacter == null) return;
            // With nothing modded recorded, every match stands as the game decided, which keeps
            // vanilla play untouched.
            if (moddedProps.Count == 0 && moddedHomes.Count == 0) return;

            try
            {
                PropHome home = __instance.propHome;
                if (home == null) return;
                PlayerHands hands = playerCharacter.hands;
                Prop prop = hands != null ? hands.heldProp : null;
                // With no held prop, nothing can be checked, so the game's answer stands.
                if (prop != null && !Allowed(prop, home)) __result = false;
            }
            catch (Exception) { }
        }

        /// <summary>Lets a prop a script's hook takes hang on it before the game checks the home.</summary>
        private static void SafeToPlacePrefix(PropHome __instance, Prop prop) => PuzzleHook.Prime(prop, __instance);

        /// <summary>
        /// Turns a home's acceptance of a prop into a refusal when the modded rule
        /// does not allow it.
        /// </summary>
        private static void SafeToPlacePostfix(PropHome __instance, Prop prop, ref bool __result)
        {
            // Only narrows the game's answer: a refusal by the game is never overturned.
            if (__result && !Allowed(prop, __instance)) __result = false;
        }

        /// <summary>Whether a prop may be accepted into a home at all.</summary>
        /// <remarks>
        /// <c>prop</c> is the Il2Cpp proxy, so membership is tested by pointer.
        /// Inventories, receptacles, the Idol and homes held by a character accept
        /// any prop that is not a reward gourd.
        /// </remarks>
        private static bool Allowed(Prop prop, PropHome home)
        {
            if (prop == null || home == null) return true;
            // A script's hook decides for its own home, and keeps props it lets hang off the game's.
            if (PuzzleHook.Decide(prop, home, out bool hooked)) return hooked;
            // Empty sets mean every pair is on the same side, so this only skips the work the
            // pointer checks would do anyway.
            if (moddedProps.Count == 0 && moddedHomes.Count == 0) return true;

            try
            {
                bool open = home.isInventory
                            || home.name.StartsWith("GoesIn")
                            || home.pinGroup.ToString().StartsWith("GoesIn")
                            || home.pinGroup == PropGroup.Idol
                            || home.parentCharacter != null;
                // An open home still goes through the pointer check below when the prop is a
                // reward gourd, so gourds never slip into inventories or receptacles unchecked. If
                // any lookup here throws, the same pointer check decides.
                if (open && prop.GetComponent<RewardGourd>() == null) return true;
            }
            catch (Exception) { }

            bool propModded = moddedProps.Contains(prop.Pointer);
            bool homeModded = moddedHomes.Contains(home.Pointer);
            // Same side on both, whether both modded or both vanilla, is always allowed; only a
            // crossing needs a declaration.
            if (propModded == homeModded) return true;

            // A crossing is allowed only where the prop or the home was declared
            // as crossing.
            if (propModded && crossProps.Contains(prop.Pointer)) return true;
            if (homeModded && crossHomes.Contains(home.Pointer)) return true;

            return false;
        }

        /// <summary>
        /// Prefixes a <c>Prop</c> method with <see cref="AllowPin"/>, so a pin into a
        /// home the modded rule refuses is skipped.
        /// </summary>
        private static void Block(Harmony harmony, string method)
        {
            try
            {
                MethodInfo original = AccessTools.Method(typeof(Prop), method);
                if (original == null) throw new MissingMethodException($"Prop.{method} not found");
                harmony.Patch(original,
                              prefix: new HarmonyMethod(typeof(ModGourd).GetMethod(
                                  nameof(AllowPin), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[Gourd] could not hook Prop.{method} ({e.GetType().Name}: {e.Message}); modded and vanilla gourds are not kept apart");
            }
        }

        // Returning false skips the game's pin.
        private static bool AllowPin(Prop __instance, PropHome propHome)
        {
            // False makes Harmony skip the original pin, so a refused prop stays where it was.
            return Allowed(__instance, propHome);
        }

        /// <summary>
        /// Pointers are only meaningful while their objects live, so all four sets are emptied
        /// together to keep crossing entries from outliving their modded entries.
        /// </summary>
        internal static void Clear()
        {
            moddedProps.Clear(); moddedHomes.Clear();
            crossProps.Clear(); crossHomes.Clear();
        }

        internal static bool IsModded(GameObject go)
        {
            var prop = go != null ? go.GetComponent<Prop>() : null;
            return prop != null && moddedProps.Contains(prop.Pointer);
        }

        /// <summary>
        /// Teal every colour channel the prop uses and mute its emission.
        ///
        /// Reads the prop's own <see cref="PropertyBlockHelper"/> settings: colour
        /// channels become teal, emission colours black, and emission floats zero.
        /// </summary>
        internal static void Tint(GameObject go)
        {
            if (go == null) return;
            // True includes inactive children, so parts hidden at tint time are coloured too.
            foreach (var comp in go.GetComponentsInChildren(Il2CppType.Of<PropertyBlockHelper>(), true))
            {
                if (comp == null) continue;
                var helper = comp.TryCast<PropertyBlockHelper>();
                if (helper == null) continue;
                try
                {
                    var colors = helper.colorSettings;
                    for (int i = 0; colors != null && i < colors.Count; i++)
                    {
                        var c = colors[i];
                        // Emission colours are set to black rather than teal so the tint does not
                        // glow; every other colour channel gets the same Teal. A null property
                        // name counts as non-emission.
                        c.color = (c.propertyName ?? "").ToLowerInvariant().Contains("emission") ? Color.black : Teal;
                        // Elements are written back by index, since the element is changed on a
                        // local copy.
                        colors[i] = c;
                    }

                    var floats = helper.floatSettings;
                    for (int i = 0; floats != null && i < floats.Count; i++)
                    {
                        var f = floats[i];
                        // Only emission floats are zeroed; other float properties keep their
                        // values.
                        if (!(f.propertyName ?? "").ToLowerInvariant().Contains("emission")) continue;
                        f.floatValue = 0f;
                        floats[i] = f;
                    }

                    // Refresh applies the changed settings; without it the edited values would not
                    // show.
                    helper.Refresh();
                }
                catch (Exception e)
                {
                    // A failure on one helper is logged and the loop goes on with the remaining
                    // helpers.
                    Plugin.log.LogWarning($"[Gourd] could not colour '{helper.name}': {e.GetType().Name}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// RGB 0.15, 0.75, 0.70 at full alpha: mostly green and blue, little red, giving the teal
        /// of modded items.
        /// </summary>
        internal static readonly Color Teal = new Color(.15f, .75f, .70f, 1f);
    }
}
