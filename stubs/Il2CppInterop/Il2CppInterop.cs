/*
 * Plain stand-in for Il2CppInterop (the IL2CPP wrapper runtime), written from the mod's calls: the
 * wrapper root with TryCast and a native identity, Il2CppType.Of, and the array wrappers. There is
 * no native side; a wrapper is the managed object itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long nextPointer;
        // Reset when Unity's Instantiate copies an object, so the copy is a native object of its own.
        internal IntPtr pointer;

        /// <summary>The native object's address; here a number handed out on first use.</summary>
        public IntPtr Pointer => pointer != IntPtr.Zero ? pointer : pointer = (IntPtr)Interlocked.Increment(ref nextPointer);

        /// <summary>Null when the object is not of that type, as for a native cast.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private protected readonly T[] items;
        private protected Il2CppArrayBase(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        private Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
        internal T[] ToArray() => (T[])items.Clone();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}
