namespace TorneRex
{
    /// <summary>
    /// Which dialog DialogViewModelSingleton shows, so that each listener acts on its own.
    /// </summary>
    internal enum Dialogs
    {
        /// <summary>
        /// Zero-valued default, meaning that no particular dialog has been chosen.
        /// </summary>
        NotSet,
        FirstSettings,
        StopImageDescription,
        StopImageWait,
    }
}
