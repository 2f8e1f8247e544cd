using System;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// Loads the AssetBundle and its puzzle prefab by trying several equivalent entry points in turn,
/// starting with the direct native icalls, and unloads it.
/// </summary>
internal static class BundleAccess
{
    /// Managed name of the prefab inside the bundle.
    private const string AssetName = "puzzle";

    public static AssetBundle LoadBundle(string path)
    {
        // Attempts run in the listed order and the first non-null bundle wins; names and delegates
        // are paired by index, so both arrays must stay the same length and order.
        return TryEach<AssetBundle>("load the AssetBundle",
            ["Direct icall LoadFromFile", "AssetBundle.LoadFromFile", "AssetBundle.LoadFromFileAsync"],
            [
                () => NativeBundle.LoadFromFile(path),
                () => AssetBundle.LoadFromFile(path),
                () => AssetBundle.LoadFromFileAsync(path)?.assetBundle,
            ]);
    }

    /// <summary>
    /// Returns null when every attempt fails; the async and load-all routes are last because they
    /// only stand in when the named lookup yields nothing.
    /// </summary>
    public static GameObject LoadPrefab(AssetBundle bundle)
    {
        return TryEach<GameObject>("load the puzzle prefab",
            ["Direct icall LoadAsset", "AssetBundle.LoadAsset", "AssetBundle.LoadAssetAsync", "AssetBundle.LoadAllAssets"],
            [
                () => NativeBundle.LoadGameObject(bundle, AssetName),
                () =>
                {
                    // LoadAsset returns a base Object wrapper, so TryCast is needed to get a
                    // GameObject; a failed cast gives null and the next attempt runs.
                    var loaded = bundle.LoadAsset(AssetName, Il2CppType.Of<GameObject>());
                    return loaded != null ? loaded.TryCast<GameObject>() : null;
                },
                () =>
                {
                    var loaded = bundle.LoadAssetAsync(AssetName, Il2CppType.Of<GameObject>())?.asset;
                    return loaded != null ? loaded.TryCast<GameObject>() : null;
                },
                () =>
                {
                    // Returns the first GameObject in the bundle, whatever its name, so a bundle
                    // with several prefabs may yield a different one than "puzzle".
                    foreach (var asset in bundle.LoadAllAssets())
                    {
                        var go = asset != null ? asset.TryCast<GameObject>() : null;
                        if (go != null) return go;
                    }
                    return null;
                },
            ]);
    }

    /// <summary>A texture of the bundle by name, tried the same ways as the prefab; null when every way fails.</summary>
    public static Texture2D LoadTexture(AssetBundle bundle, string name) => LoadNamed<Texture2D>(bundle, name, "texture");

    /// <summary>An audio clip of the bundle by name, tried the same ways as the prefab; null when every way fails.</summary>
    public static AudioClip LoadAudioClip(AssetBundle bundle, string name) => LoadNamed<AudioClip>(bundle, name, "audio clip");

    private static T LoadNamed<T>(AssetBundle bundle, string name, string what) where T : UnityEngine.Object
    {
        return TryEach<T>($"load the {what} '{name}'",
            ["Direct icall LoadAsset", "AssetBundle.LoadAsset", "AssetBundle.LoadAssetAsync"],
            [
                () =>
                {
                    var ptr = NativeBundle.LoadAssetPointer(bundle, name, Il2CppType.Of<T>());
                    return ptr == IntPtr.Zero ? null : new UnityEngine.Object(ptr).TryCast<T>();
                },
                () =>
                {
                    var loaded = bundle.LoadAsset(name, Il2CppType.Of<T>());
                    return loaded != null ? loaded.TryCast<T>() : null;
                },
                () =>
                {
                    var loaded = bundle.LoadAssetAsync(name, Il2CppType.Of<T>())?.asset;
                    return loaded != null ? loaded.TryCast<T>() : null;
                },
            ]);
    }

    /// <summary>
    /// Unload the bundle, falling back to the direct call. If both fail, loading the same
    /// pack again fails until the game restarts.
    /// </summary>
    public static void Unload(AssetBundle bundle)
    {
        try
        {
            // Unload(false) keeps already-instantiated objects from the bundle alive; only the
            // bundle itself is released.
            new Action(() => bundle.Unload(false)).Invoke();
            return;
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"AssetBundle.Unload failed ({e.GetType().Name}: {e.Message}), trying the direct call.");
        }

