using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DalneTec.Common;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Recording;
using DalneTec.Common.Settings;
using DalneTec.Common.TemperatureProcessing.TemperatureCorrections;
using DalneTec.Devices.Api.Level1;
using DalneTec.Devices.Api.Level2;

namespace DalneTec.Devices.Playback.Api;

[Export(typeof(Device))]
[DeviceMetaData(DeviceType = nameof(PlaybackDevice),
    Category = DeviceCategory.PlaybackDevice,
    IsTransient = true, IsRuntimeCreated = true)]
public class PlaybackDevice : CameraBase, IPlaybackDevice
{
    // File Playback specific fields
    private IImageFileReader _fileReader;
    private string _currentFilePath;
    private int _currentFrameIndex;
    /// <summary>
    /// -1 matches no frame, so the next ReadFrame reads the file instead of the paused cache. Seeks
    /// and steps reset it to -1 for that reason.
    /// </summary>
    private int _lastProcessedFrameIndex = -1; // Track which frame was last processed

    /// <summary>
    /// This class owns the cached frame. ReadFrame replaces and disposes it, and CloseFile disposes
    /// it.
    /// </summary>
    private ImageFrame _cachedProcessedFrame; // Cache for paused state
    
    // Timer-based playback control (decoupled from frame reading)
    private double _playbackStartTime;
    /// <summary>
    /// _playbackStartTime and _startFrameIndex form the timing anchor. The shown frame is
    /// _startFrameIndex + elapsed seconds × frame rate × speed. Every change of speed, position or
    /// pause state must reset both, or playback jumps.
    /// </summary>
    private int _startFrameIndex;
    private double _playbackSpeed = 1.0;
    private bool _isLooping;
    /// <summary>
    /// This field is volatile because IsPaused reads it without taking _playbackLock.
    /// </summary>
    private volatile bool _isPaused;
    /// <summary>
    /// This lock guards the reader, the frame index, the timing anchor and the cached frame
    /// together. Monitor locks are re-entrant, and LoadFile relies on that when it calls CloseFile
    /// while holding the lock.
    /// </summary>
    private readonly object _playbackLock = new();
    /// <summary>
    /// ReadFrame reads this field before it takes the lock, which is why it is volatile.
    /// </summary>
    private volatile bool _isInitializing;
    /// <summary>
    /// There is one source per LoadFile. CloseFile cancels and disposes it, so an initialisation
    /// started for an older load cannot complete after a newer one.
    /// </summary>
    private CancellationTokenSource _initCts;

    // Events
    public event EventHandler<FramePositionChangedEventArgs> FramePositionChanged;
    public event EventHandler<PlaybackStateChangedEventArgs> PlaybackStateChanged;
    public event EventHandler<FileLoadedChangedEventArgs> FileLoadedChanged;
    public event EventHandler InitializationCompleted;

    // Header property for easy access
    private ImageFileHeader Header => _fileReader?.Header;

    // File-based alarm status, not applicable for file playback
    private readonly bool _boroscopeAlarmStatus = false;
    private readonly double _boroscopeTipTemperatureC;

    // Fallback frame rate when the loaded file reports no usable rate.
    private const double DefaultFrameRate = 30.0;

    // Overrides layered on top of the recorded values so a user can retune the
    // playback image paramaters without rewriting the file on disk.
    private double? _overrideFrameRate;
    /// <summary>
    /// Only the Set* methods below write these overrides. LoadFile and CloseFile do not clear them,
    /// so they carry over to the next file. Only the frame-rate override can be reset to null.
    /// </summary>
    private double? _overrideEmissivity;
    private BackgroundMode? _overrideBgMode;
    private double? _overrideBgTemp;

    // Monotonic clock in seconds. Uses Environment.TickCount64 (milliseconds since
    // boot) instead of DateTime.UtcNow.Ticks to avoid 64-bit division, allocation,
    // and struct overhead on every playback frame tick.
    private static double GetNowSeconds() => Environment.TickCount64 / 1000.0;
    
    #region Constructor and Properties

    public PlaybackDevice()
    {
        // Start disconnected with default camera settings
        _connectionStatus = DeviceLevel1Enumerations.ConnectionStatus.NotConnected;
        _cameraSettings = new CameraSettings();
        _isDefaultSettings = true;
    }

    // File Playback specific properties
    public string CurrentFilePath => _currentFilePath;

    public int CurrentFrameIndex
    {
        get => _currentFrameIndex;
        set
        {
            if (_fileReader == null) return;

            // Values are clamped to the file. With 100 frames, 150 becomes 99 and -3 becomes 0.
            var clampedIndex = Math.Max(0, Math.Min(value, _fileReader.FrameCount - 1));
            if (_currentFrameIndex != clampedIndex)
            {
                _currentFrameIndex = clampedIndex;
                // The event is raised only on an actual change, on the caller's thread. That
                // thread usually holds _playbackLock, so handlers run under the lock.
                FramePositionChanged?.Invoke(this, new FramePositionChangedEventArgs(_currentFrameIndex));
            }
        }
    }
    
