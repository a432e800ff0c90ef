/*
 * Integration tests of the playback device as a host uses it. The device is found through MEF in
 * its assembly and given a configuration, comms settings and a TagStore. It then plays small .erfx
 * recordings written by RecordingWriters, in which frame i holds one raw value in every pixel. The
 * helpers wait on the device's events with ManualResetEventSlim and a 20 second limit, so
 * asynchronous loading and streaming are checked without fixed sleeps. The tests cover loading,
 * playing to the end, looping, speed changes, seeking and stepping, the effect of emissivity and
 * background, and what Disconnect stops and publishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Settings;
using DalneTec.Devices.Api.Level1;
using DalneTec.Devices.Api.Level2;
using DalneTec.Devices.Playback.Api;
using DalneTec.Tags;
using Xunit;
using static DalneTec.Tests.RecordingWriters;

namespace DalneTec.Tests
{
    public class PlaybackDeviceTests
    {
        /// <summary>
        /// Upper bound for every wait; a passing test moves on as soon as the awaited event fires.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
        private const int FrameCount = 6;

        /// <summary>Frame i holds raw Raw340C + i everywhere, so each frame can be told apart by its raw values.</summary>
        private static ushort RawOf(int frameIndex) => (ushort)(Raw340C + frameIndex);

        private static string WriteRecording(int frameCount = FrameCount)
        {
            // The header describes a 3 by 2 image at 7.5 frames a second, matching the six values
            // in each frame.
            var path = TempPath(".erfx");
            var frames = Enumerable.Range(0, frameCount).Select(i => Enumerable.Repeat(RawOf(i), 6).ToArray()).ToArray();
            WriteErfxV8(path, ArcHeader(3, 2, 7.5), frames);
            return path;
        }

        /// <summary>The device as a host gets it: found through MEF, given its configuration and tag store.</summary>
        private static (PlaybackDevice device, TagStore tags) CreateDevice()
        {
            // Composes the device's assembly, so the device is built exactly as a MEF host builds
            // it; Single fails if more than one Device is exported.
            using var catalog = new AssemblyCatalog(typeof(PlaybackDevice).Assembly);
            using var container = new CompositionContainer(catalog);
            var device = (PlaybackDevice)container.GetExportedValues<Device>().Single();
            var tags = new TagStore();
            device.TagCreator = new TagCreator(tags);
            device.DeviceConfiguration = new DeviceConfiguration { DeviceName = "Player", IsEnabled = true };
            // Order matters: the comms settings set TagIdPrefix, and RegisterAllTags then needs
            // that prefix and the TagCreator.
            device.SetCommsSettings(device.CreateCommsSettings(device.DeviceConfiguration));
            device.RegisterAllTags();
            return (device, tags);
        }

        private static PlaybackDevice LoadedDevice(out TagStore tags, int frameCount = FrameCount)
        {
            var (device, store) = CreateDevice();
            tags = store;
            // LoadFile returns before the table is built, so the helper waits for
            // InitializationCompleted before handing the device out.
            using var initialized = new ManualResetEventSlim();
            device.InitializationCompleted += (s, e) => initialized.Set();
            Assert.True(device.LoadFile(WriteRecording(frameCount)));
            Assert.True(initialized.Wait(Patience));
            return device;
        }

        /// <summary>Waits for a streamed frame that satisfies the condition (after the action, if any), and returns it.</summary>
        private static ImageFrame WaitForFrame(PlaybackDevice device, Func<ImageFrame, bool> condition, Action action = null)
        {
            ImageFrame found = null;
            using var done = new ManualResetEventSlim();
            // Runs on the streaming thread; the IsSet check keeps the first matching frame if more
            // arrive before the waiting thread wakes.
            EventHandler onFrame = (s, e) =>
            {
                var frame = device.GetCurrentFrame();
                if (!done.IsSet && condition(frame))
                {
                    found = frame;
                    done.Set();
                }
            };
            // Subscribing before the action runs means a frame raised at once by the action is not
            // missed. The finally block unsubscribes, so later waits on the same device see no
            // stray handler.
            device.FrameReceived += onFrame;
            try
            {
                action?.Invoke();
                Assert.True(done.Wait(Patience), "no such frame arrived");
                return found;
            }
            finally
            {
                device.FrameReceived -= onFrame;
            }
        }

        private static ImageFrame WaitForFrameOf(PlaybackDevice device, int frameIndex, Action action = null)
        {
            // Matches only when every raw value equals that frame's value, which identifies the
            // frame index exactly.
            return WaitForFrame(device, f => f.FrameData.RawValues.All(r => r == RawOf(frameIndex)), action);
        }

        [Fact]
        public void HostFindsTheDeviceThroughMefAndItRegistersItsTagsUnderTheCommsName()
        {
            using var catalog = new AssemblyCatalog(typeof(PlaybackDevice).Assembly);
            using var container = new CompositionContainer(catalog);
            // With a dictionary as metadata, the DeviceMetaDataAttribute values come out under
            // their property names.
            var export = container.GetExports<Device, IDictionary<string, object>>().Single();
            Assert.Equal("PlaybackDevice", export.Metadata["DeviceType"]);
            Assert.Equal(DeviceLevel1Enumerations.DeviceCategory.PlaybackDevice, export.Metadata["Category"]);
            Assert.Equal(true, export.Metadata["IsTransient"]);

            var device = (PlaybackDevice)export.Value;
            var supported = device.SupportedDevices.Single();
            Assert.Equal(DeviceLevel1Enumerations.DeviceCategory.PlaybackDevice, supported.Category);
            Assert.Equal("PlaybackDevice", supported.DeviceSubType);

            // No configuration gives no comms settings.
            Assert.Null(device.CreateCommsSettings(null));
            var comms = device.CreateCommsSettings(new DeviceConfiguration { DeviceName = "Line 3", IsEnabled = true });
            Assert.IsType<FileCommsSettings>(comms);
            Assert.True(comms.IsDeviceEnable);
            // The identity does not carry the device name given in the configuration.
            Assert.Equal("FileBasedDevice", comms.GetConnectionIdentity());
            device.SetCommsSettings(comms);
            // SetCommsSettings makes the configuration's device name the tag prefix.
            Assert.Equal("Line 3", device.TagIdPrefix);

            var tags = new TagStore();
            device.TagCreator = new TagCreator(tags);
            // Before RegisterAllTags the store has no entry, so reading throws; afterwards the tag
            // exists and reads false.
            Assert.Throws<KeyNotFoundException>(() => tags.ReadTagValue<bool>(new TagId("Line 3", "IsConnected")));
            device.RegisterAllTags();
            Assert.False(tags.ReadTagValue<bool>(new TagId("Line 3", "IsConnected")));
        }

        [Fact]
        public void LoadFileTakesReadableRecordingsOnlyAndBuildsTheTableInTheBackground()
        {
            var (device, _) = CreateDevice();
            var loaded = new List<bool>();
            device.FileLoadedChanged += (s, e) => loaded.Add(e.IsLoaded);

            // Refused: a path with no file, 50 bytes that are no recording, and a recording with
            // zero frames. None of them raises FileLoadedChanged.
            Assert.False(device.LoadFile(TempPath(".erfx")));
            var unreadable = TempPath(".erfx");
            File.WriteAllBytes(unreadable, new byte[50]);
            Assert.False(device.LoadFile(unreadable));
            Assert.False(device.IsFileLoaded);
            var empty = WriteRecording(0);
            Assert.False(device.LoadFile(empty));
            Assert.False(device.IsFileLoaded);
            Assert.True(RecordingTests.IsReleased(empty));

            using var initialized = new ManualResetEventSlim();
            device.InitializationCompleted += (s, e) => initialized.Set();
            var path = WriteRecording();
            Assert.True(device.LoadFile(path));
            Assert.True(initialized.Wait(Patience));
            // Only the successful load raised FileLoadedChanged, and it raised it with true.
            Assert.Equal(new[] { true }, loaded);
            Assert.Equal(path, device.CurrentFilePath);
            Assert.Equal(FrameCount, device.TotalFrameCount);
            // A newly loaded file starts paused and does not play until Play is called.
            Assert.True(device.IsPaused);
        }

        [Fact]
        public void PlayStreamsEachFrameThroughTheTableUntilTheEndAndPublishesTheConnectedState()
        {
            var device = LoadedDevice(out var tags);
            var positions = new ConcurrentQueue<int>();
            var states = new ConcurrentQueue<bool>();
            using var ended = new ManualResetEventSlim();
            device.FramePositionChanged += (s, e) => positions.Enqueue(e.FrameIndex);
            device.PlaybackStateChanged += (s, e) =>
            {
                states.Enqueue(e.IsPlaying);
                if (!e.IsPlaying)
                {
                    ended.Set();
                }
            };

            // Play runs inside the wait, so the first streamed frame, frame 0, is caught.
            var first = WaitForFrameOf(device, 0, device.Play);
            // Without looping, playback stops by itself after the last frame and raises
            // PlaybackStateChanged with false.
            Assert.True(ended.Wait(Patience));

            // Raw 24569 lands on the 340C point of the ARC table: 6131 dK.
            Assert.All(first.FrameData.DeciKValues, t => Assert.Equal(6131, t));
            Assert.Equal(new[] { true, false }, states);
            // Positions arrive in order and end on the last index.
            Assert.Equal(FrameCount - 1, positions.Last());
            Assert.Equal(positions.OrderBy(p => p), positions);
            Assert.True(device.IsPaused);
            // After playback has ended, the loop keeps streaming the last frame.
            WaitForFrameOf(device, FrameCount - 1);

            var prefix = device.TagIdPrefix;
            // After loading and playing, the device reports itself connected. These values come
            // from the recording, since no camera is attached.
            Assert.True(tags.ReadTagValue<bool>(new TagId(prefix, "IsConnected")));
            Assert.Equal("Connected", tags.ReadTagValue<string>(new TagId(prefix, "ConnectionStatus")));
            Assert.Equal(Cameras.ARC, tags.ReadTagValue<Cameras>(new TagId(prefix, "DeviceType")));
            Assert.Equal(-50.0, tags.ReadTagValue<double>(new TagId(prefix, "CameraMinTemp")));
            Assert.Equal(1050.0, tags.ReadTagValue<double>(new TagId(prefix, "CameraMaxTemp")));
            Assert.Equal("2024-05-06 07:08:09Z", tags.ReadTagValue<string>(new TagId(prefix, "CalibrationDate")));
            device.Disconnect();
        }

        [Fact]
        public void LoopingPlaybackWrapsToTheStartUntilPaused()
        {
            var device = LoadedDevice(out _);
            // Looping is set before Play, so playback never ends by itself and the test pauses it.
            device.IsLooping = true;
            var positions = new ConcurrentQueue<int>();
            using var wrapped = new ManualResetEventSlim();
            device.FramePositionChanged += (s, e) =>
            {
                // A position lower than the previous one means playback wrapped from the end back
                // to the start.
                if (positions.Count > 0 && e.FrameIndex < positions.Last())
                {
                    wrapped.Set();
                }
                positions.Enqueue(e.FrameIndex);
            };

            device.Play();
            Assert.True(wrapped.Wait(Patience));
            device.Pause();

            Assert.True(device.IsPaused);
            // Playback reached the last frame before it wrapped.
            Assert.Contains(FrameCount - 1, positions);
            device.Disconnect();
        }

        [Fact]
        public void ChangingTheSpeedWhilePlayingGoesOnFromTheCurrentFrame()
        {
            // With 200 frames at 7.5 fps, playback lasts about 27 seconds and does not end during
            // the test.
            var device = LoadedDevice(out _, 200);
            var positions = new ConcurrentQueue<int>();
            using var reached = new ManualResetEventSlim();
            device.FramePositionChanged += (s, e) =>
            {
                positions.Enqueue(e.FrameIndex);
                if (e.FrameIndex >= 12)
                {
                    reached.Set();
                }
            };

            device.Play();
            Assert.True(reached.Wait(Patience));
            int before = device.CurrentFrameIndex;
            // Cleared so that the first position checked is one raised after the speed change.
            positions.Clear();
            device.PlaybackSpeed = 4.0;
            // Waits until at least one position has arrived since the change.
            WaitForFrame(device, f => positions.Count > 0);

            // At 7.5 fps, 4x the time played so far would put it past frame 48 at once.
            Assert.InRange(positions.First(), before, before + 12);
            device.Disconnect();
        }

        [Fact]
        public void SeekStepAndGoToMoveTheFrameShownAndThePlaybackTime()
        {
            var device = LoadedDevice(out _);

            device.SeekToFrame(3);
            WaitForFrameOf(device, 3);
            // Playback time is index over rate, 3 / 7.5 = 0.4 s; the duration is count over rate,
            // 6 / 7.5 = 0.8 s.
            Assert.Equal(TimeSpan.FromSeconds(3 / 7.5), device.GetCurrentPlaybackTime());
            Assert.Equal(TimeSpan.FromSeconds(FrameCount / 7.5), device.GetEstimatedDuration());

            device.StepForward();
            WaitForFrameOf(device, 4);
            device.StepBackward();
            device.StepBackward();
            WaitForFrameOf(device, 2);
            device.GoToEnd();
            // Steps clamp at both ends: StepForward on the last frame stays on 5, and StepBackward
            // on frame 0 stays on 0.
            device.StepForward();
            Assert.Equal(FrameCount - 1, device.CurrentFrameIndex);
            WaitForFrameOf(device, FrameCount - 1);
            device.GoToStart();
            device.StepBackward();
            Assert.Equal(0, device.CurrentFrameIndex);
            WaitForFrameOf(device, 0);

            // The rate set here rescales the duration: 6 / 15 = 0.4 s.
            device.SetFrameRate(15.0);
            Assert.Equal(15.0, device.GetFrameRate());
            Assert.Equal(TimeSpan.FromSeconds(FrameCount / 15.0), device.GetEstimatedDuration());
            device.Disconnect();
        }

        [Fact]
        public void EmissivityAndBackgroundChangeTheTemperaturesOfTheFramesThatFollow()
        {
            var device = LoadedDevice(out _);
            device.SeekToFrame(0);
            // Waits for frame 0 at its initial 6131 dK, so each later wait sees only the effect of
            // the setting changed before it.
            WaitForFrame(device, f => f.FrameData.DeciKValues[0] == 6131);

            // Brightness 43138 / 0.8 = 53922.5 lies between the 390C (53017) and 400C (55081) points:
            // 2231 dK + 44 * 100 + 100 * 905.5 / 2064 = 6674.9 -> 6675.
            device.SetEmissivity(0.8);
            WaitForFrame(device, f => f.FrameData.DeciKValues.All(t => t == 6675));

            // A 100C background (3731 dK, the 150th step: brightness 8599.35) reflected by the remaining 0.2:
            // (43138 - 0.2 * 8599.35) / 0.8 = 51772.66, between 380C (50981.5) and 390C (53017):
            // 2231 + 43 * 100 + 100 * 791.16 / 2035.5 = 6569.9 -> 6570.
            device.SetBackgroundTemperature(100.0);
            // Set after the value; the expected 6570 takes the 100 C background into account once
            // the mode is Comms.
            device.SetBackgroundTemperatureMode(BackgroundMode.Comms);
            WaitForFrame(device, f => f.FrameData.DeciKValues.All(t => t == 6570));
            device.Disconnect();
        }

        [Fact]
        public void DisconnectStopsTheReadLoopAndClosesTheFile()
        {
            var device = LoadedDevice(out var tags);
            var loaded = new List<bool>();
            device.FileLoadedChanged += (s, e) => loaded.Add(e.IsLoaded);
            // Plays until any frame arrives, so the read loop is running before Disconnect.
            WaitForFrame(device, f => true, device.Play);
            device.Pause();
            // The seek moves the position to 3, so the single 0 seen later shows that Disconnect
            // itself reset it.
            device.SeekToFrame(3);
            var positions = new List<int>();
            device.FramePositionChanged += (s, e) => positions.Add(e.FrameIndex);

            device.Disconnect();
            int framesAfter = 0;
            // Subscribed only after Disconnect returns. Since Disconnect waits for the loop to
            // stop, any frame counted here would mean the loop outlived it.
            device.FrameReceived += (s, e) => Interlocked.Increment(ref framesAfter);
            // 300 ms is more than two ticks at 7.5 fps (133 ms each), time in which a running loop
            // would have raised frames.
            Thread.Sleep(300);

            Assert.Equal(0, framesAfter);
            Assert.False(device.IsConnected);
            Assert.False(device.IsFileLoaded);
            // Closing the file raises FileLoadedChanged exactly once, with false.
            Assert.Equal(new[] { false }, loaded);
            Assert.Equal(0, device.CurrentFrameIndex);
            // Resetting to frame 0 raises FramePositionChanged exactly once.
            Assert.Equal(new[] { 0 }, positions);
            Assert.False(tags.ReadTagValue<bool>(new TagId(device.TagIdPrefix, "IsConnected")));
            Assert.Equal("NotConnected", tags.ReadTagValue<string>(new TagId(device.TagIdPrefix, "ConnectionStatus")));
        }
    }
}
