// Stand-in for Il2CppInterop (the IL2CPP interop layer BepInEx 6 uses) and the Il2CppSystem types it
// exposes. In a world with no IL2CPP: Pointer is a unique id per object, TryCast is `as`, Cast a checked
// cast, Il2CppSystem.Type wraps System.Type, arrays and collections wrap .NET ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;

        public IntPtr Pointer { get; }

        public Il2CppObjectBase(IntPtr pointer)
        {
            // A zero pointer draws the next number from a shared counter, so each such object gets
            // its own id; in Il2CppInterop, Pointer is the native IL2CPP object's address.
            Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Increment(ref lastPointer);
        }

        /// <summary>
        /// Only the managed type is checked; Il2CppInterop's TryCast checks the native object's
        /// IL2CPP class and can wrap it anew as T, which `as` cannot.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;

        public T Cast<T>() where T : class =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} cannot be cast to {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;

        public Il2CppArrayBase(T[] items) { this.items = items; }

        public int Length => items.Length;
        public int Count => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public T[] ToArray() => (T[])items.Clone();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        /// <summary>
        /// Hands out the wrapped array itself, so writes are shared; Il2CppInterop's conversion
        /// copies the elements into a new managed array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        /// <summary>
        /// Wraps the given array without copying it; Il2CppInterop's constructor copies the
        /// elements into a new IL2CPP array.
        /// </summary>
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(new string[size]) { }
        public Il2CppStringArray(string[] items) : base(items) { }
        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null : new Il2CppStringArray(items);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>The plug-in imports this namespace (injected-field wrappers) but calls nothing in it.</summary>
    internal static class NamespaceMarker { }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly Dictionary<string, Type> injected = new Dictionary<string, Type>();

        /// <summary>Notes the type by its full name, as the real injector keys its classes: the same type again is no
        /// error, another type under a full name already taken is refused.</summary>
        public static void RegisterTypeInIl2Cpp(Type type)
        {
            lock (injected)
            {
                if (injected.TryGetValue(type.FullName, out Type known) && known != type)
                    throw new InvalidOperationException($"Type {type.FullName} is already registered in il2cpp");
                injected[type.FullName] = type;
            }
        }

    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Wrap(typeof(T));
        public static Il2CppSystem.Type From(Type type) => Il2CppSystem.Type.Wrap(type);
    }

    /// <summary>The IL2CPP runtime's exports. There is no native runtime here: no icall resolves.</summary>
    public static class IL2CPP
    {
        public static IntPtr il2cpp_resolve_icall(string name) => IntPtr.Zero;
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>The plug-in imports this namespace (low-level runtime helpers) but calls nothing in it.</summary>
    internal static class NamespaceMarker { }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object(IntPtr pointer) : base(pointer) { }
        public Object() : base(IntPtr.Zero) { }
        public Type GetIl2CppType() => Type.Wrap(GetType());
    }

    public class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> wrapped = new Dictionary<System.Type, Type>();

        public System.Type SystemType { get; }

        private Type(System.Type type) : base(IntPtr.Zero) { SystemType = type; }

        public static Type Wrap(System.Type type)
        {
            lock (wrapped)
            {
                if (!wrapped.TryGetValue(type, out Type t)) wrapped[type] = t = new Type(type);
                return t;
            }
        }

        public string Name => SystemType.Name;
        public string FullName => SystemType.FullName;
        public override string ToString() => FullName;
    }

    public class Action : Object
    {
        private System.Action action;

        public Action(System.Action action) : base(IntPtr.Zero) { this.action = action; }

        public static explicit operator Action(System.Action action) => new Action(action);
        public static implicit operator System.Action(Action action) => action?.action;

        public static Action operator +(Action a, Action b) =>
            a == null ? b : b == null ? a : new Action(a.action + b.action);

        /// <summary>
        /// Removing the last delegate leaves a non-null wrapper whose Invoke does nothing, where
        /// delegate subtraction in .NET gives null.
        /// </summary>
        public static Action operator -(Action a, Action b) =>
            a == null || b == null ? a : new Action(a.action - b.action);

        public void Invoke() => action?.Invoke();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public struct KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items;

        public List() { items = new System.Collections.Generic.List<T>(); }
        public List(IEnumerable<T> source) { items = new System.Collections.Generic.List<T>(source); }

        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public void Clear() => items.Clear();
        public T[] ToArray() => items.ToArray();

        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new System.Collections.Generic.Dictionary<TKey, TValue>();

        public int Count => items.Count;
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool Remove(TKey key) => items.Remove(key);
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public void Clear() => items.Clear();
        public System.Collections.Generic.IEnumerable<TKey> Keys => items.Keys;
        public System.Collections.Generic.IEnumerable<TValue> Values => items.Values;

        /// <summary>
        /// Il2CppSystem's own Dictionary enumerator instead throws on the next MoveNext once the
        /// dictionary changes.
        /// </summary>
        public Enumerator GetEnumerator() => new Enumerator(new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TKey, TValue>>(items));
        System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Walks a snapshot, so the dictionary may change while it is walked.</summary>
        public class Enumerator : System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TValue>>
        {
            private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TKey, TValue>> entries;
            private int index = -1;

            internal Enumerator(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TKey, TValue>> entries) { this.entries = entries; }

            public KeyValuePair<TKey, TValue> Current => new KeyValuePair<TKey, TValue>(entries[index].Key, entries[index].Value);
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++index < entries.Count;
            public void Reset() => index = -1;
            public void Dispose() { }
        }
    }
}
