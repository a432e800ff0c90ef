/*
 * Unit tests of the imaging types: ImageFrame locking, copying and pixel lookup, FrameData's raw
 * buffer swap and integration buffer, ColorTable palettes and value-to-colour mapping, and the XML
 * and binary forms of slag-detection data. ColorTable's non-public int constructor is reached by
 * reflection, so a table can be built from any colour array and range.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.Recording;
using DalneTec.Devices.Api.Level2;
using Xunit;

namespace DalneTec.Tests
{
    public class FrameDataTests
    {
        [Fact]
        public void FrameLocksAreTakenWhenFreeCountedAndReleased()
        {
            var frame = new ImageFrame(4);

            // A frame is first taken with LockIfFree, which gives a count of 1, and further locks
            // then go through LockBuffers and count up.
            Assert.True(frame.IsAvailable);
            Assert.Equal(-1, frame.LockBuffers());          // a free frame is taken with LockIfFree first
            Assert.Equal(1, frame.LockIfFree());
            // A second LockIfFree fails with -1 because the frame is no longer free.
            Assert.Equal(-1, frame.LockIfFree());
            Assert.Equal(2, frame.LockBuffers());
            // Releasing one of two locks leaves the frame taken; only the last release frees it.
            frame.ReleaseLock(1);
            Assert.False(frame.IsAvailable);
            frame.ReleaseLock(2);
            Assert.True(frame.IsAvailable);

            // Once disposed, a frame grants no lock.
            frame.Dispose();
            Assert.True(frame.IsDisposed);
            Assert.Equal(-1, frame.LockIfFree());
        }

        [Fact]
        public void FrameCopiesAreDeepAndPixelsAreFoundByLocation()
        {
            // The settings of the inner frame pass through two constructor copies here, and the
            // asserts below check that they survive.
            var frame = new ImageFrame(new ImageFrame(6) { AmbientC = 31f, Offset = 2, IsRelativeValues = true, DisplayUnits = TemperatureUnits.F });
            frame.MetaData.FrameWidth = 3;
            frame.MetaData.FrameHeight = 2;
            for (int i = 0; i < 6; ++i)
            {
                frame.FrameData.RawValues[i] = (ushort)(100 + i);
                frame.FrameData.DeciKValues[i] = (ushort)(3000 + i);
            }

            // The copy is deep: setting pixel 4 of the source after copying leaves 3004 in the
            // copy.
            var copy = new ImageFrame(frame);
            frame.FrameData.DeciKValues[4] = 0;

            Assert.Equal(31f, copy.AmbientC);
            Assert.Equal(2, copy.Offset);
            Assert.True(copy.IsRelativeValues);
            Assert.Equal(TemperatureUnits.F, copy.DisplayUnits);
            Assert.Equal(3, copy.MetaData.FrameWidth);
            // On a 3-wide frame, location (1, 1) is index 1 * 3 + 1 = 4.
            Assert.Equal(3004, copy.GetDeciKAtLocation(1, 1));
            // Whichever of 2 and 5 is the column, the index works out to 11 or 17 against 6
            // pixels.
            Assert.Equal(3005, copy.GetDeciKAtLocation(2, 5));  // past the end: the last pixel
            Assert.Equal(104, copy.FrameData.RawValues[4]);
        }

        [Fact]
        public void FrameDataSwapsItsRawBufferAndKeepsAnIntegrationBufferOnRequest()
        {
            var data = new FrameData(3);
            var original = data.RawValues;
            var replacement = new ushort[] { 7, 8, 9 };

            // SwapRawBuffer exchanges arrays by ref: the data takes the replacement, and the
            // caller gets the old array back.
            data.SwapRawBuffer(ref replacement);
            Assert.Equal(new ushort[] { 7, 8, 9 }, data.RawValues);
            Assert.Same(original, replacement);
            var wrongSize = new ushort[2];
            // A buffer of the wrong length is not swapped in, so the caller still holds its 2-long
            // array.
            data.SwapRawBuffer(ref wrongSize);
            Assert.Equal(2, wrongSize.Length);
            // While integration is off, the integrated buffer is the raw buffer itself. Setting
            // UsesIntegratedBuffer gives it a separate array of the same length.
            Assert.Same(data.RawValues, data.IntegratedRawValues);

            data.UsesIntegratedBuffer = true;
            Assert.NotSame(data.RawValues, data.IntegratedRawValues);
            Assert.Equal(3, data.IntegratedRawValues.Length);
        }

        /// <summary>
        /// Builds a table through the non-public constructor, sized by the colour count, and then
        /// sets its colours and range directly.
        /// </summary>
        private static ColorTable Table(int[] colours, double minimum, double maximum)
        {
            var table = (ColorTable)typeof(ColorTable)
                .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(int) })
                .Invoke(new object[] { colours.Length });
            table.ColorArray = colours;
            table.Minimum = minimum;
            table.Maximum = maximum;
            return table;
        }

        /// <summary>
        /// Opaque black and white as signed ARGB ints; unchecked is needed because both values
        /// exceed int.MaxValue.
        /// </summary>
        private const int Black = unchecked((int)0xFF000000);
        private const int White = unchecked((int)0xFFFFFFFF);

        /// <summary>
        /// For each palette index, the cases give the length CreatePalette returns with 256 and 64,
        /// its first colour, and the first colour of the inverted palette.
        /// </summary>
        [Theory]
        [InlineData(0, 256, Black, White)]
        [InlineData(1, 876, Black, White)]
        [InlineData(2, 904, Black, White)]
        [InlineData(3, 816, Black, White)]
        [InlineData(4, 900, Black, White)]
        [InlineData(5, 256, Black, White)]
        [InlineData(6, 816, unchecked((int)0xFF800080), unchecked((int)0xFFFFFF00))]
        public void EachPaletteRunsFromItsFirstStopOrItsLastWhenInverted(int palette, int length, int first, int firstInverted)
        {
            var colours = ColorTable.CreatePalette(palette, false, 256, 64);

            Assert.Equal(length, colours.Length);
            Assert.Equal(first, colours[0]);
            Assert.Equal(firstInverted, ColorTable.CreatePalette(palette, true, 256, 64)[0]);
        }

        [Fact]
        public void ColourTableMapsValuesAcrossItsRangeAndClampsOutside()
        {
            // A table that spreads palette 0 across the range 0 to 100.
            var table = Table(ColorTable.CreatePalette(0, false, 256, 64), 0, 100);

            // A value below the minimum clamps to the first entry.
            Assert.Equal(Black, table.ConvertToColorInt32(-5));
            // 50 lies halfway across 0 to 100, and 256 * 0.5 = 128.
            Assert.Equal(unchecked((int)0xFF7F7F7F), table.ConvertToColorInt32(50));   // entry 128 of the grey ramp
            Assert.Equal(unchecked((int)0xFFFEFEFE), table.ConvertToColorInt32(500));
            // ConvertToColor gives the same entry, as a System.Drawing.Color.
            Assert.Equal(System.Drawing.Color.FromArgb(255, 127, 127, 127), table.ConvertToColor(50));
            // Index 7 does not make a palette of its own; it gives palette 1's colours.
            Assert.Equal(ColorTable.CreatePalette(1, false, 256, 64), ColorTable.CreatePalette(7, false, 256, 64));
        }

        [Fact]
        public void ThumbnailPaletteIsBlackBelowTheRangeAndWhiteAbove()
        {
            // A 65536-entry table indexed by raw value: 0 below 100, the grey scale from 100 up,
            // and -1 at 200.
            var thumbnail = ColorTable.CreateThumbnailPalette(0, 100, 200);

            Assert.Equal(65536, thumbnail.Length);
            // Index 99 lies below the range, so its entry stays 0, which is fully transparent.
            Assert.Equal(0, thumbnail[99]);
            Assert.Equal(Black, thumbnail[100]);
            Assert.Equal(unchecked((int)0xFF010101), thumbnail[101]);   // scale entry 2 of 256 at 2.56 entries a step
            // -1 is 0xFFFFFFFF, the same bits as White.
            Assert.Equal(-1, thumbnail[200]);
        }

        [Fact]
        public void SlagDataIsWrittenAsXmlWithItsResultsInBase64()
        {
            var element = new SDSTimeGraphElement
            {
                TimeStamp = new DateTime(2024, 1, 2, 3, 4, 5),
                SteelPercent = 12.5f,
                SlagPercent = 87.5f,
                AlarmStatus = true,
                TapRunTime = 30,
                DetectionAreaX = 4,
                DetectionAreaWidth = 20,
                TimeSpanTicks = 300000000,
            };
            var settings = new LIPSSDSSettingsAndData
            {
                T1 = 1500,
                DetectionArea = new Rect { Location = new Point(4, 6), Size = new Size(20, 10) },
            };
            // The same element is added twice, so the results hold its bytes twice.
            settings.SDSTimeGraphElementList.Add(element);
            settings.SDSTimeGraphElementList.Add(element);

            var bytes = element.ToBytes();
            var xml = XElement.Parse(settings.AsString());

            // A 55-byte record: the two percentages as singles, 8 bytes the test skips, the alarm
            // flag, a second flag that is false here, and then TapRunTime.
            Assert.Equal(55, bytes.Length);
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                Assert.Equal(12.5f, reader.ReadSingle());
                Assert.Equal(87.5f, reader.ReadSingle());
                reader.ReadBytes(8);
                Assert.True(reader.ReadBoolean());
                Assert.False(reader.ReadBoolean());
                Assert.Equal(30, reader.ReadInt32());
            }
            // AsString writes the whole XML on one line.
            Assert.DoesNotContain("\n", settings.AsString());
            Assert.Equal(1500, (int)xml.Element("SlagSettings").Element("T1"));
            // Right and Bottom are location plus size: 4 + 20 = 24 and 6 + 10 = 16.
            Assert.Equal(24.0, (double)xml.Element("SlagSettings").Element("DetectionArea").Element("Right"));
            Assert.Equal(16.0, (double)xml.Element("SlagSettings").Element("DetectionArea").Element("Bottom"));
            // SlagResults holds the Base64 of each element's bytes placed back to back.
            Assert.Equal(bytes.Concat(bytes), Convert.FromBase64String((string)xml.Element("SlagResults")));
            Assert.StartsWith(element.TimeStamp + ",12.5,87.5,True,0,", element.ToString());
        }
    }
}
