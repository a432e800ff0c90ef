/*
 * Runs the playback plug-in end to end. It finds the export whose DeviceType metadata is
 * PlaybackDevice, wires in a tag store and configuration, builds and applies comms settings, and
 * registers tags. It then loads, plays, replays, pauses, seeks, steps and changes emissivity,
 * printing min, max and mean Celsius after each step. Handlers are attached before the calls that
 * raise their events, and ManualResetEventSlim or SemaphoreSlim carry each signal to the main
 * thread. Exit code 2 means bad arguments, 1 a file that would not load or initialize in time, and
 * 0 a finished run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using DalneTec.Common;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Settings;
using DalneTec.Common.TemperatureProcessing;
using DalneTec.Devices.Api.Level1;
using DalneTec.Devices.Api.Level2;
using DalneTec.Devices.Playback.Api;
using DalneTec.Tags;

namespace PlaybackHost
{
    /// <summary>
    /// The host's part for the playback plug-in: finds it through MEF, hands it its configuration and tag store,
    /// plays the recording named on the command line and prints what each step gave.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Bounds every wait. Only the initialization wait's result is checked; after any other
        /// timeout the run simply continues.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PlaybackHost <recording.erf|.img|.erfx|.imgx>");
                return 2;
            }

            // Find the playback device among the plug-ins beside this program.
            using var catalog = new DirectoryCatalog(AppContext.BaseDirectory, "DalneTec.Devices.*.dll");
            using var container = new CompositionContainer(catalog);
            // First throws InvalidOperationException when no plug-in matched the pattern exports a
            // PlaybackDevice.
            var export = container.GetExports<Device, IDictionary<string, object>>()
                .First(e => (string)e.Metadata[nameof(DeviceMetaDataAttribute.DeviceType)] == "PlaybackDevice");
            // Reading Value creates the part. The casts throw InvalidCastException if it is not
            // both a CameraBase and an IPlaybackDevice.
            var device = (CameraBase)export.Value;
            var playback = (IPlaybackDevice)device;
            Console.WriteLine($"Found {device.GetDeviceType()}: {string.Join(", ", device.SupportedDevices.Select(d => d.DisplayName))}");

            // Give it what a host gives its devices.
            var tagStore = new TagStore();
            // The creator wraps the same store read later, so tags the device writes can be read
            // back here.
            device.TagCreator = new TagCreator(tagStore);
            device.DeviceConfiguration = new DeviceConfiguration { DeviceName = "Playback1", IsEnabled = true };
            var comms = device.CreateCommsSettings(device.DeviceConfiguration);
            device.SetCommsSettings(comms);
            device.RegisterAllTags();
            Console.WriteLine($"Comms {comms.GetType().Name} ({comms.GetConnectionIdentity()}), tags under '{device.TagIdPrefix}'");

            // Both events are subscribed before LoadFile, and a ManualResetEventSlim stays set, so
            // a signal raised before Wait is not lost.
            var initialized = new ManualResetEventSlim();
            var ended = new ManualResetEventSlim();
            playback.InitializationCompleted += (s, e) => initialized.Set();
            playback.PlaybackStateChanged += (s, e) =>
            {
                // Only a change to not playing marks the end; starting play does not.
                if (!e.IsPlaying)
                {
                    ended.Set();
                }
            };

            if (!playback.LoadFile(args[0]))
            {
                Console.Error.WriteLine($"Cannot load '{args[0]}': not a readable recording (errors are logged to {ErrorLogService.GetLogFileName()})");
                return 1;
            }
            if (!initialized.Wait(Patience))
            {
                Console.Error.WriteLine("The recording's temperature table was not ready in time");
                return 1;
            }
            // Play to the end, printing each frame as it arrives.
            int lastPrinted = -1;
            // Skips paused frames and repeats of the same index, so each index prints once.
            // lastPrinted starts at -1, below any index, so frame 0 prints.
            EventHandler printFrame = (s, e) =>
            {
                var index = playback.CurrentFrameIndex;
                if (!playback.IsPaused && index != lastPrinted)
                {
                    Print($"frame {index,4}", playback.GetCurrentFrame());
                    lastPrinted = index;
                }
            };
            device.FrameReceived += printFrame;
            playback.Play();
            // The IsConnected tag reads false if it is registered but still has no value.
            Console.WriteLine($"Playing {playback.TotalFrameCount} frames of {device.GetCameraType()}, {device.GetCameraResolution()[0]}x{device.GetCameraResolution()[1]} " +
                $"at {device.GetFrameRate()} fps ({playback.GetEstimatedDuration().TotalSeconds:0.00} s), " +
                $"connected: {tagStore.ReadTagValue<bool>(new TagId(device.TagIdPrefix, "IsConnected"))}");
            ended.Wait(Patience);
            Print($"ended at {playback.CurrentFrameIndex,4}", NextFrame(device, playback));
            // Removed so that later frames are printed only through NextFrame.
            device.FrameReceived -= printFrame;

            // Play again from the start and pause a few frames in.
            var pauseAt = Math.Min(3, playback.TotalFrameCount - 1);
            // pauseAt is 3 for 10 frames and 1 for 2 frames. With one frame it is 0, so the event
            // starts set and the wait returns at once.
            var reached = new ManualResetEventSlim(pauseAt == 0);
            // This handler stays attached for the rest of the run. Later Set calls on an already
            // set event change nothing.
            playback.FramePositionChanged += (s, e) =>
            {
                if (e.FrameIndex >= pauseAt)
                {
                    reached.Set();
                }
            };
            // Rewinds first, so the replay starts from frame 0.
            playback.GoToStart();
            playback.Play();
            reached.Wait(Patience);
            playback.Pause();
            Print($"pause at {playback.CurrentFrameIndex,4}", NextFrame(device, playback));

            // Integer division: 10 frames seek to 5, and 7 frames seek to 3.
            playback.SeekToFrame(playback.TotalFrameCount / 2);
            Print($"seek  to {playback.CurrentFrameIndex,4}", NextFrame(device, playback));
            playback.StepForward();
            Print($"step  to {playback.CurrentFrameIndex,4}", NextFrame(device, playback));
            playback.StepBackward();
            Print($"back  to {playback.CurrentFrameIndex,4}", NextFrame(device, playback));
            // The printed figures come from frames delivered after the change.
            device.SetEmissivity(0.8);
            Print("emissivity 0.8", NextFrame(device, playback));
            Console.WriteLine($"Playback time {playback.GetCurrentPlaybackTime().TotalSeconds:0.00} s of {playback.GetEstimatedDuration().TotalSeconds:0.00} s");

            // These names match CameraDeviceTagId members. ReadTagValue throws
            // KeyNotFoundException for a tag never registered or written, and InvalidCastException
            // when the stored value is of another type than asked.
            Console.WriteLine("Tags: " + string.Join(", ", new[]
            {
                $"DeviceType={tagStore.ReadTagValue<Cameras>(new TagId(device.TagIdPrefix, "DeviceType"))}",
                $"CameraMinTemp={tagStore.ReadTagValue<double>(new TagId(device.TagIdPrefix, "CameraMinTemp"))}",
                $"CameraMaxTemp={tagStore.ReadTagValue<double>(new TagId(device.TagIdPrefix, "CameraMaxTemp"))}",
                $"CalibrationDate={tagStore.ReadTagValue<string>(new TagId(device.TagIdPrefix, "CalibrationDate"))}",
            }));

            device.Disconnect();
            Console.WriteLine($"Disconnected, file loaded: {playback.IsFileLoaded}");
            return 0;
        }

        /// <summary>
        /// The frame the device delivers once a step has taken effect (the second one after it, since a frame read
        /// before the step may still be on its way).
        /// </summary>
        private static ImageFrame NextFrame(CameraBase device, IPlaybackDevice playback)
        {
            // A semaphore counts releases, so a frame arriving between the two waits is not lost.
            using var frames = new SemaphoreSlim(0);
            EventHandler onFrame = (s, e) => frames.Release();
            device.FrameReceived += onFrame;
            frames.Wait(Patience);
            frames.Wait(Patience);
            // The handler is detached before the semaphore is disposed. A late frame would
            // otherwise Release a disposed semaphore and throw ObjectDisposedException.
            device.FrameReceived -= onFrame;
            return playback.GetCurrentFrame();
        }

        private static void Print(string label, ImageFrame frame)
        {
            // An empty frame would make Min, Max and Average throw InvalidOperationException.
            var deciK = frame.FrameData.DeciKValues;
            Console.WriteLine($"{label}: min {TemperatureConverter.ConvertDeciKelvinToCelsius(deciK.Min(), false),7:0.0} C  " +
                $"max {TemperatureConverter.ConvertDeciKelvinToCelsius(deciK.Max(), false),7:0.0} C  " +
                $"mean {TemperatureConverter.ConvertDeciKelvinToCelsius(deciK.Average(t => (double)t)),7:0.0} C");
        }
    }
}
