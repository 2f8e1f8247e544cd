/*
 * Builds a puzzle from a pack and returns its root object, or null on failure. The pack's asset
 * bundle is opened and its prefab is instantiated under an inactive holder. Materials are switched
 * to the game's shaders, and each saved script is attached: a game or mod type becomes a
 * component, while a creator-dll type becomes a component or a detached instance. The scripts'
 * saved fields are then filled, and the loader auto-links unambiguous pairs, runs a fixed sequence
 * of per-type setup passes and detaches and places the root. Creator dlls are loaded once per
 * content hash and rewritten with Mono.Cecil so their log calls go to CreatorLog and, when needed,
 * their types move into suffixed namespaces. Static caches for types, shaders, assemblies and
 * registration results persist across loads, while BuildRoot and BuildPackId hold values only
 * during LoadPuzzlePackage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace BigPuzzleSDK
{
    public partial class PuzzleLoader
    {
        #region State
        /// <summary>
        /// ResolveType results keyed by the saved full name, including null for names that matched
        /// nothing, so a miss is not rescanned on the next load.
        /// </summary>
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        /// <summary>
        /// Keyed by the uppercase hex SHA-256 of the dll bytes as they arrived, before any
        /// rewriting, so the same file always maps to the Assembly first loaded from it.
        /// </summary>
        static readonly Dictionary<string, Assembly> loadedCreatorAssemblies = new Dictionary<string, Assembly>();
        /// <summary>
        /// EnsureInjected outcome per Type; false is stored as well, so a class that failed to
        /// register is not retried.
        /// </summary>
        static readonly Dictionary<Type, bool> injectedCreatorTypes = new Dictionary<Type, bool>();
        /// <summary>
        /// How many distinct dlls, by hash, have been loaded under each dll name; a non-zero count
        /// makes the next differing copy of that name load under a suffix.
        /// </summary>
        static readonly Dictionary<string, int> creatorLoadCounts = new Dictionary<string, int>();
        /// <summary>
        /// Suffix each creator assembly was loaded with, "" when it kept its own namespaces;
        /// FindCreatorType reads it to find renamed types.
        /// </summary>
        static readonly Dictionary<Assembly, string> creatorSuffixes = new Dictionary<Assembly, string>();
        /// <summary>
        /// Full names of the top-level types of every creator dll loaded so far, stored under their
        /// renamed form when a suffix was applied; LoadCreatorAssemblies checks new dlls against it
        /// for clashes.
        /// </summary>
        static readonly HashSet<string> loadedCreatorTypeNames = new HashSet<string>();
        #endregion

        /// <summary>
        /// Prepares the ticket, network item, audio, reload channel and handshake helpers for a new
        /// round of loading; it builds nothing itself.
        /// </summary>
        public static void BeginLoadAll()
        {
            Tickets.BeginLoad();
            NetItems.BeginLoad();
            PuzzleAudio.Clear();
            ReloadChannel.Prepare();
            SdkHandshake.Prepare();
        }
        #region Loading

        /// <summary>
        /// Returns the detached puzzle root, or null when the bundle or prefab cannot be opened or
        /// any later step throws; startTicket is handed to Tickets.BeginPuzzle, and the resulting
        /// first ticket is stored on the pack only on success.
        /// </summary>
        public static GameObject LoadPuzzlePackage(PuzzlePack puzzlePack, int startTicket = -1)
        {
            // Times the whole build for the log line written in finally.
            Stopwatch totalWatch = Stopwatch.StartNew();
            AssetBundle assetBundle = null;
            GameObject holder = null;
            GameObject root = null;
            try
            {
                PuzzlePackData packData = puzzlePack.data;
                Dictionary<string, Assembly> creatorAssemblies = puzzlePack.assemblies;

                // Returning early here still runs finally, but loadedName is still null, so no
                // "Built" line is logged.
                assetBundle = PuzzleLibrary.OpenBundle(puzzlePack);
                if (assetBundle == null) return null;

                GameObject prefab = BundleAccess.LoadPrefab(assetBundle);
                if (prefab == null) return null;

                // The holder is inactive, so the copy instantiated under it stays inactive in the
                // hierarchy; Unity does not call Awake or OnEnable on components added there until
                // the root is detached from the holder.
                holder = new GameObject("PuzzleLoadHolder");
                holder.SetActive(false);
                // Instantiate hands back the Il2Cpp Object base type; Cast turns it into a
                // GameObject.
                root = UnityEngine.Object.Instantiate(prefab, holder.transform).Cast<GameObject>();
                // rootName is optional; without it the clone keeps Unity's instantiated name.
                if (packData != null && !string.IsNullOrEmpty(packData.rootName))
                    root.name = packData.rootName;

                // Everything the passes below share: the root used to resolve paths, the bundle
                // used for texture and audio values, and the pack's creator assemblies.
                BuildContext ctx = new BuildContext
                {
                    root = root.transform,
                    bundle = assetBundle,
                    creatorAssemblies = creatorAssemblies
                };
                // Exposed while the puzzle is built; cleared again in finally.
                BuildRoot = root.transform;
                BuildPackId = puzzlePack.id;
                // The pack's synced links are numbered from the start again.
                SyncedStore.BeginPuzzle(BuildPackId);

                // Done before any scripts are added, so the setup passes run with this puzzle's
                // ticket range already begun.
                int firstTicket = Tickets.BeginPuzzle(puzzlePack.name, startTicket);

                // Shaders are fixed before scripts are attached.
                FixShaders(root);

                if (packData != null && packData.scripts != null)
                {
                    // Scripts are attached in saved order; that order fixes the pending list, the
                    // index each Setup pass hands out and the per-object order ResolveReference
                    // counts in.
                    foreach (PuzzleScriptData scriptData in packData.scripts)
                    {
                        // An unresolvable path leaves no LoadedScript entry for that script, so
                        // references pointing at it resolve to null.
                        Transform target = FindByPath(ctx.root, scriptData.path);
                        if (target == null)
                        {
                            Plugin.log.LogWarning($"Script '{scriptData.typeName}': object path '{scriptData.path}' not found, skipped.");
                            continue;
                        }
                        // Fields are not set yet; all instances must exist first so references
                        // between scripts can find each other in scriptsByObject.
                        AddScript(target.gameObject, scriptData, ctx);
                    }
                    // Pass 1: instances exist for every component.
                    foreach (PendingScript pending in ctx.pending)
                        ApplyScriptData(pending, ctx);
                    // AutoLink runs after fields are applied because it reads configured values
                    // such as AnswerFromEmpty, ConfiguredFlaps and ConfiguredSlots.
                    AutoLink(ctx);
                    // The passes run in this fixed order, one type at a time; in each pass the
                    // index counts only that type's instances not under a hidden transform, so
                    // three PuzzleButtons with the second hidden get indices 0 and 1.
                    Setup<PuzzleHider>(ctx, (x, i) => x.SetupHider());
                    Setup<PuzzleButton>(ctx, (x, i) => x.SetupInteraction(i));
                    Setup<PuzzleDisplay>(ctx, (x, i) => x.SetupDisplay());
                    Setup<PuzzleProgressBar>(ctx, (x, i) => x.SetupBar());
                    Setup<PuzzleTimer>(ctx, (x, i) => x.SetupTimer());
                    Setup<PuzzleBox>(ctx, (x, i) => x.SetupBox(i));
                    Setup<PuzzleGourdPlinth>(ctx, (x, i) => x.SetupPlinth(i));
                    Setup<PuzzleGourdVice>(ctx, (x, i) => x.SetupVice(i));
                    Setup<PuzzleConfetti>(ctx, (x, i) => x.SetupConfetti());
                    Setup<PuzzlePillow>(ctx, (x, i) => x.SetupPillow());
                    Setup<PuzzleStartSwitch>(ctx, (x, i) => x.SetupSwitch(i));
                    Setup<PuzzleLiveSignal>(ctx, (x, i) => x.SetupSignal(i));
                    Setup<PuzzleDoor>(ctx, (x, i) => x.SetupDoor(i));
                    Setup<PuzzleLight>(ctx, (x, i) => x.SetupLight(i));
                    Setup<PuzzleSwitch>(ctx, (x, i) => x.SetupSwitch(i));
                    Setup<PuzzlePegTile>(ctx, (x, i) => x.SetupTile());
                    Setup<PuzzlePegBoard>(ctx, (x, i) => x.SetupBoard(i));
                    Setup<PuzzlePokeButton>(ctx, (x, i) => x.SetupButton(i));
                    Setup<PuzzleSimPressSwitch>(ctx, (x, i) => x.SetupSwitch(i));
                    Setup<PuzzleValidator>(ctx, (x, i) => x.SetupValidator(i));
                    Setup<PuzzleSoundProof>(ctx, (x, i) => x.SetupSoundproof());
                    Setup<PuzzleTelescope>(ctx, (x, i) => x.SetupTelescope(i));
                    Setup<PuzzleSeat>(ctx, (x, i) => x.SetupSeat(i));
                    Setup<PuzzleVanillaCopy>(ctx, (x, i) => x.SetupCopy(i));
                }

                // Audio collection and state mirrors run even when the pack has no scripts.
                PuzzleAudio.Collect(root);
                StateMirrors.Setup(root.transform);

                // Detach the root from the holder, which is destroyed in finally.
                PuzzleSDK sdk = null;
                // The first PuzzleSDK in attach order wins, whether it was attached as a component
                // or created detached.
                foreach (PendingScript pending in ctx.pending)
                    if (pending.instance is PuzzleSDK x) { sdk = x; break; }
                // worldPositionStays is false, so the local pose becomes the world pose; the new
                // holder sits at the origin with no rotation, so the exported placement is kept,
                // and the root leaves the holder before finally destroys it.
                root.transform.SetParent(null, false);
                // Set only after detaching, and only when a PuzzleSDK was found.
                if (sdk != null) sdk.packId = puzzlePack.id;

                // Teleport to sdk.spawnPuzzleLocation if set; otherwise the puzzle stays where it was exported.
                if (sdk != null && (sdk.spawnPuzzleLocation != Vector3.zero || sdk.spawnPuzzleRotation != Vector3.zero))
                {
                    // Either value being non-zero triggers the move; a zero location together with
                    // a zero rotation counts as unset.
                    root.transform.position = sdk.spawnPuzzleLocation;
                    // The rotation is stored as Euler angles in degrees.
                    root.transform.rotation = Quaternion.Euler(sdk.spawnPuzzleRotation);
                }
                else if (sdk == null)
                {
                    // No PuzzleSDK means there is no spawn setting and no packId is assigned.
                    Plugin.log.LogWarning("[Puzzle] The puzzle has no PuzzleSDK, so it spawns at its own exported position.");
                }

                // Set only on success, which is what lets finally write the timing line.
                loadedName = root.name;
                // The first ticket is recorded on the pack only when the build finished.
                puzzlePack.firstTicket = firstTicket;
                return root;
            }
            catch (Exception e)
            {
                // The exception is logged with its stack trace; the partial root is destroyed
                // here, while the holder and bundle are released in finally.
                Plugin.log.LogError($"[Puzzle] Failed to load '{puzzlePack.name}' ({puzzlePack.fileName}): {e}");
                if (root != null) UnityEngine.Object.Destroy(root);
                return null;
            }
            finally
            {
                // Cleared on every exit path, so code outside a build never sees a stale root or
                // pack id.
                BuildRoot = null;
                BuildPackId = null;
                // Destroys the holder together with anything still under it; after a success the
                // root has already been moved out.
                if (holder != null) UnityEngine.Object.Destroy(holder);
                // By now every texture and audio value has been loaded from the bundle during
                // field application.
                if (assetBundle != null) BundleAccess.Unload(assetBundle);
                // Logged only when loadedName was set, that is, after a successful build.
                if (loadedName != null)
                    Plugin.log.LogInfo($"[Puzzle] Built '{loadedName}' from {puzzlePack.fileName} in {totalWatch.Elapsed.TotalMilliseconds:F0} ms");
                // Reset so a later failed load does not log this puzzle's name.
                loadedName = null;
            }
        }
        #endregion

        #region Loaded creator assemblies

        // Identical dlls (by SHA-256) are loaded once and reused.
        internal static Dictionary<string, Assembly> LoadCreatorAssemblies(Dictionary<string, byte[]> dlls)
        {
            // Maps each dll name to its Assembly; a dll that fails to load is logged and left out,
            // and the others still load.
            Dictionary<string, Assembly> result = new Dictionary<string, Assembly>();
            foreach (KeyValuePair<string, byte[]> pair in dlls)
            {
                string name = pair.Key;
                try
                {
                    byte[] bytes = pair.Value;
                    // Hashing the original bytes makes an identical file hit the cache even when
                    // its earlier load was rewritten under a suffix.
                    string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                    // On a cache hit the earlier Assembly is reused as is, and neither the load
                    // count nor the type name set changes.
                    if (!loadedCreatorAssemblies.TryGetValue(key, out Assembly assembly))
                    {
                        // firstCopies is the number of differing dlls already loaded under this
                        // name, 0 when there are none.
                        creatorLoadCounts.TryGetValue(name, out int firstCopies);
                        creatorLoadCounts[name] = firstCopies + 1;

                        // Every copy after the first, and every dll whose class names clash with a loaded one,
                        // is rewritten under its own namespace so it gets its own types.
                        List<string> typeNames = CreatorTypeNames(bytes);
                        // A clash means any top-level type name of this dll is already taken by a
                        // loaded creator dll.
                        bool clash = typeNames.Exists(loadedCreatorTypeNames.Contains);
                        string suffix = "";
                        if (firstCopies > 0 || clash)
                        {
                            // renameCount is shared across all loads, so suffixes never repeat:
                            // the first rename gets "_r1", the next "_r2".
                            renameCount++;
                            suffix = "_r" + renameCount;
                            bytes = RewriteCreatorDll(bytes, suffix);
                            // The message is logged only for a name clash on a first copy; a
                            // renamed later copy of the same dll name is not logged.
                            if (clash && firstCopies == 0)
                                Plugin.log.LogInfo($"[Creator] {name}.dll has a class with the same name as another puzzle's; loading it under its own namespace");
                        }
                        else
                        {
                            // Redirect Debug.Log calls into CreatorLog.
                            try { bytes = RewriteCreatorDll(bytes, null); }
                            catch (Exception logException) { Plugin.log.LogWarning($"[Creator] could not redirect {name}.dll's Debug.Log calls: {logException.GetType().Name}: {logException.Message}"); }
                        }
                        // A failure in the renaming rewrite has already propagated to the catch
                        // below, so that dll is not loaded at all; a failed log-only rewrite falls
                        // back to the original bytes.
                        assembly = Assembly.Load(bytes);
                        loadedCreatorAssemblies[key] = assembly;
                        creatorSuffixes[assembly] = suffix;
                        // Records the names this dll now occupies for later clash checks;
                        // "Game.Door" under "_r2" is stored as "Game_r2.Door".
                        foreach (string typeName in typeNames)
                            loadedCreatorTypeNames.Add(suffix == "" ? typeName : RenamedFullName(typeName, suffix));
                    }
                    // A cached assembly is returned under whatever name this pack uses for it.
                    result[name] = assembly;
                }
                catch (Exception e)
                {
                    // Only this dll is dropped; the loop carries on with the rest.
                    Plugin.log.LogError($"[Creator] Could not load {name}.dll: {e.GetType().Name}: {e.Message}");
                }
            }
            return result;
        }
        #endregion

        #region Creator assembly rewriting

        // Redirects the dll's log calls and, with a suffix, moves every top-level type into a suffixed namespace.
        // Returns the bytes unchanged when nothing was changed; throws if the image cannot be read.
        static byte[] RewriteCreatorDll(byte[] bytes, string suffix)
        {
            // Cecil reads the whole image from memory; both the stream and the definition are
            // disposed before returning.
            using (MemoryStream input = new MemoryStream(bytes))
            using (Mono.Cecil.AssemblyDefinition dll = Mono.Cecil.AssemblyDefinition.ReadAssembly(input))
            {
                int redirected = 0;
                foreach (Mono.Cecil.ModuleDefinition module in dll.Modules)
                {
                    redirected += RedirectLogCalls(module);
                    // A null suffix means log redirection only; namespaces are left alone.
                    if (suffix == null) continue;
                    // module.Types lists top-level types only; nested types move with the type
                    // that declares them.
                    foreach (Mono.Cecil.TypeDefinition type in module.Types)
                    {
                        // Skips compiler-generated types whose names start with "<", such as the
                        // module type.
                        if (type.Name.StartsWith("<")) continue;
                        type.Namespace = ReloadedNamespace(type.Namespace, suffix);
                    }
                }
                // With nothing to change the original bytes are returned and the image is not
                // written again.
                if (redirected == 0 && suffix == null) return bytes;
                using (MemoryStream output = new MemoryStream())
                {
                    // The modified image is written to a new buffer; the input array itself is not
                    // changed.
                    dll.Write(output);
                    return output.ToArray();
                }
            }
        }

        // Types without a namespace are moved under ReloadRootNamespace.
        static string ReloadedNamespace(string original, string suffix) =>
            string.IsNullOrEmpty(original) ? ReloadRootNamespace + suffix : original + suffix;

        /// <summary>
        /// Cecil's full type name, which FindLogStandIn compares textually with Type.FullName of
        /// CreatorLog's parameters.
        /// </summary>
        static string CecilTypeName(Mono.Cecil.TypeReference type) => type.FullName;

        // The CreatorLog method with the same name and parameter types as the call.
        // ILogger calls match a method taking the logger as an extra first parameter.
        static MethodInfo FindLogStandIn(Mono.Cecil.MethodReference call)
        {
            bool onLogger = call.DeclaringType.FullName == "UnityEngine.ILogger";
            int offset = onLogger ? 1 : 0;
            // Only public static CreatorLog methods are candidates, matching the plain call
            // instruction the redirect writes.
            foreach (MethodInfo candidate in typeof(CreatorLog).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (candidate.Name != call.Name) continue;
                ParameterInfo[] parameters = candidate.GetParameters();
                // Example: ILogger.Log(object) has one parameter, so only CreatorLog methods named
                // Log with two parameters qualify.
                if (parameters.Length != call.Parameters.Count + offset) continue;
                // The first parameter must be an ILogger exactly when the call is an ILogger call,
                // so a Debug call never binds to a logger overload or the reverse.
                if (onLogger != (parameters.Length != 0 && parameters[0].ParameterType.FullName == "UnityEngine.ILogger")) continue;
                bool same = true;
                // The remaining parameters must match one for one by full type name, shifted past
                // the logger slot.
                for (int i = 0; i < call.Parameters.Count && same; i++)
                    same = parameters[i + offset].ParameterType.FullName == CecilTypeName(call.Parameters[i].ParameterType);
                if (same) return candidate;
            }
            // No match leaves the original call in place.
            return null;
        }

        // Points void Debug and ILogger call sites at CreatorLog. Static print(object) calls are redirected too
        // when they target MonoBehaviour or a type of this module that does not declare its own print.
        // Returns the number of call sites redirected.
        static int RedirectLogCalls(Mono.Cecil.ModuleDefinition module)
        {
            int redirected = 0;
            // GetTypes also returns nested types, so their methods are scanned too.
            foreach (Mono.Cecil.TypeDefinition type in module.GetTypes())
            foreach (Mono.Cecil.MethodDefinition method in type.Methods)
            {
                // Methods without a body, such as abstract or extern ones, have nothing to
                // rewrite.
                if (!method.HasBody) continue;
                foreach (Mono.Cecil.Cil.Instruction instruction in method.Body.Instructions)
                {
                    // Only direct and virtual calls are candidates; other instructions are
                    // skipped.
                    if (instruction.OpCode != Mono.Cecil.Cil.OpCodes.Call && instruction.OpCode != Mono.Cecil.Cil.OpCodes.Callvirt) continue;
                    // Only calls returning void are redirected.
                    if (!(instruction.Operand is Mono.Cecil.MethodReference call) || call.ReturnType.FullName != "System.Void") continue;
                    string owner = call.DeclaringType.FullName;
                    bool logCall = owner == "UnityEngine.Debug" || owner == "UnityEngine.ILogger";
                    // Besides Debug and ILogger calls, a static one-argument print call can count
                    // as logging.
                    if (!logCall && call.Name == "print" && call.Parameters.Count == 1 && !call.HasThis)
                    {
                        // A type declared in this module is looked up in it; types from other
                        // modules or assemblies give null here.
                        Mono.Cecil.TypeDefinition printer = call.DeclaringType.Scope == module ? module.GetType(owner) : null;
                        logCall = owner == "UnityEngine.MonoBehaviour"
                            || (printer != null && !System.Linq.Enumerable.Any(printer.Methods, m => m.Name == "print"));
                    }
                    if (!logCall) continue;
                    // Calls whose signature has no CreatorLog counterpart are left alone and not
                    // counted.
                    MethodInfo standIn = FindLogStandIn(call);
                    if (standIn == null) continue;
                    instruction.OpCode = Mono.Cecil.Cil.OpCodes.Call;
                    // Imports CreatorLog's method into the module so the rewritten dll refers to
                    // this assembly.
                    instruction.Operand = module.ImportReference(standIn);
                    redirected++;
                }
            }
            return redirected;
        }

        /// <summary>
        /// Produces the name a type gets after RewriteCreatorDll's renaming: "A.B.Door" with "_r1"
        /// becomes "A.B_r1.Door", and "Door" becomes "PuzzleReload_r1.Door".
        /// </summary>
        static string RenamedFullName(string fullName, string suffix)
        {
            // Splits at the last dot, so everything before it is treated as the namespace.
            int dot = fullName.LastIndexOf('.');
            string ns = dot < 0 ? "" : fullName.Substring(0, dot);
            string cls = dot < 0 ? fullName : fullName.Substring(dot + 1);
            return ReloadedNamespace(ns, suffix) + "." + cls;
        }

        // Fully qualified names of the top-level types a dll declares, used to spot name collisions between
        // puzzle packs. An unreadable dll just yields nothing.
        static List<string> CreatorTypeNames(byte[] bytes)
        {
            // Names are built the same way as Type.FullName for top-level types, so they can be
            // compared with loaded names and saved type names.
            List<string> names = new List<string>();
            try
            {
                using (MemoryStream input = new MemoryStream(bytes))
                using (Mono.Cecil.AssemblyDefinition dll = Mono.Cecil.AssemblyDefinition.ReadAssembly(input))
                {
                    foreach (Mono.Cecil.ModuleDefinition module in dll.Modules)
                    foreach (Mono.Cecil.TypeDefinition type in module.Types)
                    {
                        // Compiler-generated types are skipped, the same as in RewriteCreatorDll.
                        if (type.Name.StartsWith("<")) continue;
                        // A type without a namespace is listed under its bare name.
                        names.Add(string.IsNullOrEmpty(type.Namespace) ? type.Name : type.Namespace + "." + type.Name);
                    }
                }
            }
            catch (Exception e)
            {
                // The names gathered before the failure are still returned, so a partly read dll
                // gives a partial list.
                Plugin.log.LogWarning($"[Creator] could not read the class names in a DLL: {e.GetType().Name}: {e.Message}");
            }
            return names;
        }

        // Tries the name as saved, then the renamed name for an assembly loaded under a suffix.
        static Type FindCreatorType(Assembly assembly, string typeName)
        {
            // The saved name is tried first; GetType with false returns null instead of throwing
            // when the type is missing.
            Type exact = assembly.GetType(typeName, false);
            if (exact != null) return exact;
            // An assembly loaded without a suffix, or one this class did not load, has no renamed
            // form to try.
            if (!creatorSuffixes.TryGetValue(assembly, out string suffix) || suffix == "") return null;
            int dot = typeName.LastIndexOf('.');
            string ns = dot < 0 ? "" : typeName.Substring(0, dot);
            string cls = dot < 0 ? typeName : typeName.Substring(dot + 1);
            // "A.Door" saved in the pack is found as "A_r2.Door" in an assembly loaded with "_r2".
            return assembly.GetType(ReloadedNamespace(ns, suffix) + "." + cls, false);
        }
        #endregion

        #region Shaders

        /// <summary>
        /// Shader lookups by name, including null entries for names the game does not have.
        /// </summary>
        static readonly Dictionary<string, Shader> gameShaders = new Dictionary<string, Shader>();

        // Gives every material of the built puzzle the game's shader of the same name; a bundle's own
        // shaders do not draw in the game.
        static void FixShaders(GameObject root)
        {
            // includeInactive is true because the whole copy sits under the inactive holder;
            // without it no renderer would be found.
            foreach (Component c in root.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
            {
                // The results come back as Component and are cast to Renderer; anything that does
                // not cast is skipped.
                Renderer renderer = c != null ? c.TryCast<Renderer>() : null;
                if (renderer == null) continue;
                // sharedMaterials are the material assets themselves, so a change reaches every
                // renderer using them, and a material seen again just gets the same shader.
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null || material.shader == null) continue;
                    // Matched purely by the shader's name.
                    Shader shader = GameShader(material.shader.name);
                    if (shader != null) material.shader = shader;
                }
            }
        }

        // The game's shader of that name, or null when it has none. Results are cached.
        static Shader GameShader(string shaderName)
        {
            // A cached entry avoids calling Shader.Find again for the same name.
            if (gameShaders.TryGetValue(shaderName, out Shader cachedShader))
            {
                // A real null stored for a miss returns at once, without a new lookup or another
                // warning.
                if ((object)cachedShader == null) return null;
                // Unity's overloaded comparison treats a destroyed shader as null, so a cached
                // shader that was destroyed falls through and is looked up again.
                if (cachedShader != null) return cachedShader;
            }
            Shader shader = null;
            // An exception from Find is treated like a missing shader.
            try { shader = Shader.Find(shaderName); } catch (Exception) { }
            // Stored even when null, so the warning appears once per shader name.
            gameShaders[shaderName] = shader;
            if (shader == null)
                Plugin.log.LogWarning($"[Puzzle] The game has no shader named '{shaderName}', so materials using it may draw wrong.");
            return shader;
        }
        #endregion

        /// <summary>
        /// Runs setup on each pending instance of type T in attach order, passing a running index
        /// over the instances it visits.
        /// </summary>
        static void Setup<T>(BuildContext ctx, Action<T, int> setup) where T : class
        {
            int index = 0;
            foreach (PendingScript pending in ctx.pending)
            {
                // The type test includes subclasses and detached instances.
                if (!(pending.instance is T x)) continue;
                // Only Components can be hidden; a detached instance that is not a Component is
                // always set up.
                if (x is Component cx && PuzzleHider.IsHidden(cx.transform)) continue;
                // The index increases only for instances actually set up, so skipped ones leave no
                // gap.
                setup(x, index++);
            }
        }

        // Only wire what is unambiguous: exactly one input on the puzzle, exactly one validator.
        static void AutoLink(BuildContext ctx)
        {
            // Gathers the candidates on both sides of each link before deciding anything.
            List<PuzzleCountInput> inputs = new List<PuzzleCountInput>();
            List<PuzzleValidator> validators = new List<PuzzleValidator>();
            List<PuzzlePegBoard> boards = new List<PuzzlePegBoard>();
            List<PuzzleDisplay> answers = new List<PuzzleDisplay>();
            foreach (PendingScript pending in ctx.pending)
            {
                // The else-if chain puts each instance in at most one list, the first type that
                // matches.
                if (pending.instance is PuzzleCountInput input) inputs.Add(input);
                else if (pending.instance is PuzzleValidator validator) validators.Add(validator);
                else if (pending.instance is PuzzlePegBoard board) boards.Add(board);
                else if (pending.instance is PuzzleDisplay display) answers.Add(display);
            }
            // A single board taking its answer from an empty display is linked to the one display with a matching flap count.
            if (boards.Count == 1 && boards[0].AnswerFromEmpty)
            {
                // answer and lookalikes count the displays whose flap count equals the board's
                // slot count.
                PuzzleDisplay answer = null;
                int lookalikes = 0;
                foreach (PuzzleDisplay display in answers)
                    if (display.ConfiguredFlaps == boards[0].ConfiguredSlots) { answer = display; lookalikes++; }
                // Linked only when exactly one display fits.
                if (lookalikes == 1) boards[0].AutoLinkAnswers(answer);
            }
            foreach (PendingScript pending in ctx.pending)
            {
                // Each PuzzleCountValidator is linked to the single input, and each PuzzlePegBoard
                // to the single validator; with zero or several candidates nothing is linked.
                if (pending.instance is PuzzleCountValidator lamp && inputs.Count == 1) lamp.AutoLink(inputs[0]);
                else if (pending.instance is PuzzlePegBoard board && validators.Count == 1) board.AutoLink(validators[0]);
            }
        }

        // The Transform a script will be added to: the root itself or a child.
        // path is '/' separated child indices ("0/1/0"); "" means the root.
        static Transform FindByPath(Transform root, string path)
        {
            // The walk starts at the build root, never at the scene root.
            Transform current = root;
            if (string.IsNullOrEmpty(path)) return current;
            // RemoveEmptyEntries makes "0//1" and "0/1/" behave like "0/1".
            string[] parts = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                // Any part that is not an integer gives null rather than an exception.
                if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
                    return null;
                // An index outside the children gives null: "2" on a root with two children fails.
                if (index < 0 || index >= current.childCount)
                    return null;
                // Example: "1/0" takes the root's second child, then that child's first child.
                current = current.GetChild(index);
            }
            return current;
        }

        /// <summary>
        /// Attaches one saved script to go and records it for later passes; every outcome,
        /// including failure, adds a LoadedScript entry for the object.
        /// </summary>
        static void AddScript(GameObject go, PuzzleScriptData scriptData, BuildContext ctx)
        {
            object instance = null;
            // The GameObject's instance id keys scriptsByObject, which ResolveReference looks up
            // later.
            int objectId = go.GetInstanceID();
            try
            {
                // A named assembly marks a creator-dll script; without one the type is searched in
                // loaded assemblies and this mod.
                if (!string.IsNullOrEmpty(scriptData.assembly))
                {
                    instance = AttachCreatorScript(go, scriptData, ctx);
                    if (instance != null)
                    {
                        // Attached creator components count as normal pending scripts, so they get
                        // fields, enabled state and setup passes.
                        ctx.pending.Add(new PendingScript { instance = instance, data = scriptData });
                    }
                    else
                    {
                        // Could not become a component: keep a plain detached instance instead.
                        instance = CreateCreatorScript(go, scriptData, ctx);
                        // Detached entries still get their fields set, but not the enabled state,
                        // and they cannot be found among the object's components.
                        if (instance != null) ctx.pending.Add(new PendingScript { instance = instance, data = scriptData, detached = true });
                    }
                }
                else
                {
                    // Names not found in any loaded assembly fall back to a MonoBehaviour of this
                    // mod with the same simple name.
                    Type type = ResolveType(scriptData.typeName);
                    if (type == null || !typeof(MonoBehaviour).IsAssignableFrom(type))
                    {
                        Plugin.log.LogWarning($"Script '{scriptData.typeName}' on '{go.name}' was not found in the mod or the game, skipped.");
                    }
                    else
                    {
                        // The component is added through its Il2Cpp type.
                        Component component = go.AddComponent(Il2CppType.From(type));
                        // The cast yields the managed type, so later "is T" tests and reflection
                        // on fields see the real class.
                        instance = CastTo(component, type);
                        if (instance != null)
                            ctx.pending.Add(new PendingScript { instance = instance, data = scriptData });
                    }
                }
            }
            catch (Exception e)
            {
                // Logged with the full exception; the loop in LoadPuzzlePackage moves on to the
                // next script.
                Plugin.log.LogError($"Failed to add script '{scriptData.typeName}' to '{go.name}': {e}");
                // The LoadedScript below is still recorded, with a null instance.
                instance = null;
            }
            // The entry is added even when instance is null, so a failed script keeps its place in
            // the object's order and an index reference to it resolves to null rather than to the
            // next script of that type.
            if (!ctx.scriptsByObject.TryGetValue(objectId, out List<LoadedScript> list))
            {
                list = new List<LoadedScript>();
                ctx.scriptsByObject[objectId] = list;
            }
            list.Add(new LoadedScript { typeName = scriptData.typeName, instance = instance });
        }

        // Creator scripts live in their own dll instead of the game, so they have to be registered before they can
        // become components. Returns null when the script cannot be attached.
        static object AttachCreatorScript(GameObject go, PuzzleScriptData scriptData, BuildContext ctx)
        {
            // A missing dll returns null without a log here; CreateCreatorScript then reports it.
            if (!ctx.creatorAssemblies.TryGetValue(scriptData.assembly, out Assembly assembly)) return null;
            // Also finds the type when its assembly was loaded under a renamed namespace.
            Type type = FindCreatorType(assembly, scriptData.typeName);
            // Abstract types and non-MonoBehaviours cannot become components, so the caller falls
            // back to a detached copy.
            if (type == null || type.IsAbstract || !typeof(MonoBehaviour).IsAssignableFrom(type)) return null;

            // Register the whole managed inheritance chain first, base class first.
            if (!EnsureInjected(type)) return null;

            try
            {
                // AddComponent through the Il2Cpp type of the registered class.
                Component component = go.AddComponent(Il2CppType.From(type));
                // A null component or a failed cast gives null, which the caller turns into a
                // detached copy.
                object instance = component != null ? CastTo(component, type) : null;
                if (instance == null)
                {
                    Plugin.log.LogWarning($"[Creator] '{scriptData.typeName}' could not be attached to '{go.name}'; using a detached copy instead.");
                    return null;
                }
                return instance;
            }
            catch (Exception e)
            {
                // Reflection and interop often wrap the real error, so the inner exception is
                // reported when there is one.
                Exception inner = e.InnerException ?? e;
                Plugin.log.LogWarning($"[Creator] Attaching '{scriptData.typeName}' to '{go.name}' failed ({inner.GetType().Name}: {inner.Message}); using a detached copy instead.");
                return null;
            }
        }

        // Registers a type after its base classes from the same dll; the result is cached per type.
        static bool EnsureInjected(Type type)
        {
            // A cached result, true or false, is returned without trying again.
            if (injectedCreatorTypes.TryGetValue(type, out bool ok)) return ok;

            bool result = false;
            try
            {
                Type parent = type.BaseType;
                // Only base classes from the same dll are registered first, recursively, so a
                // class is registered after its own ancestors there; bases from other assemblies
                // are not registered here.
                if (parent != null && parent.Assembly == type.Assembly && !EnsureInjected(parent))
                    throw new InvalidOperationException($"its base class {parent.Name} could not be registered");

                // Reached only when every same-dll base registered.
                ClassInjector.RegisterTypeInIl2Cpp(type);
                result = true;
            }
            catch (Exception e)
            {
                Exception inner = e.InnerException ?? e;
                Plugin.log.LogWarning($"[Creator] Could not register class '{type.FullName}' with the game: {inner.GetType().Name}: {inner.Message}");
            }
            // Stored for failures too, and a failed base makes every class derived from it fail
            // through the exception above.
            injectedCreatorTypes[type] = result;
            return result;
        }

        // A plain instance of a creator script. If its constructor throws, it is created without running one.
        static object CreateCreatorScript(GameObject go, PuzzleScriptData scriptData, BuildContext ctx)
        {
            // The dll is not among the pack's loaded assemblies, so the script is skipped.
            if (!ctx.creatorAssemblies.TryGetValue(scriptData.assembly, out Assembly assembly))
            {
                Plugin.log.LogWarning($"[Creator] Script '{scriptData.typeName}' on '{go.name}' needs {scriptData.assembly}.dll, which is not in the pack. Skipped.");
                return null;
            }
            // Same lookup as when attaching, including renamed namespaces.
            Type type = FindCreatorType(assembly, scriptData.typeName);
            if (type == null)
            {
                Plugin.log.LogWarning($"[Creator] {scriptData.assembly}.dll has no class '{scriptData.typeName}'. Skipped.");
                return null;
            }
            object instance;
            try
            {
                // Passing true allows non-public parameterless constructors.
                instance = Activator.CreateInstance(type, true);
            }
            catch (Exception e)
            {
                Exception inner = e.InnerException ?? e;
                Plugin.log.LogWarning($"[Creator] Normal construction of '{scriptData.typeName}' failed ({inner.GetType().Name}: {inner.Message}); creating it without running its constructor.");
                // GetUninitializedObject zeroes every field and runs no constructor or field
                // initializer; if it throws as well, the exception reaches AddScript's handler.
                return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            }
            return instance;
        }

        // Sets the saved fields, then the saved enabled state of attached behaviours.
        static void ApplyScriptData(PendingScript pending, BuildContext ctx)
        {
            // A script with no saved fields keeps its constructed values.
            if (pending.data.fields != null)
            {
                foreach (PuzzleFieldData field in pending.data.fields)
                {
                    // Each field is set on its own, so one bad value only skips that field.
                    try { ApplyField(pending.instance, field, ctx); }
                    catch (Exception e) { Plugin.log.LogWarning($"Could not set {pending.data.typeName}.{field.name}: {e.Message}"); }
                }
            }
            // Enabled state is applied after the fields, and only to attached Behaviours; detached
            // instances are not components in the scene.
            if (!pending.detached && pending.instance is Behaviour behaviour) behaviour.enabled = pending.data.enabled;
        }

        static void ApplyField(object instance, PuzzleFieldData field, BuildContext ctx)
        {
            // The search starts at the runtime type, so fields of a subclass are found.
            Type type = instance.GetType();
            // Walks up the class chain; DeclaredOnly at each level lets private fields of base
            // classes be found.
            while (type != null && type != typeof(object))
            {
                // At each level a field wins over a property of the same name.
                FieldInfo fieldInfo = type.GetField(field.name, BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic);
                if (fieldInfo != null)
                {
                    fieldInfo.SetValue(instance, ConvertField(field, fieldInfo.FieldType, ctx));
                    return;
                }
                PropertyInfo propertyInfo = type.GetProperty(field.name, BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic);
                // A property without a setter is skipped and the search continues in the base
                // class.
                if (propertyInfo != null && propertyInfo.CanWrite)
                {
                    propertyInfo.SetValue(instance, ConvertField(field, propertyInfo.PropertyType, ctx));
                    return;
                }
                // Reaching object without a match falls through to the quiet list and the warning
                // below.
                type = type.BaseType;
            }
            // These names may be missing without a warning.
            if (field.name == "cooldownSeconds" || field.name == "hideVanillaObjects" || field.name == "cowbellSize"
                || field.name == "answer" || field.name == "imageSet") return;
            // Names outside the quiet list are only warned about; the remaining fields are still
            // applied.
            Plugin.log.LogWarning($"Field '{field.name}' does not exist on {instance.GetType().Name}, skipped.");
        }

        // An entry that does not fit fails the whole field.
        static object ConvertField(PuzzleFieldData field, Type targetType, BuildContext ctx)
        {
            // Events are stored as lists of JSON calls and are built separately from plain values.
            if (field.kind == "event")
            {
                // The target must accept a PuzzleEvent, so a field typed as a base of PuzzleEvent
                // also works.
                if (!targetType.IsAssignableFrom(typeof(PuzzleEvent)))
                    throw new NotSupportedException($"an event can only be stored in a PuzzleEvent field, not {targetType.Name}");
                // Delegates to BuildEvent, which handles each saved call.
                return BuildEvent(field, ctx);
            }
            // Scalars convert value directly; items is used only for arrays.
            if (!field.isArray)
                return ConvertValue(field.kind, field.value, targetType, ctx);

            // Null items give an empty collection rather than null.
            int count = field.items != null ? field.items.Count : 0;
            if (targetType.IsArray)
            {
                Type elementType = targetType.GetElementType();
                // Each element is converted with the same kind, and any element that throws fails
                // the whole field.
                Array array = Array.CreateInstance(elementType, count);
                for (int i = 0; i < count; i++) array.SetValue(ConvertValue(field.kind, field.items[i], elementType, ctx), i);
                return array;
            }
            // Only List<T> itself is supported; other list types reach the exception below.
            if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type elementType = targetType.GetGenericArguments()[0];
                // The list is created through its parameterless constructor.
                IList list = (IList)Activator.CreateInstance(targetType);
                for (int i = 0; i < count; i++) list.Add(ConvertValue(field.kind, field.items[i], elementType, ctx));
                return list;
            }
            // Reached for any other collection field type, such as a dictionary.
            throw new NotSupportedException($"collection type {targetType} is not supported (use T[] or List<T>)");
        }

        static object ConvertValue(string kind, string value, Type targetType, BuildContext ctx)
        {
            // All numbers are parsed with the invariant culture, so "1.5" reads the same on every
            // system locale.
            CultureInfo invariant = CultureInfo.InvariantCulture;
            switch (kind)
            {
                // A null string becomes "" rather than null.
                case "string": return value ?? "";
                // Only the exact text "1" is true; "true", "0" or null are all false.
                case "bool": return value == "1";
                case "int":
                case "enum":
                {
                    // Parsed as long first, so any integer width fits before conversion; bad text
                    // throws FormatException.
                    long longValue = long.Parse(value, invariant);
                    // Enums are built from the number, so values outside the defined names are
                    // still accepted.
                    if (targetType.IsEnum) return Enum.ToObject(targetType, longValue);
                    // ChangeType throws when the number does not fit, for example 300 into a byte
                    // field.
                    return Convert.ChangeType(longValue, targetType, invariant);
                }
                case "float":
                {
                    // Parsed as double, then converted to the field's numeric type, such as float.
                    double doubleValue = double.Parse(value, invariant);
                    return Convert.ChangeType(doubleValue, targetType, invariant);
                }
                case "vector2":
                {
                    // Example: "1.5,2" gives Vector2(1.5, 2).
                    float[] n = ParseFloats(value, 2);
                    return new Vector2(n[0], n[1]);
                }
                case "vector3":
                {
                    float[] n = ParseFloats(value, 3);
                    return new Vector3(n[0], n[1], n[2]);
                }
                case "vector4":
                {
                    float[] n = ParseFloats(value, 4);
                    return new Vector4(n[0], n[1], n[2], n[3]);
                }
                case "quaternion":
                {
                    float[] n = ParseFloats(value, 4);
                    // Components are passed in x, y, z, w order to the constructor.
                    return new Quaternion(n[0], n[1], n[2], n[3]);
                }
                case "color":
                {
                    float[] n = ParseFloats(value, 4);
                    // Color32 fields get 0 to 255 channels from the saved 0 to 1 floats.
                    if (targetType == typeof(Color32))
                        return new Color32(ToByte(n[0]), ToByte(n[1]), ToByte(n[2]), ToByte(n[3]));
                    return new Color(n[0], n[1], n[2], n[3]);
                }
                case "ref":
                    // The reference is resolved within this puzzle only.
                    return ResolveReference(value, targetType, ctx);
                case "texture":
                    // The value is an asset name looked up in this pack's bundle.
                    return BundleAccess.LoadTexture(ctx.bundle, value);
                case "audio":
                    return BundleAccess.LoadAudioClip(ctx.bundle, value);
                default:
                    // An unknown kind throws, which fails this field only.
                    throw new NotSupportedException($"unknown value kind '{kind}'");
            }
        }

        static float[] ParseFloats(string value, int count)
        {
            // The comma is the separator, which is why numbers must use invariant decimals:
            // "1,5,2" is three numbers, not two.
            string[] parts = value.Split(',');
            // A wrong count throws FormatException with the text that was read.
            if (parts.Length != count) throw new FormatException($"expected {count} numbers but got '{value}'");
            float[] result = new float[count];
            for (int i = 0; i < count; i++)
                result[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
            return result;
        }

        /// <summary>
        /// Scales and clamps: 0.5 gives 127.5, which Math.Round takes to the even 128; 1.2 gives
        /// 306, clamped to 255; -0.1 gives 0.
        /// </summary>
        static byte ToByte(float channel) =>
            (byte)Math.Max(0, Math.Min(255, (int)Math.Round(channel * 255f)));

        // A call whose target or method no longer exists is skipped with a warning; its neighbours still get wired.
        static PuzzleEvent BuildEvent(PuzzleFieldData field, BuildContext ctx)
        {
            // An empty event is returned when there is nothing to wire.
            PuzzleEvent result = new PuzzleEvent();
            // A field with no items gives an event without calls, which is not attached to any
            // channel.
            if (field.items == null) return result;
            foreach (string json in field.items)
            {
                PuzzleEventCall call;
                try
                {
                    // Each item is one JSON-encoded PuzzleEventCall.
                    call = JsonSerializer.Deserialize<PuzzleEventCall>(json);
                }
                catch (Exception e)
                {
                    Plugin.log.LogWarning($"[PuzzleEvent] Unreadable entry in '{field.name}': {e.Message}");
                    continue;
                }
                // An entry without a method name is dropped without a warning.
                if (call == null || string.IsNullOrEmpty(call.method)) continue;

                // Any IL2CPP object is accepted as the target, so both GameObjects and components
                // can receive calls. A malformed index counts as a missing target.
                object target = null;
                // Asking for the Il2Cpp base type lets ResolveReference pick the concrete type
                // named in the reference.
                try { target = ResolveReference(call.target, typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase), ctx); }
                catch (Exception) { }
                if (target == null)
                {
                    Plugin.log.LogWarning($"[PuzzleEvent] '{field.name}': target for '{call.method}' was not found (is its script missing in game?). Entry skipped.");
                    continue;
                }
                // Binding fails when no public method of that name takes the saved argument kind,
                // or when its argument cannot be converted.
                if (!TryBindMethod(target, call, ctx, out MethodInfo method, out object[] args))
                {
                    Plugin.log.LogWarning($"[PuzzleEvent] '{field.name}': {target.GetType().Name} has no public function '{call.method}' taking {DescribeArgument(call.argKind)}. Entry skipped.");
                    continue;
                }
                // The label, type name plus method, names the call.
                result.Add(target, method, args, target.GetType().Name + "." + call.method);
            }
            // An event with calls is attached to the puzzle root under the field's name.
            if (result.Count > 0)
                result.AttachChannel(ctx.root, field.name);
            // Returned whether or not any calls were added.
            return result;
        }

        /// <summary>
        /// Wording of the saved argument kind for warnings: "int" becomes "one int" and "ref"
        /// becomes "an object".
        /// </summary>
        static string DescribeArgument(string argKind)
        {
            switch (argKind)
            {
                case "none": return "no argument";
                case "ref": return "an object";
                default: return "one " + argKind;
            }
        }

        // The first public instance method with the saved name that takes no argument or one argument of the saved kind.
        static bool TryBindMethod(object target, PuzzleEventCall call, BuildContext ctx, out MethodInfo method, out object[] args)
        {
            // Both outputs are null whenever false is returned.
            method = null;
            args = null;
            MethodInfo[] candidates;
            // GetMethods includes inherited public instance methods; if reflection throws, nothing
            // can be bound.
            try { candidates = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance); }
            catch (Exception) { return false; }
            foreach (MethodInfo candidate in candidates)
            {
                if (candidate.Name != call.method) continue;
                ParameterInfo[] parameters = candidate.GetParameters();
                // With "none" the first zero-parameter overload of that name is taken.
                if (call.argKind == "none")
                {
                    if (parameters.Length != 0) continue;
                    method = candidate;
                    args = new object[0];
                    return true;
                }
                // Any other kind needs exactly one parameter.
                if (parameters.Length != 1) continue;
                Type paramType = parameters[0].ParameterType;
                bool typeMatches;
                switch (call.argKind)
                {
                    case "int": typeMatches = paramType == typeof(int); break;
                    case "float": typeMatches = paramType == typeof(float); break;
                    case "string": typeMatches = paramType == typeof(string); break;
                    case "bool": typeMatches = paramType == typeof(bool); break;
                    // "ref" accepts any parameter whose type is an Il2Cpp object.
                    case "ref": typeMatches = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).IsAssignableFrom(paramType); break;
                    // Other kinds, such as "vector3", never match a method parameter.
                    default: typeMatches = false; break;
                }
                if (!typeMatches) continue;
                object value;
                // A conversion failure moves on to the next overload rather than failing the
                // entry.
                try { value = ConvertValue(call.argKind, call.arg, paramType, ctx); }
                catch (Exception) { continue; }
                // A null result is accepted only when nothing was saved; a non-empty reference
                // that resolved to null tries the next overload.
                if (call.argKind == "ref" && value == null && !string.IsNullOrEmpty(call.arg)) continue; // the referenced object is missing
                // The first overload that passes every check wins.
                method = candidate;
                args = new object[] { value };
                return true;
            }
            return false;
        }

        // Reference fields are saved as "objectPath|TypeName|index" so two identical components on one GameObject stay distinct.
        static object ResolveReference(string encoded, Type targetType, BuildContext ctx)
        {
            // An empty reference means null.
            if (string.IsNullOrEmpty(encoded)) return null;
            string[] parts = encoded.Split('|');
            // Text that is not exactly path, type and index resolves to null.
            if (parts.Length != 3) return null;

            // Paths are resolved against the build root, as for scripts.
            Transform target = FindByPath(ctx.root, parts[0]);
            if (target == null) return null;

            string typeName = parts[1];
            // A non-numeric index throws here; BuildEvent swallows it, while a field logs it as a
            // failed field.
            int index = int.Parse(parts[2], CultureInfo.InvariantCulture);

            object result = null;
            // GameObject references take the object itself and ignore the index.
            if (typeName == "UnityEngine.GameObject")
            {
                result = target.gameObject;
            }
            else
            {
                bool fromLoadedScript = false;
                // Scripts added by the loader are searched first, counting only those with the
                // saved type name in attach order.
                if (ctx.scriptsByObject.TryGetValue(target.gameObject.GetInstanceID(), out List<LoadedScript> scripts))
                {
                    int pick = 0;
                    foreach (LoadedScript candidate in scripts)
                    {
                        if (candidate.typeName != typeName) continue;
                        // Once any loaded script with that name exists on the object, the
                        // component search below is skipped, even if the index is out of range or
                        // the instance is null.
                        fromLoadedScript = true;
                        if (pick++ != index) continue;
                        result = candidate.instance;
                        break;
                    }
                }
                // Otherwise the object's existing components are searched, but only when the
                // target can hold an Il2Cpp object.
                if (!fromLoadedScript && typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).IsAssignableFrom(targetType))
                {
                    // For the base Il2Cpp type used by events, the saved type name decides the
                    // cast; otherwise the field's own type is used.
                    Type resolvedType = targetType == typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)
                        ? ResolveType(typeName)
                        : targetType;
                    if (resolvedType != null && typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).IsAssignableFrom(resolvedType))
                    {
                        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Component> components =
                            target.gameObject.GetComponents(Il2CppType.Of<Component>());
                        int pick = 0;
                        foreach (Component component in components)
                        {
                            // Components are matched by their Il2Cpp full name against the saved
                            // name, and index picks among the matches.
                            if (component == null || component.GetIl2CppType().FullName != typeName) continue;
                            if (pick++ != index) continue;
                            // A failed cast leaves a null result.
                            result = CastTo(component, resolvedType);
                            break;
                        }
                    }
                }
            }
            // A result the field cannot hold is dropped with a warning instead of throwing on
            // assignment.
            if (result != null && !targetType.IsInstanceOfType(result))
            {
                Plugin.log.LogWarning($"Reference of type {typeName} cannot be assigned to a {targetType.Name} field, using null.");
                return null;
            }
            return result;
        }

        static Type ResolveType(string fullName)
        {
            // Empty names are never cached.
            if (string.IsNullOrEmpty(fullName)) return null;
            // Cached misses return null here too.
            if (typeCache.TryGetValue(fullName, out Type cached)) return cached;

            // Look the full name up in every loaded assembly first.
            Type resolved = null;
            // Every assembly in the app domain is searched in turn; the first one that knows the
            // full name wins.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // GetType can throw for some assemblies; that assembly is skipped.
                try { resolved = assembly.GetType(fullName, false); }
                catch { resolved = null; }
                if (resolved != null) break;
            }
            if (resolved == null)
            {
                // The simple name is the text after the last dot, or the whole name when there is
                // none.
                string simpleName = fullName.Substring(fullName.LastIndexOf('.') + 1);
                // Otherwise fall back to a MonoBehaviour of this assembly with the same simple name.
                if (simpleName == "BigPuzzleSDK") simpleName = "PuzzleSDK";
                // The first MonoBehaviour of this mod with that simple name is taken, whatever its
                // namespace.
                foreach (Type candidate in Assembly.GetExecutingAssembly().GetTypes())
                {
                    if (candidate.Name == simpleName && typeof(MonoBehaviour).IsAssignableFrom(candidate))
                    {
                        resolved = candidate;
                        break;
                    }
                }
            }
            // Cached even when null, so an unknown name is only scanned once.
            typeCache[fullName] = resolved;
            return resolved;
        }

        /// <summary>
        /// State for one LoadPuzzlePackage call, discarded when it returns.
        /// </summary>
        class BuildContext
        {
            public Transform root;
            public AssetBundle bundle;
            /// <summary>
            /// Scripts in attach order; every pass and the Setup indices follow this order.
            /// </summary>
            public readonly List<PendingScript> pending = new List<PendingScript>();
            /// <summary>
            /// Keyed by GameObject instance id; each list keeps the object's scripts in attach
            /// order, failed ones included.
            /// </summary>
            public readonly Dictionary<int, List<LoadedScript>> scriptsByObject = new Dictionary<int, List<LoadedScript>>();
            /// <summary>
            /// Dll name to loaded assembly, taken from the pack.
            /// </summary>
            public Dictionary<string, Assembly> creatorAssemblies = new Dictionary<string, Assembly>();
        }

        /// <summary>
        /// One successfully created script waiting for field data and setup.
        /// </summary>
        class PendingScript
        {
            public object instance;        // component cast to its managed type, or a detached object
            public PuzzleScriptData data;
            public bool detached;          // plain managed object that never became a component
        }

        /// <summary>
        /// One saved script on an object; instance is null when it could not be created.
        /// </summary>
        class LoadedScript
        {
            public string typeName;
            public object instance;
        }

        /// <summary>
        /// Calls the generic TryCast with a type known only at run time; the result is null when
        /// the object is not of that type.
        /// </summary>
        static object CastTo(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase obj, Type type)
        {
            MethodInfo method = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).GetMethod("TryCast");
            MethodInfo generic = method.MakeGenericMethod(type);
            return generic.Invoke(obj, null);
        }

        /// <summary>
        /// The root of the puzzle being built, set only while LoadPuzzlePackage runs.
        /// </summary>
        internal static Transform BuildRoot;
        /// <summary>The id of the pack being built, set and cleared with BuildRoot.</summary>
        internal static string BuildPackId;
        /// <summary>
        /// Name of the root just built, used by the log in finally.
        /// </summary>
        static string loadedName;
        /// <summary>
        /// Namespace given to renamed types that had no namespace.
        /// </summary>
        const string ReloadRootNamespace = "PuzzleReload";
        /// <summary>
        /// Counter behind the "_r" suffixes; it only increases.
        /// </summary>
        static int renameCount;
    }
}
