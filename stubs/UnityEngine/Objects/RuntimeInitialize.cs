// Stand-in for the engine: the start-up hook the game marks its boot methods with, the mark a native callback
// carries, and namespaces it names but does not use.
using System;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad,
        BeforeSceneLoad,
    }

    /// <summary>EngineHost.Boot calls each static method so marked: BeforeSceneLoad ones first, then AfterSceneLoad.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;

        public RuntimeInitializeLoadType loadType { get; }
    }
}

namespace AOT
{
    /// <summary>Marks a static method that native code calls back; the JIT host needs nothing from it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}

// A namespace reaches the game's `using` lines only through a type in it, so each holds one that nothing uses.
namespace UnityEngine.SceneManagement { internal static class NamespaceMarker { } }
namespace UnityEngine.EventSystems { internal static class NamespaceMarker { } }
namespace UnityEngine.InputSystem.UI { internal static class NamespaceMarker { } }
