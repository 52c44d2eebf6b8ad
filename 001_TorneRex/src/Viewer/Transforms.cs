namespace TorneRex
{
    /// <summary>
    /// What the mouse is doing to the image in ImageViewer: moving it or zooming it.
    /// </summary>
    public enum Transforms
    {
        /// <summary>
        /// Set on left-button press; only this state lets mouse moves pan.
        /// </summary>
        Translate,
        Scale,
    }
}
