using System;

namespace Skunkworks.System
{
    /// <summary>
    /// The player's own window, registered as the root "window". Main pumps it once a frame on
    /// Unity's thread and disposes it at stop.
    /// </summary>
    public sealed class WindowControl : IDisposable
    {
        /// <summary>ownsWindow is false in the editor, whose window belongs to the editor.</summary>
        public WindowControl(bool ownsWindow)
        {
        }

        /// <summary>Services the window on Unity's thread; the player's window needs nothing more from here.</summary>
        public void Pump()
        {
        }

        public void Dispose()
        {
        }
    }
}
