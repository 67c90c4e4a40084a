// Stand-in for Il2CppInterop, which no registry serves: the class injector that must know a
// plug-in's MonoBehaviour type before the engine stand-in creates it.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}
