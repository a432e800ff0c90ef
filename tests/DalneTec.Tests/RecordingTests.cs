/*
 * Tests that build small recordings in each supported format with the RecordingWriters helpers,
 * open them through ImageFileFactory.OpenRead, and check the header, palette settings, per-frame
 * metadata, raw pixels and converted deci-kelvin values the readers report. Most tests write a
 * file to a fresh temp path, open a reader with using, and then read frames by index and in
 * sequence. Failure cases check that OpenRead returns null, that the error log has a matching
 * line, and that the file handle has been released. The last test checks FastFileStream's position
 * after short reads and seeks.
 */
using System;
using System.IO;
using System.Linq;
using DalneTec.Common;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Recording;
using DalneTec.Common.Roi;
using DalneTec.Common.Settings;
using Xunit;
using static DalneTec.Tests.RecordingWriters;

namespace DalneTec.Tests
{
    public class RecordingTests
    {
        /// <summary>
        /// Repeats values cyclically to fill count pixels, for example Pixels(6, 1, 2, 3) gives 1,
        /// 2, 3, 1, 2, 3; with count above zero and no values the modulo throws
        /// DivideByZeroException.
        /// </summary>
        private static ushort[] Pixels(int count, params ushort[] values)
        {
            return Enumerable.Range(0, count).Select(i => values[i % values.Length]).ToArray();
        }

        private static ImageFrame Read(IImageFileReader reader, int index)
        {
            // The frame starts null so the reader supplies the instance; the result stays null
            // when the index is past the end, as the version 9 test expects for index 6.
            ImageFrame frame = null;
            reader.ReadFrame(index, ref frame);
            return frame;
        }

