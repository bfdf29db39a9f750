/*
 * Plain stand-in for Il2CppSystem, the IL2CPP copy of the .NET base library as Il2CppInterop wraps
 * it: the object root, Type, the two-argument Action wrapper and the generic List.
 */
namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public sealed class Type : Object
    {
        internal readonly System.Type Managed;
        internal Type(System.Type managed) => Managed = managed;
    }

    /// <summary>A delegate wrapper: built from a managed delegate and combined with + and -.</summary>
    public sealed class Action<T1, T2> : Object
    {
        private readonly System.Action<T1, T2> call;
        private Action(System.Action<T1, T2> call) => this.call = call;
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> call) => call == null ? null : new(call);
        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) =>
            (System.Action<T1, T2>)System.Delegate.Combine(a?.call, b?.call);
        public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b) =>
            (System.Action<T1, T2>)System.Delegate.Remove(a?.call, b?.call);
        public void Invoke(T1 arg1, T2 arg2) => call(arg1, arg2);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Holds the same members, enumerator included, as the managed list.</summary>
    public class List<T> : System.Collections.Generic.List<T> { }
}
