/*
 * Playback device contract: LoadFile opens a recording, and the play, step and seek calls move
 * CurrentFrameIndex. The four events report position, running state, file load or close, and
 * completed initialization. GetCurrentFrame gives the frame shown at the current position.
 */
namespace DalneTec.Devices.Playback.Api
{
    using System;
    using DalneTec.Common.Imaging;
    using DalneTec.Common.Settings;
    using DalneTec.Devices.Api.Level2;

    /// <summary>
    /// A device that plays a recording back as if it were a live camera.
    /// </summary>
    public interface IPlaybackDevice
    {
        event EventHandler<FramePositionChangedEventArgs> FramePositionChanged;
        event EventHandler<PlaybackStateChangedEventArgs> PlaybackStateChanged;
        event EventHandler<FileLoadedChangedEventArgs> FileLoadedChanged;
        /// <summary>
        /// In the tests, LoadFile returns before this is raised, and playback is only used after
        /// it.
        /// </summary>
        event EventHandler InitializationCompleted;

        DeviceConfiguration DeviceConfiguration { get; }
        string CurrentFilePath { get; }
        /// <summary>
        /// Has a setter, so assigning it is a second way to move the position.
        /// </summary>
        int CurrentFrameIndex { get; set; }
        int TotalFrameCount { get; }
        double PlaybackSpeed { get; set; }
        bool IsLooping { get; set; }
        bool IsPaused { get; }
        bool IsFileLoaded { get; }

        bool LoadFile(string filePath);
        void Play();
        void Pause();
        void SeekToFrame(int frameIndex);
        void StepForward();
        void StepBackward();
        void GoToStart();
        void GoToEnd();
        TimeSpan GetEstimatedDuration();
        TimeSpan GetCurrentPlaybackTime();
        ImageFrame GetCurrentFrame();
        FrameIntegration GetFrameIntegrationSettings();
        void SetFrameIntegrationSettings(FrameIntegration frameIntegration);
    }
}