    public ImageFileMetaData CurrentMetaData => _fileReader?.MetaData;
    public int TotalFrameCount => _fileReader?.FrameCount ?? 0;
    public int ImageWidth => (int)_imageWidth;
    public int ImageHeight => (int)_imageHeight;
    public double FileFrameRate => _frameRate;
    public double PlaybackSpeed
    {
        get => _playbackSpeed;
        set
        {
            lock (_playbackLock)
            {
                // Out-of-range speeds are clamped, so 8 becomes 4.0 and 0.1 becomes 0.25.
                _playbackSpeed = Math.Clamp(value, 0.25, 4.0);

                // Re-anchor timing so the new speed applies from the current position on.
                if (!_isPaused)
                {
                    _playbackStartTime = GetNowSeconds();
                    _startFrameIndex = CurrentFrameIndex;
                }
            }
        }
    }
    public bool IsLooping 
    { 
        get => _isLooping; 
        set => _isLooping = value; 
    }
    public bool IsPaused => _isPaused;
    public bool IsFileLoaded => _fileReader != null;
    
    // Boroscope temperature properties for file playback
    public double BoroscopeTipTemperatureC => _boroscopeTipTemperatureC;
    public bool BoroscopeAlarmStatus => _boroscopeAlarmStatus;
    
    #endregion

    #region  Overrides

    // Upper bound on the streaming rate requested from the base read loop.
    private const int PlaybackStreamingRate = 30;

    public override IEnumerable<SupportedDevice> SupportedDevices => [new(DeviceLevel1Enumerations.DeviceCategory.PlaybackDevice,
        nameof(PlaybackDevice), Cameras.PlaybackDevice.ToString(), "Playback Device")];

    private double EffectiveFrameRate
    {
        get
        {
            // Without an override, GetFrameRate returns 0 while disconnected or without a header.
            // 30 fps is used in that case, which keeps the frame-index and duration maths off a
            // zero rate.
            var fileRate = GetFrameRate();
            return fileRate > 0 ? fileRate : DefaultFrameRate;
        }
    }

    /// <summary>
    /// Maps elapsed wall-clock playback time to the frame that should be shown,
    /// applying the current playback speed, the starting offset, and looping.
    /// Updates <paramref name="playbackEnded"/> when a non-looping playback reaches its end.
    /// </summary>
    private int CalculateFrameIndex(int frameCount, double frameRate, out bool playbackEnded)
    {
        playbackEnded = false;

        var elapsedTime  = GetNowSeconds() - _playbackStartTime;
        var targetIndex  = _startFrameIndex + (int)(elapsedTime  * frameRate  * _playbackSpeed);

        if (_isLooping)
        {
            // Wrap exactly with modulo so elapsed time is kept across the
            // loop boundary instead of jumping back to frame 0.
            var wrappedIndex = targetIndex % frameCount;
            if (wrappedIndex < 0) wrappedIndex += frameCount;
            if (targetIndex >= frameCount)
            {
                // Anchor a fresh start time at the wrapped point so future
                // ticks compute relative to position 0 of the new loop.
                _playbackStartTime = GetNowSeconds();
                _startFrameIndex   = wrappedIndex;
            }
            return wrappedIndex;
        }

        if (targetIndex >= frameCount)
        {
            playbackEnded = true;
            return frameCount - 1;
        }

        return targetIndex;
    }

    /// <summary>
    /// Only the overrides that are set are written, into the source frame's metadata. The
    /// background override goes into both BgTempC, narrowed to float, and OnCameraBgTemperatureC.
    /// The frame-rate override is not applied here; it acts through EffectiveFrameRate.
    /// </summary>
    private void ApplyPlaybackOverrides(ImageFrame frame)
    {
        // Translate the live overrides into changes on the frame's metadata so
        // that ApplyCorrectionsToImage uses them without any extra plumbing.
        if (frame.MetaData == null) return;

        if (_overrideEmissivity.HasValue)
            frame.MetaData.Emissivity = _overrideEmissivity.Value;

        if (_overrideBgMode.HasValue)
            frame.MetaData.OnCameraBgMode = _overrideBgMode.Value;

        if (_overrideBgTemp.HasValue)
        {
            frame.MetaData.BgTempC = (float)_overrideBgTemp.Value;
            frame.MetaData.OnCameraBgTemperatureC = _overrideBgTemp.Value;
        }
    }

    /// <summary>
    /// While paused, reuse the cached frame instead of re-reading the file and
    /// re-applying the correction math. Returns true when the cache filled the frame.
    /// </summary>
    private bool TryUseCachedFrame(ImageFrame frame)
    {
        if (!_isPaused) return false;                       // normal playback: read fresh
        if (_currentFrameIndex != _lastProcessedFrameIndex) return false;
        if (_cachedProcessedFrame == null) return false;

        CopyFrameData(_cachedProcessedFrame, frame);
        return true;
    }

    /// <summary>
    /// The reader allocates the frame through the ref argument, and the caller owns and disposes
    /// it. A null result means the read produced no frame.
    /// </summary>
    private ImageFrame LoadCurrentFrame(IImageFileReader reader)
    {
        ImageFrame sourceFrame = null;
        reader.ReadFrame(CurrentFrameIndex, ref sourceFrame);
        return sourceFrame;
    }

