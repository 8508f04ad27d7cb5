// Stand-in for the Il2Cpp interop layer (Il2CppInterop.Runtime, its wrapper base and array types) and
// the two Il2CppSystem types the mod touches. Plain managed objects: a "pointer" is a unique counter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;

        public IntPtr Pointer { get; }
        internal readonly bool IsWrapper;

        /// <summary>
        /// Each new object gets the next counter value, 16 above the last, as its Pointer. In the
        /// real interop layer, Pointer is the address of the native object.
        /// </summary>
        protected Il2CppObjectBase() { Pointer = new IntPtr(Interlocked.Add(ref _next, 16)); }

        // A wrapper around an existing object: same Pointer, a different managed instance.
        protected Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; IsWrapper = true; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items ?? new T[0]; }

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> a) => a == null ? null : (T[])a.Items.Clone();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items == null ? null : (T[])items.Clone()) { }

        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items == null ? null : (T[])items.Clone()) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => type == null ? null : new Il2CppSystem.Type(type);
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppSystem
{
    // The runtime type object handed to the engine's type-based queries.
    public class Type
    {
        internal readonly System.Type Managed;
        internal Type(System.Type managed) { Managed = managed; }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
        public override string ToString() => Managed.FullName;
    }

    public class Nullable<T> where T : struct
    {
        public Nullable(T value) { HasValue = true; Value = value; }
        public bool HasValue { get; }
        public T Value { get; }
    }
}
