/*
 * Event data with a single flag: true when playback begins, and false when it stops, as the play
 * test expects.
 */
namespace DalneTec.Devices.Playback.Api
{
    using System;

    /// <summary>
    /// Playback started or stopped.
    /// </summary>
    public class PlaybackStateChangedEventArgs : EventArgs
    {
        public PlaybackStateChangedEventArgs(bool isPlaying)
        {
            IsPlaying = isPlaying;
        }

        public bool IsPlaying { get; }
    }
}
