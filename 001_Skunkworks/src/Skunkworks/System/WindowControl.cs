using System;

namespace Skunkworks.System
{
    /// <summary>
    /// The player's own window, registered as the root "window". Main pumps it once a frame on
    /// Unity's thread and disposes it at stop.
    /// </summary>
    public sealed class WindowControl : IDisposable
    {
        readonly bool ownsWindow;

        /// <summary>ownsWindow is false in the editor, whose window belongs to the editor.</summary>
        public WindowControl(bool ownsWindow)
        {
            this.ownsWindow = ownsWindow;
        }

        /// <summary>Services the window on Unity's thread; there is nothing to service unless this process owns it.</summary>
        public void Pump()
        {
            if (!ownsWindow) return;
        }

        public void Dispose()
        {
        }
    }
}
