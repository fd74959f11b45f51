// Stand-in for Il2CppInterop (Il2CppObjectBase, ClassInjector) and Il2CppSystem's List<T>.
// There is no IL2CPP runtime here: a managed object is its own native object, with one handle each.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long s_lastPointer;

        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref s_lastPointer));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> s_registered = new();

        public static bool IsTypeRegisteredInIl2Cpp<T>() => s_registered.Contains(typeof(T));

        public static void RegisterTypeInIl2Cpp<T>() => s_registered.Add(typeof(T));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly System.Collections.Generic.List<T> m_items = new();

        public int Count => m_items.Count;

        public void Add(T item) => m_items.Add(item);
    }
}