        /// <summary>True when no reader still holds the file open: on this system an open reader keeps others from locking it.</summary>
        internal static bool IsReleased(string path)
        {
            try
            {
                // The stream is disposed as soon as the open succeeds, so the check itself leaves
                // no handle behind.
                using var exclusive = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        internal static bool LogHasLine(params string[] fragments)
        {
            // FileShare.ReadWrite lets the log be read while the logging side may still hold it
            // open for writing.
            using var stream = new FileStream(ErrorLogService.GetLogFileName(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // A line matches only when it contains every fragment, so a caller can require
                // both the method name and the file path on one line.
                if (fragments.All(line.Contains))
                {
                    return true;
                }
            }
            return false;
        }

        [Fact]
        public void ErfReadsHeaderPaletteRangeAndFramesThroughTheArcCorrection()
        {
            var path = TempPath(".erf");
            var frames = new[]
            {
                Pixels(64, Raw340C),
                Pixels(64, Raw440C),
                Pixels(64, Raw340C, Raw540C, Raw560C, Raw440C),
            };
            // The frames are 64 pixels at width 32, so two data rows; the writer adds a metadata
            // row and stores height 3, yet the reader reports height 2. Frame rate index 2 is
            // expected to come back as 7.5.
            WriteErf(path, "LVRS", "100/600", ArcLabel2, 32, frames, 1.0f, 28.5f, 2, Raw340C, Raw560C);

            using var reader = ImageFileFactory.OpenRead(path);

            Assert.Equal(Cameras.ARC, reader.Header.CameraType);
            Assert.Equal(32, reader.Header.ImageWidth);
            Assert.Equal(2, reader.Header.ImageHeight);
            Assert.Equal(7.5, reader.Header.FrameRate);
            Assert.Equal(3, reader.FrameCount);
            Assert.Equal(ArcLabel2, reader.Header.CalLabel2);
            Assert.Equal(100, reader.Header.CameraMinTempC);
            Assert.Equal(600, reader.Header.CameraMaxTempC);
            Assert.Equal(340, reader.MetaData.PaletteSettings.PaletteRangeMinC);
            Assert.Equal(560, reader.MetaData.PaletteSettings.PaletteRangeMaxC);

            var last = Read(reader, 2);
            Assert.Equal(frames[2], last.FrameData.RawValues);
            // Deci-kelvin is (°C + 273.1) × 10 here, so 340C gives 6131, 540C gives 8131, 560C
            // gives 8331 and 440C gives 7131, following the pixel order of frame 2.
            Assert.Equal(new ushort[] { 6131, 8131, 8331, 7131 }, last.FrameData.DeciKValues.Take(4));
            // 28.5 is the ambient the writer stored in every frame's metadata row.
            Assert.Equal(28.5f, last.AmbientC);
            Assert.Equal(340f, last.MetaData.MinTempC);
            Assert.Equal(560f, last.MetaData.MaxTempC);
            // The mean of the cycle 340, 540, 560, 440 over all 64 pixels is 1880 / 4 = 470.
            Assert.Equal(470f, last.MetaData.MeanTempC);
            Assert.Equal(32, last.MetaData.FrameWidth);

            // An earlier frame after a later one; reading frame by frame starts at the first.
            Assert.All(Read(reader, 0).FrameData.DeciKValues, t => Assert.Equal(6131, t));
            Assert.All(reader.ReadNextFrame().FrameData.DeciKValues, t => Assert.Equal(6131, t));
            // The second sequential read returns frame 1, which is all Raw440C, giving 7131.
            Assert.All(reader.ReadNextFrame().FrameData.DeciKValues, t => Assert.Equal(7131, t));
        }

        [Fact]
        public void ErfOfTheBorescopeHoldsTemperaturesInDeciCelsius()
        {
            var path = TempPath(".erf");
            // The borescope stores deci-Celsius, so the pixels 5000 and 6000 are 500C and 600C.
            // Palette limits 4000 and 9000 come back as 400C and 900C, and frame rate index 0 is
            // expected as 7.0.
            WriteErf(path, "LVWD", "300/2650", "", 32, new[] { Pixels(64, 5000, 6000) }, 0.8f, 30f, 0, 4000, 9000);

            using var reader = ImageFileFactory.OpenRead(path);

            Assert.Equal(Cameras.ARCBorescope, reader.Header.CameraType);
            Assert.Equal(FrameDataType.Temperature, reader.Header.FrameDataType);
            Assert.Equal(7.0, reader.Header.FrameRate);
            Assert.Equal(400, reader.MetaData.PaletteSettings.PaletteRangeMinC);
            var frame = Read(reader, 0);
            // 500C and 600C become (500 + 273.1) × 10 = 7731 and 8731.
            Assert.Equal(new ushort[] { 7731, 8731 }, frame.FrameData.DeciKValues.Take(2));
            Assert.Equal(500f, frame.MetaData.MinTempC);
            Assert.Equal(600f, frame.MetaData.MaxTempC);
            // The two values alternate over all 64 pixels, so the mean is 550; the tolerance
            // allows for float rounding.
            Assert.Equal(550f, frame.MetaData.MeanTempC, 0.01f);
        }

        [Fact]
        public void ImgReadsItsOneImageThroughTheCorrectionOfItsLabel()
        {
            var path = TempPath(".img");
            // A 4 × 3 image that cycles three label-2 raw values, palette 3 and range 250C to
            // 650C.
            WriteImg(path, "FTID", "", ArcLabel2, 4, Pixels(12, Raw340C, Raw440C, Raw540C), 3, 250f, 650f, 1.0f, 27f);

            using var reader = ImageFileFactory.OpenRead(path);

            Assert.Equal(Cameras.ARC, reader.Header.CameraType);
            Assert.Equal(4, reader.Header.ImageWidth);
            Assert.Equal(3, reader.Header.ImageHeight);
            Assert.Equal(1, reader.FrameCount);
            Assert.Equal(3, reader.MetaData.PaletteSettings.SelectedPalette);
            Assert.Equal(250, reader.MetaData.PaletteSettings.PaletteRangeMinC);
            Assert.Equal(650, reader.MetaData.PaletteSettings.PaletteRangeMaxC);
            var frame = reader.ReadNextFrame();
            Assert.Equal(Pixels(12, Raw340C, Raw440C, Raw540C), frame.FrameData.RawValues);
            Assert.Equal(new ushort[] { 6131, 7131, 8131 }, frame.FrameData.DeciKValues.Take(3));
            Assert.Equal(27f, frame.AmbientC);
            // The cycle 340, 440, 540 repeats evenly over 12 pixels, so the mean is 440.
            Assert.Equal(440f, frame.MetaData.MeanTempC);
        }

        [Fact]
        public void ErfxVersion8ReadsHeaderFramesFrameMetadataAndTheMetadataXml()
        {
            var path = TempPath(".erfx");
            var device = new DeviceConfiguration { DeviceName = "Camera 1" };
            var roi = new RegionOfInterest();
            roi.MetaData.FrameWidth = 3;
            device.RoiConfiguration.Rois.Add(roi);
            var frames = new[] { Pixels(6, 1, 2, 3), Pixels(6, 4, 5, 6) };
            // The device configuration is written into the metadata XML, so the name and the ROI
            // width come back through reader.MetaData.
            WriteErfxV8(path, ArcHeader(3, 2, 25.0), frames, device);

            using var reader = ImageFileFactory.OpenRead(path);

            Assert.IsType<ErfxReader>(reader);
            Assert.Equal(8, reader.Header.FileVersion);
            Assert.Equal(Cameras.ARC, reader.Header.CameraType);
            Assert.Equal(25.0, reader.Header.FrameRate);
            Assert.Equal(ArcLabel2, reader.Header.CalLabel2);
            Assert.Equal("+01:00", reader.Header.TimeZoneOffSet);
            Assert.Equal(-50, reader.Header.CameraMinTempC);
            Assert.Equal(1050, reader.Header.CameraMaxTempC);
            Assert.Equal(2, reader.FrameCount);
            Assert.Equal("Camera 1", reader.MetaData.DeviceConfiguration.DeviceName);
            Assert.Equal(3, reader.MetaData.DeviceConfiguration.RoiConfiguration.Rois.Single().MetaData.FrameWidth);

            // The writer stores frame i with ambient 30+i, max 100+i, mean 50+i and min 10+i, so
            // index 1 gives 31, 101, 51 and 11.
            var second = Read(reader, 1);
            Assert.Equal(frames[1], second.FrameData.RawValues);
            Assert.Equal(31f, second.AmbientC);
            Assert.Equal(101f, second.MetaData.MaxTempC);
            Assert.Equal(51f, second.MetaData.MeanTempC);
            Assert.Equal(11f, second.MetaData.MinTempC);
            Assert.Equal(frames[0], Read(reader, 0).FrameData.RawValues);
            // After the random reads, sequential reading still starts at frame 0.
            Assert.Equal(frames[0], reader.ReadNextFrame().FrameData.RawValues);

            // The copy gets the same content under an upper-case extension, so this checks that
            // extension matching ignores case.
            var upperCase = Path.ChangeExtension(path, ".ERFX");
            File.Copy(path, upperCase);
            using var upperCaseReader = ImageFileFactory.OpenRead(upperCase);
            Assert.Equal(2, upperCaseReader.FrameCount);
        }

        [Fact]
        public void ErfxVersion9DecodesKeyDeltaAndSingleFramesInAnyOrder()
        {
            var path = TempPath(".erfx");
            var frames = new[]
            {
                Pixels(6, 1000, 2000, 3000),
                Pixels(6, 1010, 1990, 3300),
                Pixels(6, 900, 65535, 0),
                Pixels(6, 7, 60000, 12),
                Pixels(6, 500, 600, 700),
                Pixels(6, 499, 601, 1700),
            };
            // Frames 1 and 2 are deltas from key frame 0, frame 3 stands alone, and frame 5 is a
            // delta from key frame 4. Frame 2 holds 65535 and 0 to test large positive and
            // negative differences, 63535 and -3000.
            WriteErfxV9(path, ArcHeader(3, 2, 10.0), frames,
                new[] { KeyFrame, DeltaFrame, DeltaFrame, SingleFrame, KeyFrame, DeltaFrame });

            using var reader = ImageFileFactory.OpenRead(path);

            Assert.Equal(9, reader.Header.FileVersion);
            Assert.Equal(6, reader.FrameCount);
            // Indexes are read out of order, so each delta frame must be decoded against its own
            // key frame and not against the frame read before it.
            Assert.Equal(frames[2], Read(reader, 2).FrameData.RawValues);
            Assert.Equal(frames[5], Read(reader, 5).FrameData.RawValues);
            Assert.Equal(frames[1], Read(reader, 1).FrameData.RawValues);
            Assert.Equal(frames[3], Read(reader, 3).FrameData.RawValues);
            Assert.Equal(frames[0], Read(reader, 0).FrameData.RawValues);
            Assert.Equal(frames[4], Read(reader, 4).FrameData.RawValues);
            // Frame 4 carries ambient 30 + 4 = 34 from the writer's per-frame metadata.
            Assert.Equal(34f, Read(reader, 4).AmbientC);
            Assert.Null(Read(reader, 6));
        }

        [Fact]
        public void ImgxVersion9WithOnlyASingleFrameReadsItsPixels()
        {
            var path = TempPath(".imgx");
            var image = Pixels(6, 7, 60000, 12);
            WriteErfxV9(path, ArcHeader(3, 2, 10.0), new[] { image }, new[] { SingleFrame });

            using var reader = ImageFileFactory.OpenRead(path);

            Assert.Equal(1, reader.FrameCount);
            Assert.Equal(image, Read(reader, 0).FrameData.RawValues);
        }

        [Fact]
        public void ErfxWithALegacyHeaderIsReadThroughItsVersionLayout()
        {
            var path = TempPath(".erfx");
            var frames = new[] { Pixels(4, 11, 12), Pixels(4, 21, 22), Pixels(4, 31, 32) };
            // The version 7 header is 291 bytes: six 2-byte fields, an 8-byte rate, two 120-byte
            // labels, a 1-byte flag, a 2-byte size, an 8-byte value, a 12-byte offset and an
            // 8-byte metadata position.
            WriteErfxV7(path, 2, 2, 12.5, "0/1000", ArcLabel2, frames);

            using var reader = ImageFileFactory.OpenRead(path);

            Assert.Equal(7, reader.Header.FileVersion);
            Assert.Equal(291, reader.Header.HeaderSize);
            Assert.Equal(FrameDataType.RawCounts, reader.Header.FrameDataType);
            Assert.Equal(12.5, reader.Header.FrameRate);
            Assert.Equal(ArcLabel2, reader.Header.CalLabel2);
            // The legacy writer stores no on-camera emissivity, yet 1.0 is expected. The per-frame
            // metadata stored 0.95, which the next asserts read back.
            Assert.Equal(1.0, reader.Header.OnCameraEmissivity);
            Assert.Equal(3, reader.FrameCount);
            Assert.Equal(frames[2], Read(reader, 2).FrameData.RawValues);
            Assert.Equal(0.95, Read(reader, 2).MetaData.Emissivity);
        }

        [Fact]
        public void HeaderBytesRoundTripForVersion8And9AndABadCheckValueIsRefused()
        {
            foreach (ushort version in new ushort[] { 8, 9 })
            {
                var header = ArcHeader(640, 480, 30.0);
                header.FileVersion = version;
                header.FrameDataType = FrameDataType.Temperature;
                header.MetaDataPos = 123456789;
                // MetaDataPos is set before GetBytes so the round trip checks that a large 64-bit
                // position survives.
                var bytes = header.GetBytes();

                Assert.True(ImageFileHeader.FromStream(new MemoryStream(bytes), out var read));
                Assert.Equal(version, read.FileVersion);
                Assert.Equal(bytes.Length, read.HeaderSize);
                Assert.Equal(Cameras.ARC, read.CameraType);
                Assert.Equal(640, read.ImageWidth);
                Assert.Equal(480, read.ImageHeight);
                Assert.Equal(1000, read.WindowTransmission);
                Assert.Equal(30.0, read.FrameRate);
                Assert.Equal("0/1000", read.CalLabel1);
                Assert.Equal(ArcLabel2, read.CalLabel2);
                Assert.Equal(FrameDataType.Temperature, read.FrameDataType);
                // 44 is the frame metadata size: a float ambient, a double emissivity, three more
                // floats, two ints, three float temperatures as max, mean and min, and two int
                // indexes.
                Assert.Equal(44, read.FrameMetaDataSize);
                Assert.Equal(123456789, read.MetaDataPos);
                Assert.Equal(header.DateTimeTicks, read.DateTimeTicks);
                Assert.Equal("+01:00", read.TimeZoneOffSet);
                Assert.Equal(1.0, read.OnCameraEmissivity);
                Assert.Equal(25.0, read.OnCameraBgTempC);
                Assert.Equal(BackgroundMode.Off, read.OnCameraBgMode);
            }

            var v9 = ArcHeader(640, 480, 30.0);
            v9.FileVersion = 9;
            var corrupt = v9.GetBytes();
            // Flipping one bit at offset 20 must make FromStream return false, as the check value
            // no longer matches.
            corrupt[20] ^= 0x01;
            Assert.False(ImageFileHeader.FromStream(new MemoryStream(corrupt), out _));
        }

        [Fact]
        public void MissingUnsupportedTruncatedAndUncalibratedFilesAreRefusedAndLogged()
        {
            var missing = TempPath(".erfx");
            Assert.Null(ImageFileFactory.OpenRead(missing));
            // A missing file is logged with both the method name and the path.
            Assert.True(LogHasLine("ImageFileFactory.OpenRead", missing));

            var unsupported = TempPath(".bmp");
            File.WriteAllBytes(unsupported, new byte[16]);
            Assert.Null(ImageFileFactory.OpenRead(unsupported));
            Assert.True(LogHasLine("ImageFileFactory.OpenRead", "extension .bmp not supported"));

            var full = TempPath(".erfx");
            WriteErfxV8(full, ArcHeader(3, 2, 25.0), new[] { Pixels(6, 1) });
            var truncated = TempPath(".erfx");
            // The first 100 bytes of a valid version 8 file are kept.
            File.WriteAllBytes(truncated, File.ReadAllBytes(full).Take(100).ToArray());
            // Too short for its version's header, and version 8 has no legacy layout: a bad header.
            Assert.Null(ImageFileFactory.OpenRead(truncated));
            Assert.True(LogHasLine("ImageFileFactory.OpenRead", "Bad Header"));
            // Even when the header fails, the file must be closed before OpenRead returns.
            Assert.True(IsReleased(truncated));

            var img = TempPath(".img");
            WriteImg(img, "FTID", "", ArcLabel2, 4, Pixels(12, Raw340C), 3, 250f, 650f, 1.0f, 27f);
            var truncatedImg = TempPath(".img");
            // The .img is cut to 40 bytes, well inside its header and image data.
            File.WriteAllBytes(truncatedImg, File.ReadAllBytes(img).Take(40).ToArray());
            Assert.Null(ImageFileFactory.OpenRead(truncatedImg));
            Assert.True(IsReleased(truncatedImg));

            // An FTIE1000 recording: its calibration data is not available, so the reader refuses it.
            var ftie1000 = TempPath(".erf");
            // The tag LERN with range label 600/1000 selects a camera the reader cannot calibrate,
            // so OpenRead must return null.
            WriteErf(ftie1000, "LERN", "600/1000", "", 32, new[] { Pixels(64, 100) }, 1.0f, 30f, 0, 0, 0);
            Assert.Null(ImageFileFactory.OpenRead(ftie1000));
            Assert.True(LogHasLine("LipsErfReader.ReadHeader", "Exception reading LIPS ERF header data"));
            Assert.True(IsReleased(ftie1000));
        }

        [Fact]
        public void ErfxFileStreamPositionFollowsTheBytesActuallyRead()
        {
            var path = TempPath(".erfx");
            // A 10-byte file, so a 16-byte read runs short.
            File.WriteAllBytes(path, new byte[10]);
            using var stream = new FastFileStream(path, FileMode.Open, FileAccess.Read);

            // Read returns the 10 bytes actually read, not the 16 asked for, and the next ReadByte
            // sees end of file as -1.
            Assert.Equal(10, stream.Read(new byte[16], 0, 16));
            Assert.Equal(-1, stream.ReadByte());
            Assert.Equal(10, stream.Position);
            // The position must have advanced by 10, not 16, so seeking back 2 from the current
            // position lands on offset 8, and reading one zero byte moves it to 9.
            stream.Seek(-2, SeekOrigin.Current);
            Assert.Equal(8, stream.Position);
            Assert.Equal(0, stream.ReadByte());
            Assert.Equal(9, stream.Position);
        }
    }
}
