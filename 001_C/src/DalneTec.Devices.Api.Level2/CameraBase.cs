/*
 * Base for camera devices. Connect and Disconnect wrap the subclass's camera calls with tag
 * updates. Once a subclass calls StartStreaming, a background task reads frames through ReadFrame
 * at GetStreamingFrameRate, turns their raw values into deci-Kelvin through _lutBuffer and
 * publishes each as the current frame. The look-up table is checked against the emissivity,
 * background and camera temperature getters on every frame, so a setter change reaches the frames
 * that follow. RegisterAllTags needs TagIdPrefix and TagCreator to be in place first. Disconnect
 * stops the task before it touches the tags or the camera.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalneTec.Common;
using DalneTec.Common.Constant;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.TemperatureProcessing.TemperatureCorrections;
using DalneTec.Devices.Api.Level1;

namespace DalneTec.Devices.Api.Level2
{
    /// <summary>
    /// A camera: connects, streams frames from <see cref="ReadFrame"/> through its temperature look-up table, and
    /// publishes its state as tags.
    /// </summary>
    public abstract class CameraBase : Device
    {
        protected CameraSettings _cameraSettings;
        protected bool _isDefaultSettings;
        protected uint _imageWidth;
        protected uint _imageHeight;
        protected double _frameRate;
        protected double _emissivity;
        protected double _cameraTemperatureC;
        protected double _cameraMinTempRangeC;
        protected double _cameraMaxTempRangeC;
        protected CameraFeatureFlags _cameraFeatures;
        protected TemperatureCorrection _temperatureCorrection;
        protected TemperatureLUT _frameLUT;
        /// <summary>
        /// Copy of the table indexed directly by raw value: DataToTemperature reads
        /// _lutBuffer[raw], so a raw value at or past B2TLUT_SIZE throws. It is refreshed only when
        /// InvalidateCacheNow returns true.
        /// </summary>
        protected ushort[] _lutBuffer = new ushort[Constants.B2TLUT_SIZE];
        /// <summary>
        /// Guards StartStreaming against starting a second loop; the loop itself stops on its
        /// token, not on this flag.
        /// </summary>
        protected volatile bool _isStreaming;
        /// <summary>
        /// Each successful read replaces this with a new frame object instead of filling it in
        /// place, so a frame a reader already holds keeps its values.
        /// </summary>
        protected ImageFrame _currentFrame;

        private FrameIntegration _frameIntegration = new FrameIntegration();
        private CancellationTokenSource _streamingCts;
        private Task _streamingTask;

        /// <summary>
        /// Stays null until RegisterAllTags runs.
        /// </summary>
        protected CameraDeviceTagConfiguration CameraDeviceTagConfiguration { get; private set; }

        /// <summary>
        /// Raised on the streaming thread each time a new frame has become the current frame.
        /// </summary>
        public event EventHandler FrameReceived;

        #region Connection

        public override void Connect()
        {
            // When CanConnect is false, nothing happens and the tags are not refreshed.
            if (CanConnect())
            {
                ConnectToCamera();
                UpdateConfigurationTags();
            }
        }

        public override void Disconnect()
        {
            // Stopping the loop first, and waiting for it, means no frame is read or raised once
            // the camera goes. The status is set before the tag update so that the tags publish
            // NotConnected.
            StopStreaming();
            _connectionStatus = DeviceLevel1Enumerations.ConnectionStatus.NotConnected;
            UpdateConfigurationTags();
            DisconnectFromCamera();
        }

        protected abstract bool CanConnect();

        protected abstract void ConnectToCamera();

        protected abstract void DisconnectFromCamera();

        #endregion

        #region Tags

        public override void RegisterAllTags()
        {
            // Built from the current TagIdPrefix, so the prefix must be final before this call.
            CameraDeviceTagConfiguration = new CameraDeviceTagConfiguration(TagIdPrefix);
            foreach (var tagId in CameraDeviceTagConfiguration.CameraDeviceTagIds.Values)
            {
                TagCreator.CreateTag(tagId);
            }
            UpdateConfigurationTags();
        }

        protected abstract void UpdateTagsAfterReConnection();

        protected abstract void UpdateConfigurationTags();

        #endregion

        #region Streaming

        /// <summary>
        /// Starts the read loop: GetStreamingFrameRate() times a second it asks <see cref="ReadFrame"/> for a frame
        /// the size of the image, converts it to temperatures and makes it the current frame.
        /// </summary>
        protected void StartStreaming()
        {
            // A second call while streaming is ignored, so each start runs only one loop.
            if (_isStreaming)
            {
                return;
            }

            _isStreaming = true;
            _streamingCts = new CancellationTokenSource();
            // The token is taken here so the loop never reads _streamingCts, which StopStreaming
            // disposes and clears.
            var token = _streamingCts.Token;
            _streamingTask = Task.Run(() => StreamFrames(token));
        }

        private void StopStreaming()
        {
            _isStreaming = false;
            // Cancel also signals token.WaitHandle, which wakes the loop from its wait at once;
            // Wait then blocks until the current pass ends. For that reason this must not be
            // called on the streaming thread itself, for example from a FrameReceived handler.
            _streamingCts?.Cancel();
            _streamingTask?.Wait();
            _streamingCts?.Dispose();
            _streamingCts = null;
            _streamingTask = null;
        }

        private void StreamFrames(CancellationToken token)
        {
            var clock = Stopwatch.StartNew();
            double nextTickMs = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A fresh frame on each pass, holding width times height pixels (3 × 2 gives
                    // 6), with its size written into the metadata before ReadFrame sees it.
                    var frame = new ImageFrame((int)(_imageWidth * _imageHeight));
                    frame.MetaData.FrameWidth = (int)_imageWidth;
                    frame.MetaData.FrameHeight = (int)_imageHeight;
                    // A false result skips the frame: there is no conversion and no event, and the
                    // previous current frame stays.
                    if (ReadFrame(frame))
                    {
                        ApplyCorrectionsToImage(frame);
                        _currentFrame = frame;
                        // Handlers run on the streaming thread, and the time they take counts
                        // against the current tick.
                        FrameReceived?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // A failed read or conversion is logged, and the loop goes on to the next
                    // tick.
                    ErrorLogService.Error(GetType(), "Error streaming frame", ex, nameof(StreamFrames));
                }

                // Ticks keep to the rate, whatever time reading a frame took.
                nextTickMs = Math.Max(nextTickMs + 1000.0 / Math.Max(1, GetStreamingFrameRate()), clock.Elapsed.TotalMilliseconds);
                // Waits until the tick computed above, and cancellation wakes it early. At 8 fps
                // the period is 125 ms. If a pass ends at 40 ms, the loop waits 85 ms. If the pass
                // runs to 300 ms, the next tick becomes 300 instead of 125, so late ticks are not
                // made up in a burst. A rate of zero or less counts as 1 fps.
                token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(nextTickMs - clock.Elapsed.TotalMilliseconds));
            }
        }

        /// <summary>
        /// Fills the frame's raw values; false when there is no frame to give.
        /// </summary>
        protected abstract bool ReadFrame(ImageFrame frame);

        /// <summary>
        /// Read on every pass, so a change takes effect from the next tick.
        /// </summary>
        protected abstract int GetStreamingFrameRate();

        /// <summary>
        /// Brings the look-up table up to date with the current emissivity, background and camera temperature,
        /// then converts the frame's raw values to temperatures through it.
        /// </summary>
        protected void ApplyCorrectionsToImage(ImageFrame frame)
        {
            // The four getters are called for every frame. The table is copied only when
            // InvalidateCacheNow returns true, and _lutBuffer is passed by ref, so CopyLut may put
            // a different array in its place.
            if (_frameLUT.InvalidateCacheNow(GetEmissivity(), GetBackgroundTemperature(), GetBackgroundTemperatureMode(), GetCameraTemperature()))
            {
                _frameLUT.CopyLut(ref _lutBuffer);
            }
            // Every frame refers to the one shared table object, not to a snapshot of it.
            frame.MetaData.FrameLUT = _frameLUT;
            DataToTemperature(frame);
        }

        protected void DataToTemperature(ImageFrame frame)
        {
            var raw = frame.FrameData.RawValues;
            var deciK = frame.FrameData.DeciKValues;
            // Walks the raw values only, so the deci-Kelvin array must be at least as long. In the
            // ARC playback test, raw 24569 maps to 6131 dK.
            for (int i = 0; i < raw.Length; ++i)
            {
                deciK[i] = _lutBuffer[raw[i]];
            }
        }

        /// <summary>
        /// The getter returns the stored instance itself, and the setter keeps the instance it is
        /// given; neither makes a copy.
        /// </summary>
        public FrameIntegration GetFrameIntegrationSettings() => _frameIntegration;

        public void SetFrameIntegrationSettings(FrameIntegration frameIntegration) => _frameIntegration = frameIntegration;

        #endregion

        #region Camera state

        public abstract Cameras GetCameraType();

        public abstract FrameDataType FrameDataType { get; }

        public abstract double GetFrameRate();

        public abstract void SetFrameRate(double frameRate);

        public abstract double GetEmissivity();

        public abstract void SetEmissivity(double emissivity);

        public abstract BackgroundMode GetBackgroundTemperatureMode();

        public abstract void SetBackgroundTemperatureMode(BackgroundMode temperatureMode);

        public abstract double GetBackgroundTemperature();

        public abstract void SetBackgroundTemperature(double temperature);

        public abstract double GetCameraTemperature();

        public abstract DateTime GetCameraCalibrationDate();

        public abstract double[] GetTemperatureRange();

        public abstract int[] GetCameraResolution();

        public abstract string GetCameraMacAddress();

        public abstract string GetCalibrationLabel(int calibrationLabelNum);

        public abstract double GetWindowTransmissionFactor();

        public abstract void SetWindowTransmissionFactor(double transmissionFactor);

        protected abstract CameraFeatureFlags GetCameraFeatures();

        #endregion
    }
}
