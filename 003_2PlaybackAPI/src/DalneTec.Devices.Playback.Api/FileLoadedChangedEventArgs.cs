namespace DalneTec.Devices.Playback.Api
{
    using System;

    /// <summary>
    /// A recording was loaded or closed.
    /// </summary>
    public class FileLoadedChangedEventArgs : EventArgs
    {
        public FileLoadedChangedEventArgs(bool isLoaded)
        {
            IsLoaded = isLoaded;
        }

        /// <summary>
        /// PlaybackDevice raises false only when a file was open before closing.
        /// </summary>
        public bool IsLoaded { get; }
    }
}
