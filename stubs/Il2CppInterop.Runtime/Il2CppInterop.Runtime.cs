// Stand-in for Il2CppInterop.Runtime, the interop runtime that MelonLoader ships in the game. Here
// there is no native side: Il2CppType.From hands back the managed type, standing for the native one,
// and TryCast is a plain type test.
using System;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type From(Type type) => type;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
