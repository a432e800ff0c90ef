namespace DalneTec.Devices.Playback.Api
{
    using System;

    /// <summary>
    /// The playback position moved to another frame.
    /// </summary>
    public class FramePositionChangedEventArgs : EventArgs
    {
        public FramePositionChangedEventArgs(int frameIndex)
        {
            FrameIndex = frameIndex;
        }

        /// <summary>
        /// PlaybackDevice raises this only on a change, with the index already clamped to the file.
        /// </summary>
        public int FrameIndex { get; }
    }
}