    protected override bool ReadFrame(ImageFrame frame)
    {
        // The reader is taken into a local because CloseFile can null the field from another
        // thread.
        var reader = _fileReader;
        if (!_isStreaming || reader == null) return false;

        // Don't attempt to read while the temperature LUT is still loading on
        // a background thread — _frameLUT is null, and DataToTemperature would
        // throw NullReferenceException inside ApplyCorrectionsToImage. Return
        // false and let StartStreaming re-drive on the next tick.
        if (_isInitializing) return false;

        lock (_playbackLock)
        {
            try
            {
                var frameCount = reader.FrameCount;
                if (frameCount <= 0)
                    return false;

                // Time-driven playback: advance to the frame that the elapsed time
                // dictates and overlay the playback overrides (emissivity, background,
                // frame rate) so they take effect without rewriting the file on disk.
                if (!_isPaused)
                {
                    // The index advances before the cache check. When playback ends on this tick,
                    // the new index differs from the last processed one, so the final frame is
                    // read from the file.
                    var targetIndex = CalculateFrameIndex(frameCount, EffectiveFrameRate, out var playbackEnded);
                    CurrentFrameIndex = targetIndex; // Sets the current frame index and fires FramePositionChanged event

                    if (playbackEnded)
                    {
                        // Playback reached a natural end: stop and notify.
                        _isPaused = true;
                        PlaybackStateChanged?.Invoke(this, new PlaybackStateChangedEventArgs(false));
                    }
                }

                if (TryUseCachedFrame(frame))
                    return true;
                
                // The index is recorded before the read, so the cache is keyed to this index.
                _lastProcessedFrameIndex = _currentFrameIndex;

                var sourceFrame = LoadCurrentFrame(reader);
                if (sourceFrame == null)
                {
                    return false;
                }

                // sourceFrame is disposed when this block ends. The cache keeps a separate
                // ImageFrame built from it, and the previous cached frame is disposed first.
                using (sourceFrame)
                {
                    ApplyPlaybackOverrides(sourceFrame);
                    ExtractPerFrameMetadata(sourceFrame);
                    CopyFrameData(sourceFrame, frame);
                    
                    // Cache the processed frame for display when paused
                    _cachedProcessedFrame?.Dispose();
                    _cachedProcessedFrame = new ImageFrame(sourceFrame);

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and this tick delivers no frame.
                ErrorLogService.Error(GetType(), $"Error reading frame {CurrentFrameIndex}", ex, nameof(ReadFrame));
                return false;
            }
        }
    }

    /// <summary>
    /// Takes the ambient temperature recorded with the frame as the current camera temperature.
    /// </summary>
    private void ExtractPerFrameMetadata(ImageFrame sourceFrame)
    {
        // A frame without metadata leaves the previous camera temperature in place.
        if (sourceFrame?.MetaData == null) return;
        _cameraTemperatureC = sourceFrame.AmbientC;
    }

    /// <summary>
    /// Gets the current frame as a new instance of ImageFrame.
    /// This is used for filtering and display purposes, ensuring we don't interfere with the streaming frame buffer.
    /// </summary>
    /// <returns>A new instance of ImageFrame with the current frame data</returns>
    public ImageFrame GetCurrentFrame()
    {
        // The field is read once so the null check and the copy see the same frame.
        var currentFrame = _currentFrame;
        return currentFrame == null ? null : new ImageFrame(currentFrame);
    }

    public override string GetDeviceType() => nameof(PlaybackDevice);
    
    public override string GetDeviceSubType() => GetDeviceType();
    
    public override string GetFirmwareVersion() => string.Empty;

    public override string Tunnel(string password, string command) => string.Empty;
    
    public override void SetCommsSettings(CommsSettings commsSettings)
    {
        try
        {
            // Only FileCommsSettings is meaningful for playback; anything else
            // is ignored.
            if (commsSettings is FileCommsSettings)
            {
                // The user's device name becomes the tag prefix. Any other settings type leaves
                // the prefix unchanged.
                _tagIdPrefix = commsSettings.UserDeviceName;
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Error(GetType(), "Error setting comms settings", ex, nameof(SetCommsSettings));
        }
    }
    
    public override Type GetCommsType() => typeof(FileCommsSettings);

    public override CommsSettings CreateCommsSettings(DeviceConfiguration deviceConfiguration)
    {
        // A null configuration returns null rather than throwing. A failure also returns null,
        // after logging.
        if (deviceConfiguration == null)
            return null;

        try
        {
            return new FileCommsSettings(deviceConfiguration.DeviceName)
            {
                IsDeviceEnable = deviceConfiguration.IsEnabled
            };
        }
        catch (Exception ex)
        {
            ErrorLogService.Error(
                GetType(),
                $"CreateCommsSettings: Failed to create FileCommsSettings for '{deviceConfiguration.DeviceName}'",
                ex,
                nameof(CreateCommsSettings));
            return null;
        }
    }

    public override void Connect()
    {
        // Playback uses the base connect/disconnect handling.
        base.Connect();
    }

    protected override bool CanConnect()
    {
        // FilePlayback "connects" once it has a file loaded - no network involved.
        // A disabled device is not connected even when a file is loaded.
        return _fileReader != null && IsDeviceEnabled();
    }

    protected override void ConnectToCamera()
    {
        try
        {
            if (_fileReader == null)
            {
                ErrorLogService.Error(GetType(), "ConnectToCamera called but _fileReader is null", nameof(ConnectToCamera));
                return;
            }

            // The status is set before the tags are published, so they report connected. A failure
            // reverts it to NotConnected.
            _connectionStatus = DeviceLevel1Enumerations.ConnectionStatus.Connected;

            // Update tags to ensure UI reflects connected state
            if (TagCreator != null && !string.IsNullOrEmpty(TagIdPrefix))
            {
                UpdateTagsAfterReConnection();
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Error(GetType(), "Error connecting playback device", ex, nameof(ConnectToCamera));
            _connectionStatus = DeviceLevel1Enumerations.ConnectionStatus.NotConnected;
        }
    }

    /// <summary>
    /// Disconnecting closes the file, and CanConnect needs a reader, so reconnecting requires a new
    /// LoadFile.
    /// </summary>
    protected override void DisconnectFromCamera()
    {
        try
        {
            // Close the file reader when disconnecting
            CloseFile();
            _connectionStatus = DeviceLevel1Enumerations.ConnectionStatus.NotConnected;
        }
        catch (Exception ex)
        {
            ErrorLogService.Error(GetType(), "Error disconnecting playback device", ex, nameof(DisconnectFromCamera));
            _connectionStatus = DeviceLevel1Enumerations.ConnectionStatus.NotConnected;
        }
    }

    protected override void UpdateTagsAfterReConnection()
    {
        if (TagCreator != null && !string.IsNullOrEmpty(TagIdPrefix))
        {
            try
            {
                TagCreator.UpdateTag(new TagId(TagIdPrefix, "IsConnected"), true);
                TagCreator.UpdateTag(new TagId(TagIdPrefix, "ConnectionStatus"), "Connected");
                TagCreator.UpdateTag(new TagId(TagIdPrefix, "IsDeviceEnabled"), true);
            }
            catch (Exception ex)
            {
                ErrorLogService.Error(GetType(), "Exception in UpdateTagsAfterReConnection", ex, nameof(UpdateTagsAfterReConnection));
            }
        }
        else
        {
            ErrorLogService.Error(GetType(), $"PlaybackDevice.UpdateTagsAfterReConnection FAILED - TagCreator={TagCreator != null}, TagIdPrefix='{TagIdPrefix}'", nameof(UpdateTagsAfterReConnection));
        }
    }

    protected override void UpdateConfigurationTags()
    {
        // IsConnected is read once so all the tags written below agree on one state.
        var connected = this.IsConnected;

        if (string.IsNullOrEmpty(TagIdPrefix) || _fileReader == null) return;

        try
        {
            if (TagCreator != null)
            {
                var tagIds = CameraDeviceTagConfiguration.CameraDeviceTagIds;
                TagCreator.UpdateTag(tagIds[CameraDeviceTagId.IsConnected], connected);
                TagCreator.UpdateTag(tagIds[CameraDeviceTagId.ConnectionStatus], GetConnectionStatus().ToString());
                TagCreator.UpdateTag(tagIds[CameraDeviceTagId.IsDeviceEnabled], true);
                
                // Only set device-specific static config when connected (not disconnected after file close)
                if (connected && _fileReader != null)
                {
                    TagCreator.UpdateTag(tagIds[CameraDeviceTagId.DeviceType], GetCameraType());
                    TagCreator.UpdateTag(tagIds[CameraDeviceTagId.NetworkSettings], _currentFilePath ?? "File Playback");
                    var tempRange = GetTemperatureRange();
                    // GetTemperatureRange returns [min, max], so index 1 is the maximum.
                    TagCreator.UpdateTag(tagIds[CameraDeviceTagId.CameraMaxTemp], tempRange[1]);
                    TagCreator.UpdateTag(tagIds[CameraDeviceTagId.CameraMinTemp], tempRange[0]);
                    TagCreator.UpdateTag(tagIds[CameraDeviceTagId.ConstantAmbientTemperature], false);
                    TagCreator.UpdateTag(tagIds[CameraDeviceTagId.CalibrationDate], GetCameraCalibrationDate().ToString("u"));
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Error(GetType(), "Error updating ConfigurationTags in PlaybackDevice", ex, nameof(UpdateConfigurationTags));
        }
    }

    public override void RegisterAllTags()
    {
        // The prefix must be set before base registration. An existing prefix wins, then the
        // configured device name, then base.Name.
        if (string.IsNullOrEmpty(_tagIdPrefix)) _tagIdPrefix = DeviceConfiguration?.DeviceName ?? base.Name;
        base.RegisterAllTags();
    }

    protected override IEnumerable<CommsSettings> Discovery() => [];

    /// <summary>
    /// With no file loaded, a fixed default camera type is returned. That type also drives
    /// GetCameraFeatures and the correction factory.
    /// </summary>
    public override Cameras GetCameraType() => Header?.CameraType ?? Cameras.BTIH4005;
    
    #endregion Overrides

    #region  File Lifecycle

    /// <summary>
    /// Starts streaming for playback - isn't actually camera streaming, but rather reading frames from file.
    /// </summary>
    private void StartPlaybackStreaming()
    {
        base.StartStreaming();
    }

    private void EnsureConnectedAndStreaming()
    {
        // Connect can leave the device disconnected, because CanConnect needs a reader and an
        // enabled device. Streaming therefore starts only if the status became Connected.
        if (_connectionStatus == DeviceLevel1Enumerations.ConnectionStatus.NotConnected)
            Connect();

        if (_connectionStatus == DeviceLevel1Enumerations.ConnectionStatus.Connected && !_isStreaming)
            StartPlaybackStreaming();
    }
    
    /// <summary>
    /// Copies frame data from source to destination frame.
    /// </summary>
    private void CopyFrameData(ImageFrame source, ImageFrame destination)
    {
        if (source.FrameData == null || destination.FrameData == null)
            return;
            
        // Direct copy of raw values for performance
        var sourceRawValues = source.FrameData.RawValues;
        var destRawValues = destination.FrameData.RawValues;
        
        if (sourceRawValues.Length != destRawValues.Length)
        {
            ErrorLogService.Warn(GetType(), $"Frame data size mismatch: source={sourceRawValues.Length}, destination={destRawValues.Length}", nameof(CopyFrameData));
            return;
        }
        
        Array.Copy(sourceRawValues, destRawValues, sourceRawValues.Length);
    }
    
    /// <summary>
    /// Refreshes emissivity, frame rate and camera temperature from the loaded
    /// file header and its first frame. Called only on the background thread
    /// so it does not run on the UI thread during LoadFile.
    /// </summary>
    private void UpdateCameraState()
    {
        // Snapshot _fileReader locally - it may be set to null on another thread via CloseFile().
        var reader = _fileReader;
        var header = reader?.Header;
        if (header == null) return;
        // Header values go straight into the base fields and do not pass through the overrides.
        _emissivity = header.OnCameraEmissivity;
        _frameRate = header.FrameRate;
        
        // Get ambient temperature from first frame
        ImageFrame firstFrame = null;
        try
        {
            reader?.ReadFrame(0, ref firstFrame);
            // 20 °C is used when the first frame cannot be read.
            _cameraTemperatureC = firstFrame?.AmbientC ?? 20.0;
        }
        finally
        {
            firstFrame?.Dispose();
        }
    }
    
    /// <summary>
    /// Builds the temperature-correction instance and the per-file LUT. Called
    /// only from the background thread kicked off by <see cref="LoadFile"/>.
    /// </summary>
    private void InitTemperatureCorrection()
    {
        var header = Header;
        if (header == null) return;

        // The dimensions are set first because the factory call below takes them.
        _imageWidth = header.ImageWidth;
        _imageHeight = header.ImageHeight;

        // Initialize temperature correction instance first.
        _temperatureCorrection = TemperatureCorrectionFactory.GetTemperatureCorrectionInstance(
            GetCameraType(), header.CalLabel1, header.CalLabel2, (int)_imageWidth, (int)_imageHeight);

        // Initialize with correct parameters.
        if (_temperatureCorrection != null)
        {
            // The Get* values honour the overrides. They return header values only while connected
            // and defaults otherwise, such as emissivity 1.0. The camera temperature comes from
            // UpdateCameraState, which must run before this.
            _frameLUT = new TemperatureLUT(_temperatureCorrection, 
                GetEmissivity(), 
                GetBackgroundTemperature(), 
                GetBackgroundTemperatureMode(), 
                GetCameraTemperature());
            _frameLUT.CopyLut(ref _lutBuffer);
        }
    }
    
    /// <summary>
    /// Refreshes per-file device state (temperature range, feature flags, ROI
    /// frame dimensions) and republishes the affected tags. Called only on the
    /// background thread.
    /// </summary>
    private void RefreshDeviceStateForLoadedFile()
    {
        try
        {
            _cameraFeatures = GetCameraFeatures();
            // This is called for its side effect of storing the range fields; the returned array
            // is not used.
            GetTemperatureRange();

            var roiConfiguration = DeviceConfiguration?.RoiConfiguration;
            if (roiConfiguration != null)
            {
                foreach (var roi in roiConfiguration.Rois)
                {
                    roi.MetaData.FrameWidth = (int)_imageWidth;
                    roi.MetaData.FrameHeight = (int)_imageHeight;
                }
            }

            if (IsConnected)
            {
                UpdateConfigurationTags();
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Error(GetType(), "Error refreshing device state for newly loaded file", ex, nameof(RefreshDeviceStateForLoadedFile));
        }
    }

    /// <summary>
    /// Runs the per-file LUT + device-state refresh on a background thread so
    /// <see cref="LoadFile"/> can return immediately and the UI stays responsive.
    /// On completion, clears <c>_isInitializing</c> and fires
    /// <see cref="InitializationCompleted"/>.
    /// </summary>
    private async Task RunInitAsync(CancellationToken ct)
    {
        try
        {
            // Pure CPU work - run on thread pool.
            await Task.Run(() =>
            {
                // The steps run in dependency order and check for cancellation between them. The
                // token passed to Task.Run also stops a run that was cancelled before it started.
                ct.ThrowIfCancellationRequested();
                UpdateCameraState();
                ct.ThrowIfCancellationRequested();
                InitTemperatureCorrection();
                ct.ThrowIfCancellationRequested();
                RefreshDeviceStateForLoadedFile();
            }, ct).ConfigureAwait(false);

            // A run cancelled after its last check must not clear _isInitializing, which may
            // belong to a newer LoadFile, and must not raise InitializationCompleted.
            if (ct.IsCancellationRequested) return;

            _isInitializing = false;

            InitializationCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // Newer LoadFile or CloseFile already cancelled this - drop silently.
        }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested) return;
            // On failure _isInitializing is still cleared, so ReadFrame stops returning early.
            // InitializationCompleted is not raised.
            _isInitializing = false;
            ErrorLogService.Error(GetType(), "Error during async LUT initialization", ex, nameof(RunInitAsync));
        }
    }

    private void CloseFile()
    {
        // Cancel and dispose any in-flight LUT-init task before tearing down the
        // reader; the task checks for cancellation between steps.
        var wasLoaded = false;
        // When LoadFile is the caller it already holds this lock, and taking it again here is
        // re-entrant.
        lock (_playbackLock)
        {
            _initCts?.Cancel();
            _initCts?.Dispose();
            _initCts = null;
            _isInitializing = false;
            wasLoaded = _fileReader != null;
            // The index is reset while the reader still exists, because the setter ignores sets
            // once _fileReader is null. The reset raises FramePositionChanged if the index was not
            // 0.
            CurrentFrameIndex = 0;
            _fileReader?.Dispose();
            _fileReader = null;
            _currentFilePath = null;
            
            // Clean up cached processed frame
            _cachedProcessedFrame?.Dispose();
            _cachedProcessedFrame = null;
        }

        // Raised outside this method's lock, and only if a file was actually open. When LoadFile
        // is the caller, its lock is still held at this point.
        if (wasLoaded)
            FileLoadedChanged?.Invoke(this, new FileLoadedChangedEventArgs(false));
    }
    #endregion

    #region IPlaybackDevice Implementation

    /// <summary>
    /// Loads a file for playback.
    /// </summary>
    public bool LoadFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        CancellationTokenSource cts;
        lock (_playbackLock)
        {
            CloseFile();

            // The old file is already closed here, so a failed open leaves nothing loaded. A file
            // with no frames is rejected.
            _fileReader = ImageFileFactory.OpenRead(filePath);
            if (_fileReader == null || _fileReader.FrameCount <= 0)
            {
                _fileReader?.Dispose();
                _fileReader = null;
                return false;
            }

            // Set state we have ready to go
            _currentFilePath = filePath;
            CurrentFrameIndex = 0;
            _lastProcessedFrameIndex = -1;

            // Clear any cached frame from the previous file so we don't briefly
            // show the old image while the new file's first frame is being read.
            _cachedProcessedFrame = null;

            // Paused-on-load but NOT yet playing - playback starts when Play() is called.
            _isPaused = true;

            // From this point on, the frame thread should not attempt to read while the LUT is being built in the background.
            // This prevents null reference exceptions caused by reading while the LUT is being set up.
            _isInitializing = true;

            cts = new CancellationTokenSource();
            _initCts = cts;
        }

        // Expensive work (LUT build, ROI frame dimensions and tag updates)
        // happens off the calling thread so the host doesn't block here.
        // The immediately-visible state above (_currentFilePath, CurrentFrameIndex,
        // _isPaused) is enough for playback controls to render correctly.
        FileLoadedChanged?.Invoke(this, new FileLoadedChangedEventArgs(true));
        // RunInitAsync catches its own exceptions, so its task is not awaited.
        // FileLoadedChanged(true) has already been raised before initialisation finishes.
        _ = RunInitAsync(cts.Token);

        return true;
    }

    public void Play()
    {
        if (!IsFileLoaded)
            return;
        
        // Connecting and starting the stream happen outside the lock, before the pause flag is
        // cleared.
        EnsureConnectedAndStreaming();
        
        bool wasPaused = false;
        lock (_playbackLock)
        {
            // Calling Play while already playing does nothing and raises no event.
            if (!_isPaused) 
                return;
                
            _isPaused = false;
            // Timing is anchored at the current frame, so playback resumes where it paused.
            _playbackStartTime = GetNowSeconds();
            _startFrameIndex = CurrentFrameIndex;
            wasPaused = true;
        }
        
        if (wasPaused)
            PlaybackStateChanged?.Invoke(this, new PlaybackStateChangedEventArgs(true));
    }

    public void Pause()
    {
        // Pause works with or without a file. The event is raised outside the lock and only on a
        // real change.
        bool wasPlaying = false;
        lock (_playbackLock)
        {
            if (_isPaused) 
                return;
                
            _isPaused = true;
            wasPlaying = true;
        }
        
        if (wasPlaying)
            PlaybackStateChanged?.Invoke(this, new PlaybackStateChangedEventArgs(false));
    }

    /// <summary>
    /// The CurrentFrameIndex setter clamps out-of-range indices, so SeekToFrame(-5) goes to frame
    /// 0.
    /// </summary>
    public void SeekToFrame(int frameIndex)
    {
        if (!IsFileLoaded)
            return;

        EnsureConnectedAndStreaming();
        
        lock (_playbackLock)
        {
            // Update the current frame index
            CurrentFrameIndex = frameIndex;
            _lastProcessedFrameIndex = -1; // Force re-processing of the frame
            
            // If we're playing, restart timing from the new position
            if (!_isPaused)
            {
                _playbackStartTime = GetNowSeconds();
                _startFrameIndex = CurrentFrameIndex;
            }
        }
    }

    public void StepForward()
    {
        if (_fileReader == null) 
            return;
            
        // The boundary is the last frame, so stepping forward from it does nothing.
        StepFrame(direction: 1, boundary: _fileReader.FrameCount - 1);
    }

    public void StepBackward()
    {
        // No reader check is needed here, because StepFrame checks IsFileLoaded first.
        StepFrame(direction: -1, boundary: 0);
    }

    /// <summary>
    /// Moves one frame up (+1) or down (-1) toward <paramref name="boundary"/>.
    /// Does nothing if the step would run past the boundary. Re-anchors playback
    /// timing so stepping while playing resumes from the new position.
    /// </summary>
    private void StepFrame(int direction, int boundary)
    {
        if (!IsFileLoaded)
            return;

        lock (_playbackLock)
        {
            // On frame 0, stepping back gives -1, which is past the boundary 0, so nothing
            // changes.
            var targetIndex = CurrentFrameIndex + direction;

            // Reaching a boundary is fine - going past it is a no-op.
            if ((direction > 0 && targetIndex > boundary) || (direction < 0 && targetIndex < boundary))
                return;

            CurrentFrameIndex = targetIndex;
            _lastProcessedFrameIndex = -1; // Force re-processing of the frame

            if (!_isPaused)
            {
                _playbackStartTime = GetNowSeconds();
                _startFrameIndex = CurrentFrameIndex;
            }
        }
    }

    public void GoToStart()
    {
        SeekToFrame(0);
    }

    public void GoToEnd()
    {
        if (IsFileLoaded && _fileReader != null)
            SeekToFrame(_fileReader.FrameCount - 1);
    }

    public TimeSpan GetEstimatedDuration()
    {
        if (!IsFileLoaded || _fileReader?.Header == null) 
            return TimeSpan.Zero;

        var frameRate = EffectiveFrameRate;
        // The rate includes the frame-rate override. For example, 300 frames at 30 fps give 10 s.
        var durationSeconds = _fileReader.FrameCount / frameRate;
        return TimeSpan.FromSeconds(durationSeconds);
    }

    public TimeSpan GetCurrentPlaybackTime()
    {
        if (!IsFileLoaded || _fileReader?.Header == null) 
            return TimeSpan.Zero;

        var frameRate = EffectiveFrameRate;
        // Time is measured to the start of the current frame. Frame 45 at 30 fps is 1.5 s, so the
        // last frame starts one frame period before the estimated duration.
        var currentSeconds = _currentFrameIndex / frameRate;
        return TimeSpan.FromSeconds(currentSeconds);
    }
    #endregion
    
    #region CameraBase Overrides

    public override double GetFrameRate()
    {
        // The override wins even when disconnected. The header rate is used only while connected.
        if (_overrideFrameRate.HasValue) return _overrideFrameRate.Value;
        var header = Header;
        return IsConnected && header != null ? header.FrameRate : 0.0;
    }

    protected override int GetStreamingFrameRate()
    {
        // Deliver frames at (at least) the recording's rate times the playback
        // speed, capped at 30 fps.
        return (int)Math.Clamp(Math.Ceiling(EffectiveFrameRate * _playbackSpeed), 1, PlaybackStreamingRate);
    }

    /// <summary>
    /// A rate of zero or less clears the override. Other rates are clamped to 1 to 120, so 200
    /// becomes 120.
    /// </summary>
    public override void SetFrameRate(double frameRate) => _overrideFrameRate = frameRate <= 0 ? null : Math.Clamp(frameRate, 1.0, 120.0);

    public override double GetEmissivity()
    {
        if (_overrideEmissivity.HasValue) return _overrideEmissivity.Value;
        var header = Header;
        return this.IsConnected && header != null ? header.OnCameraEmissivity : 1.0;
    }

    /// <summary>
    /// Clamped to 0 to 1, so 1.2 becomes 1.0.
    /// </summary>
    public override void SetEmissivity(double emissivity) => _overrideEmissivity = Math.Clamp(emissivity, 0.0, 1.0);

    public override BackgroundMode GetBackgroundTemperatureMode()
    {
        if (_overrideBgMode.HasValue) return _overrideBgMode.Value;
        var header = Header;
        return this.IsConnected && header != null ? header.OnCameraBgMode : BackgroundMode.AmbientTemperature;
    }

    public override void SetBackgroundTemperatureMode(BackgroundMode temperatureMode) => _overrideBgMode = temperatureMode;

    public override double GetBackgroundTemperature()
    {
        if (_overrideBgTemp.HasValue) return _overrideBgTemp.Value;
        var header = Header;
        return this.IsConnected && header != null ? header.OnCameraBgTempC : 0.0;
    }

    public override void SetBackgroundTemperature(double temperature) => _overrideBgTemp = temperature;

    public override double GetCameraTemperature()
    {
        return _cameraTemperatureC;
    }

    public override DateTime GetCameraCalibrationDate()
    {
        var header = Header;
        // Header ticks of zero or less give DateTime.MinValue.
        return header != null && header.DateTimeTicks > 0 ? new DateTime(header.DateTimeTicks) : DateTime.MinValue;
    }

    public override double[] GetTemperatureRange()
    {
        var header = Header;
        if (IsConnected && header != null)
        {
            // Every call rewrites the range fields. 0 to 2000 °C is used when disconnected or
            // without a header.
            _cameraMinTempRangeC = header.CameraMinTempC;
            _cameraMaxTempRangeC = header.CameraMaxTempC;
        }
        else
        {
            // Fallback values if file not loaded
            _cameraMinTempRangeC = 0;
            _cameraMaxTempRangeC = 2000;
        }
        return [_cameraMinTempRangeC, _cameraMaxTempRangeC];
    }

    /// <summary>
    /// Reports the *active* frame data type for whichever file is loaded.
    /// Each file's header records its own FrameDataType.
    /// Returns Uint8 when no file is loaded.
    /// </summary>
    public override FrameDataType FrameDataType
    {
        get
        {
            var header = Header;
            return this.IsConnected && header != null ? header.FrameDataType : FrameDataType.Uint8;
        }
    }
    
    public override int[] GetCameraResolution()
    {
        var header = Header;
        // 640 × 480 is reported when disconnected or without a header.
        return this.IsConnected && header != null ? [header.ImageWidth, header.ImageHeight] : [640, 480];
    }
    
    public override string GetCameraMacAddress() => string.Empty;
    
    public override string GetCalibrationLabel(int calibrationLabelNum)
    {
        var header = Header;
        // Label number 1 selects CalLabel1, and any other number selects CalLabel2.
        return this.IsConnected && header != null
            ? calibrationLabelNum == 1 ? header.CalLabel1 : header.CalLabel2
            : string.Empty;
    }
    
    public override double GetWindowTransmissionFactor()
    {
        var header = Header;
        // The header stores transmission in thousandths, so 950 gives 0.95.
        return this.IsConnected && header != null ? header.WindowTransmission / 1000.0 : 1.0;
    }

    public override void SetWindowTransmissionFactor(double transmissionFactor) { }

    public override void SaveSettings() { }
    
    #endregion
    
    #region Missing CameraBase Overrides

    public override string TagIdPrefix => _tagIdPrefix ?? base.Name;

    public override void SetIPAddress(bool isDhcp, IPAddress ipAddress, IPAddress subnetMask) { }

    /// <summary>
    /// The file path is reported as the address. Without a file, "File Playback" is returned.
    /// </summary>
    public override string GetIPAddress() => _currentFilePath ?? "File Playback";

    /// <summary>
    /// Best-effort start time of the loaded recording. Prefers the capture
    /// timestamp stored in the file header, falls back to the file's creation
    /// time, and to today's date if the file is missing.
    /// </summary>
    public DateTime GetRecordingStartTime()
    {
        if (Header != null && Header.DateTimeTicks > 0)
        {
            return new DateTime(Header.DateTimeTicks);
        }

        if (!string.IsNullOrWhiteSpace(_currentFilePath) && File.Exists(_currentFilePath))
        {
            return File.GetCreationTime(_currentFilePath);
        }

        return DateTime.Today;
    }

    public override string GetSubnetMask() => "NA";

    public override bool GetDHCP() => false;

    protected override CameraFeatureFlags GetCameraFeatures() => GetCameraType() switch
    {
        Cameras.LV440 or Cameras.LV480 => CameraFeatureFlags.EnableBoroscopeTemperatureCheck,
        Cameras.lvHD440 or Cameras.lvHD480 => CameraFeatureFlags.EnableBoroscopeTemperatureCheck | CameraFeatureFlags.EnableOnCameraZoneTiles,
        _ => CameraFeatureFlags.None
    };
    #endregion

    #region IPlaybackDevice.IFrameController Overrides

    /// <summary>
    /// These explicit implementations expose the base members through IPlaybackDevice.
    /// </summary>
    FrameIntegration IPlaybackDevice.GetFrameIntegrationSettings() => base.GetFrameIntegrationSettings();

    void IPlaybackDevice.SetFrameIntegrationSettings(FrameIntegration frameIntegration) => base.SetFrameIntegrationSettings(frameIntegration);

    DeviceConfiguration IPlaybackDevice.DeviceConfiguration => base.DeviceConfiguration;
    #endregion
}
