using System.Diagnostics;

namespace TorneRex
{
    /// <summary>
    /// Debug-only logging hooks: Conditional("DEBUG") drops every call to these methods from builds
    /// where DEBUG is not defined.
    /// </summary>
    internal static class DebugLogger
    {
        [Conditional("DEBUG")]
        public static void LogOnlyOnDebug(string message)
        {
        }

        [Conditional("DEBUG")]
        public static void LogDisposal(string viewModelName)
        {
        }
    }
}
