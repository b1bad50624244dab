// Stand-in for the engine types that src/ imports: the engine's key codes (the keys the element
// identifier tool reads) and the engine's scripting namespace (imported by src/, no type used).
namespace UnityEngine {

    /// <summary>
    /// Keyboard keys. Only the keys src/ reads are listed; printable keys carry their character code.
    /// </summary>
    public enum KeyCode {
        Plus = '+',
        Minus = '-',
        Equals = '=',
        KeypadMinus = 269,
        KeypadPlus = 270,
    }
}

namespace UnityEngine.Scripting {

    /// <summary>
    /// src/ imports this namespace but uses none of its types; this empty type only makes the
    /// namespace exist for the compiler.
    /// </summary>
    internal static class NamespaceAnchor {
    }
}