        try
        {
            NativeBundle.Unload(bundle, false);
        }
        catch (Exception e)
        {
            Plugin.log.LogError($"Could not unload the AssetBundle; loading the same pack again will fail until restart. {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// A null result and a thrown exception are treated the same: both are logged as a warning and
    /// the next attempt is tried. Null is returned only after all of them fail.
    /// </summary>
    private static T TryEach<T>(string what, string[] names, Func<T>[] attempts) where T : UnityEngine.Object
    {
        for (var i = 0; i < attempts.Length; i++)
        {
            try
            {
                var value = attempts[i]();
                if (value != null) return value;
                // names[i] must exist for every attempt, or this line throws inside the try and
                // the failure is logged by the catch below instead.
                Plugin.log.LogWarning($"[BundleAccess] {names[i]} returned null.");
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[BundleAccess] {names[i]} failed: {e.GetType().Name}: {e.Message}");
            }
        }

        Plugin.log.LogError($"[BundleAccess] Every way to {what} failed.");
        return null;
    }
}

/// <summary>
/// Calls the IL2CPP `_Injected` icalls behind `AssetBundle.LoadFromFile`, `LoadAsset` and
/// `Unload` directly, with hand-built arguments.
/// </summary>
internal static class NativeBundle
{
    // IL2CPP export that resolves a GC handle to the object it refers to.
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr il2cpp_gchandle_get_target(IntPtr gchandle);

    // IL2CPP export that frees a GC handle, once the object it refers to has been read.
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern void il2cpp_gchandle_free(IntPtr gchandle);

    private static T Resolve<T>(string name) where T : Delegate
    {
        // Throws instead of returning null so TryEach logs the missing icall by type and moves on
        // to the managed entry points.
        var ptr = IL2CPP.il2cpp_resolve_icall(name);
        if (ptr == IntPtr.Zero) throw new MissingMethodException($"icall '{name}' does not exist in this game build");
        return Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    public static AssetBundle LoadFromFile(string path)
    {
        var del = Resolve<LoadFromFileDelegate>("UnityEngine.AssetBundle::LoadFromFile_Internal_Injected");
        // The native side reads UTF-16 chars from this buffer, with the length counted in chars,
        // not bytes; it is freed in finally, after the call returns.
        var pathPtr = Marshal.StringToHGlobalUni(path);
        try
        {
            var wrapper = new ManagedSpanWrapper { begin = pathPtr, length = path.Length };
            // A crc of 0 and an offset of 0 mean no CRC check and reading the file from its start.
            var handle = del(ref wrapper, 0, 0);
            if (handle == IntPtr.Zero) return null;
            // The icall returns a GC handle rather than the object, so it must be resolved to the
            // object pointer before it is wrapped, and then freed.
            var obj = il2cpp_gchandle_get_target(handle);
            il2cpp_gchandle_free(handle);
            return obj == IntPtr.Zero ? null : new AssetBundle(obj);
        }
        finally { Marshal.FreeHGlobal(pathPtr); }
    }

    public static GameObject LoadGameObject(AssetBundle bundle, string name)
    {
        var ptr = LoadAssetPointer(bundle, name, Il2CppType.Of<GameObject>());
        return ptr == IntPtr.Zero ? null : new GameObject(ptr);
    }

    public static IntPtr LoadAssetPointer(AssetBundle bundle, string name, Il2CppSystem.Type type)
    {
        var del = Resolve<LoadAssetDelegate>("UnityEngine.AssetBundle::LoadAsset_Internal_Injected");
        var namePtr = Marshal.StringToHGlobalUni(name);
        try
        {
            var wrapper = new ManagedSpanWrapper { begin = namePtr, length = name.Length };
            // m_CachedPtr is the native pointer to the bundle; if the wrapper has none, this
            // passes zero to native code.
            var handle = del(bundle.m_CachedPtr, ref wrapper, type.Pointer);
            if (handle == IntPtr.Zero) return IntPtr.Zero;
            var obj = il2cpp_gchandle_get_target(handle);
            il2cpp_gchandle_free(handle);
            return obj;
        }
        finally { Marshal.FreeHGlobal(namePtr); }
    }

    public static void Unload(AssetBundle bundle, bool unloadAllLoadedObjects)
    {
        var del = Resolve<UnloadDelegate>("UnityEngine.AssetBundle::Unload_Injected");
        del(bundle.m_CachedPtr, unloadAllLoadedObjects);
    }

    /// A span's native layout: begin pointer then length.
    [StructLayout(LayoutKind.Sequential)]
    private struct ManagedSpanWrapper
    {
        /// <summary>
        /// Field order and Sequential layout must match the native span layout, pointer first and
        /// then an int length; reordering them corrupts the call.
        /// </summary>
        public IntPtr begin;
        public int length;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LoadFromFileDelegate(ref ManagedSpanWrapper path, uint crc, ulong offset);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LoadAssetDelegate(IntPtr self, ref ManagedSpanWrapper name, IntPtr type);

    /// <summary>
    /// U1 marshals the bool as one byte, matching the native bool; the default four-byte
    /// marshalling would not match it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnloadDelegate(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool unloadAllLoadedObjects);
}
