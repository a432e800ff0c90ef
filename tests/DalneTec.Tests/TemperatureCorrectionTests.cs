/*
 * Checks that the factory picks a temperature correction for each camera and calibration label,
 * and that each correction turns raw counts into deci-Kelvin with the expected emissivity,
 * background, window and camera-temperature handling. Create is the single path through the
 * factory. The label parsers, the NIR2K binary calibration block, the unit converter and the
 * lookup table are each tested directly. The NIR2K block test sends the labels it builds back
 * through the factory, tying the parser to the conversion checked earlier. Results are compared as
 * deci-Kelvin: 3231 is 50C and 2981 is 25C.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalneTec.Common.Enumerations;
using DalneTec.Common.Imaging;
using DalneTec.Common.TemperatureProcessing;
using DalneTec.Common.TemperatureProcessing.TemperatureCorrections;
using Xunit;

namespace DalneTec.Tests
{
    /// <summary>
    /// Expected values are worked out by hand from the formulas and tables in the code: Sakuma-Hattori
    /// T(C) = C2 / (A ln(C / b + 1)) - B / A and b = C / (exp(C2 / (A T + B)) - 1), with the coefficients as the
    /// parsers store them (floats); scale-shape tables interpolated linearly between their 10C points.
    /// </summary>
    public class TemperatureCorrectionTests
    {
        private const string MirLabel1 = "100/1500/x/SN123";
        private const string MirLabel2 = "0.0000038950/0.001068/34050/0.014387752";
        /// <summary>
        /// The NIR labels give a 600 to 1400C range, then a calibration camera temperature of 25,
        /// gain 0.5, offset 10, ATC gain 0.02, ATC offset 0.5 and the A, B and C coefficients.
        /// </summary>
        private const string NirLabel1 = "4/1/c/1/25/600/1400/0/0";
        private const string NirLabel2 = "25/0.5/10/0.02/0.5/0.000001/0.000000005/1000000000";

        private static TemperatureCorrection Create(Cameras camera, string label1, string label2, int width = 640, int height = 480)
        {
            return TemperatureCorrectionFactory.GetTemperatureCorrectionInstance(camera, label1, label2, width, height);
        }

        [Fact]
        public void ArcLabelGivesArcCorrectionWhoseTablePointsConvertExactly()
        {
            // Label 2 carries gain 0.5 and offset 3000; raw 24569 gives brightness (24569 - 3000) / 0.5 = 43138,
            // the master scale-shape point 39 steps of 10C above -50C: 340C = 6131 dK.
            var correction = Create(Cameras.ARC, "", "81/0.5/3000", 320, 240);

            Assert.IsType<ArcTemperatureCorrection>(correction);
            Assert.Equal(6131, correction.RawToTemperaturedK(24569, 1.0, 0, BackgroundMode.Off, 0));

            // A field that is not a number keeps its default (gain 0.03611, offset 3000).
            var expected = Create(Cameras.ARC, "", "81/0.03611/3000").RawToTemperaturedK(4558, 1.0, 0, BackgroundMode.Off, 0);
            // A bad gain and a bad offset each fall back on their own, so both conversions match
            // the one built with the defaults written out.
            Assert.Equal(expected, Create(Cameras.ARC, "", "81/x/3000").RawToTemperaturedK(4558, 1.0, 0, BackgroundMode.Off, 0));
            Assert.Equal(expected, Create(Cameras.ARC, "", "81/0.03611/-").RawToTemperaturedK(4558, 1.0, 0, BackgroundMode.Off, 0));
        }

        [Fact]
        public void BorescopeDeciCelsiusDataGoesThroughTheWdrTable()
        {
            // 500.0C = 7731.5 dK is 0.5% of the way from the 500C point (236) to the next (302): brightness 236.33;
            // at emissivity 0.9, 262.589 is 40.29% of that step: 5731 + 2000 + 40.29 = 7771.3.
            var correction = Create(Cameras.ARCBorescope, "", "");

            Assert.IsType<WDRBorescopeTemperatureCorrection>(correction);
            // The borescope reports data in tenths of a degree Celsius, so raw 5000 is 500.0C
            // before the table is applied.
            Assert.Equal(RawDataTypes.DeciC, correction.RawDataType);
            Assert.Equal(7771, correction.RawToTemperaturedK(5000, 0.9, 0, BackgroundMode.Off, 0));
        }

        [Fact]
        public void Mir640ConvertsWithItsLabelsCoefficientsInEachBackgroundMode()
        {
            var correction = Create(Cameras.MIR640, MirLabel1, MirLabel2);

            // The label's 100 and 1500 come back as 100.1 and 1500.1, matching the deci-Kelvin
            // limits 3732 and 17732 that the parser holds.
            Assert.Equal(100.1f, correction.MinTemperatureC);
            Assert.Equal(1500.1f, correction.MaxTemperatureC);
            // Raw is the temperature at emissivity 1 (300C, 5731 dK); halving the emissivity doubles its brightness.
            Assert.Equal(5731, correction.RawToTemperaturedK(5731, 1.0, 0, BackgroundMode.Off, 0));
            Assert.Equal(6422, correction.RawToTemperaturedK(5731, 0.5, 0, BackgroundMode.Off, 0));
            // With a background, half of its brightness (100C from comms, 50C from the camera) is taken off first.
            Assert.Equal(6404, correction.RawToTemperaturedK(5731, 0.5, 3731, BackgroundMode.Comms, 3231));
            Assert.Equal(6419, correction.RawToTemperaturedK(5731, 0.5, 3731, BackgroundMode.Internal, 3231));
        }

        [Fact]
        public void RawInputModifiersApplyToDeciKDataButNotToLwirData()
        {
            var mir = Create(Cameras.MIR640, MirLabel1, MirLabel2);
            var lwir = Create(Cameras.LWIR640, MirLabel1, MirLabel2);

            // A window given in %x10 (800) is taken as 0.8: the brightness of 300C scaled by 0.8 reads 280.7C.
            mir.SetRawInputModifiers(1.0, 800, false);
            lwir.SetRawInputModifiers(1.0, 800, false);
            // The window factor is stored as a fraction, so 800 read as %x10 becomes 0.8.
            Assert.Equal(0.8, mir.RawWindowCorrection);
            Assert.Equal(5539, mir.RawToTemperaturedK(5731, 1.0, 0, BackgroundMode.Off, 0));
            // The LWIR correction leaves raw 5731 as it is, so the window setting has no effect on
            // it.
            Assert.Equal(5731, lwir.RawToTemperaturedK(5731, 1.0, 0, BackgroundMode.Off, 0));

            // Background-corrected raw data: 0.8 of the scene's brightness plus 0.2 of a 100C background.
            mir.SetRawInputModifiers(0.8, 1.0, true, 3731);
            Assert.Equal(5545, mir.RawToTemperaturedK(5731, 1.0, 0, BackgroundMode.Off, 0));
        }

        [Fact]
        public void MissingDanuLabelsLeaveTheDefaultRangeAndTheMir640FallsBackToDefaultCoefficients()
        {
            var correction = Create(Cameras.MIR640, "", "");

            // Empty labels are logged, and the MIR640 keeps its default range and coefficients, so
            // emissivity 1 still maps 5731 to 5731.
            Assert.True(RecordingTests.LogHasLine("DanuCalibrationDataParser.ReadCalibration", "No calibration label found!"));
            Assert.Equal(100.1f, correction.MinTemperatureC);
            Assert.Equal(5731, correction.RawToTemperaturedK(5731, 1.0, 0, BackgroundMode.Off, 0));

            var parser = new DanuCalibrationDataParser(Cameras.LWIR640);
            // A first label with only two fields is logged as invalid, and the LWIR parser keeps
            // its default top temperature of 1000C.
            parser.ReadCalibration("1/2", MirLabel2);
            Assert.True(RecordingTests.LogHasLine("DanuCalibrationDataParser.ParseV2Calibration", "Cal label 1 invalid: 1/2"));
            Assert.Equal(1000, parser.MaxTempC);
        }

        [Fact]
        public void Nir2KCorrectsForTheCameraTemperatureInTheRawDomain()
        {
            var correction = Create(Cameras.NIR2K, NirLabel1, NirLabel2);

            // The camera-temperature correction works on raw counts before they become brightness,
            // which is why the last argument, the camera temperature in dK, changes the result.
            Assert.Equal(AtcDomains.Raw, correction.ATCDomain);
            Assert.Equal(600.0f, correction.MinTemperatureC);
            // At 25C the ATC gain is 0.02 * 25 + 0.5 = 1: brightness 2000 * 0.5 + 10 = 1010, 1042.2C.
            Assert.Equal(13153, correction.RawToTemperaturedK(2000, 1.0, 0, BackgroundMode.Off, 2981));
            // At 50C it is 1.5: raw 2000 counts as 1333, brightness 676.5, 1012.8C.
            Assert.Equal(12859, correction.RawToTemperaturedK(2000, 1.0, 0, BackgroundMode.Off, 3231));
        }

        [Fact]
        public void Sds640UsesItsBelLabel()
        {
            // T(K) = B / ln(A / (raw - H) + C): raw 1100 -> 14388 / ln(8.1e7 / 1000 + 1) = 1273.0K; at emissivity 0.9, 1285.0K.
            var correction = Create(Cameras.SDS640, "", "1/600/1800/81000000/14388/1/100");

            // The 600C low limit from the label comes back as 600.1C.
            Assert.Equal(600.1f, correction.MinTemperatureC);
            Assert.Equal(12730, correction.RawToTemperaturedK(1100, 1.0, 0, BackgroundMode.Off, 0));
            Assert.Equal(12850, correction.RawToTemperaturedK(1100, 0.9, 0, BackgroundMode.Off, 0));
        }

        [Fact]
        public void FtieaCalgroups35And39UseTheirScaleShapeTables()
        {
            // Brightness (raw - 100) / 2: raw 1620 -> 760, the 50C point of the 0C-based table 35;
            // raw 1700 -> 800, 40/237 of the way to 60C; raw 238 -> 69, the 50C point of the -50C-based table 39.
            var ea35 = Create(Cameras.FTIEA, "", "35/2/100", 384, 288);
            var ea39 = Create(Cameras.FTIEA, "", "39/2/100", 384, 288);

            Assert.IsType<FTIEA35TemperatureCorrection>(ea35);
            Assert.Equal(RawDataTypes.DL, ea35.RawDataType);
            // Raw 1620 gives brightness 760, exactly the 50C point, so the result is 3231 dK.
            Assert.Equal(3231, ea35.RawToTemperaturedK(1620, 1.0, 0, BackgroundMode.Off, 0));
            Assert.Equal(3248, ea35.RawToTemperaturedK(1700, 1.0, 0, BackgroundMode.Off, 0));
            // Calgroup 35 caps the range at 1200C.
            Assert.Equal(1200f, ea35.MaxTemperatureC);
            Assert.Equal(3231, ea39.RawToTemperaturedK(238, 1.0, 0, BackgroundMode.Off, 0));
        }

        [Fact]
        public void FactoryGivesNoCorrectionForUnknownCamerasSizesAndCalibrationsWithoutData()
        {
            // The factory returns null, rather than throwing, for an unsupported camera, a frame
            // size the camera lacks, an unknown calgroup such as 80, calgroup 39 at 320x240, and a
            // NIR label it cannot use.
            Assert.Null(Create(Cameras.CommonCamera, "", ""));
            Assert.Null(Create(Cameras.FTIEA, "", "35/2/100", 100, 100));
            Assert.Null(Create(Cameras.FTIEA, "", "80/2/100", 384, 288));
            Assert.Null(Create(Cameras.FTIEA, "", "39/2/100", 320, 240));
            Assert.Null(Create(Cameras.NIR, "", "2I3B1102FD051428"));
        }

        [Fact]
        public void LookupTablePopulationConvertsEveryRawValue()
        {
            var correction = Create(Cameras.ARC, "", "81/0.5/3000");
            // The table starts null and goes in by ref; the call creates one entry for each of the
            // 65536 possible ushort raw values.
            ushort[] table = null;

            correction.PopulateLookupTableRawToTemperaturedK(ref table, 1.0, 0);

            Assert.Equal(65536, table.Length);
            Assert.Equal(6131, table[24569]);
            Assert.Equal(2231, table[0]);              // below the table: its minimum, -50C
            Assert.Equal(9636, table[65535]);          // brightness 125070, 45% of the way from 690C to 700C
        }

        [Fact]
        public void DanuAndBelParsersReadTheirLabelsAndBelRefusesAShortOne()
        {
            var danu = new DanuCalibrationDataParser(Cameras.MIR640);
            danu.ReadCalibration(MirLabel1, MirLabel2);
            Assert.Equal(100, danu.MinTempC);
            // The 100C and 1500C limits are stored as deci-Kelvin, 373.2K and 1773.2K.
            Assert.Equal(3732, danu.MinTempdK);
            Assert.Equal(17732, danu.MaxTempdK);
            Assert.Equal("SN123", danu.SerialNumber);
            Assert.Equal(new[] { 0.000003895f, 0.001068f, 34050f, 0.014387752f }, danu.SHCoeffs);

            // The Bel label's 600C and 1800C limits become 8732 and 20732 dK, with A = 81000000
            // and H = 100 read from their fields.
            var bel = BelCalibrationDataParser.CreateParser("1/600/1800/81000000/14388/1/100");
            Assert.Equal(8732, bel.MinTempdK);
            Assert.Equal(20732, bel.MaxTempdK);
            Assert.Equal(81000000, bel.CoeffA);
            Assert.Equal(100, bel.CoeffH);
            // A label too short for all its fields throws IndexOutOfRangeException instead of
            // returning a parser.
            Assert.Throws<IndexOutOfRangeException>(() => BelCalibrationDataParser.CreateParser("1/600"));
        }

        /// <summary>
        /// Writes one record as the NIR2K parser reads it: a six-character ASCII name, a
        /// two-character type tag (_l, _s or _f), then the raw value bytes.
        /// </summary>
        private static void Record(List<byte> buffer, string command, string type, byte[] value)
        {
            buffer.AddRange(Encoding.ASCII.GetBytes(command + type));
            buffer.AddRange(value);
        }

        /// <summary>
        /// Reverses the bytes on little-endian hosts, so the values in the block are big-endian
        /// whatever the machine's byte order.
        /// </summary>
        private static byte[] BigEndian(byte[] value)
        {
            return BitConverter.IsLittleEndian ? value.Reverse().ToArray() : value;
        }

        [Fact]
        public void Nir2KCalibrationBlockBecomesALabelTheFactoryReads()
        {
            // The block opens with HBK, holds two ints for the size and one calibration set with
            // index 0, closes with an ENDBLK record, and is followed by DBK and four correction
            // bytes.
            var buffer = new List<byte>(Encoding.ASCII.GetBytes("HBK"));
            Record(buffer, "XDATAS", "_l", BigEndian(BitConverter.GetBytes(2)));
            Record(buffer, "YDATAS", "_l", BigEndian(BitConverter.GetBytes(2)));
            // The 16-byte name field is padded with zero bytes after "c_1_25".
            Record(buffer, "CNAME0", "_s", Encoding.ASCII.GetBytes("c_1_25".PadRight(16, '\0')));
            Record(buffer, "CTRLO0", "_l", BigEndian(BitConverter.GetBytes(600)));
            Record(buffer, "CTRHI0", "_l", BigEndian(BitConverter.GetBytes(1400)));
            Record(buffer, "CTEMP0", "_f", BigEndian(BitConverter.GetBytes(25f)));
            Record(buffer, "CGAIN0", "_f", BigEndian(BitConverter.GetBytes(0.5f)));
            Record(buffer, "COFFS0", "_f", BigEndian(BitConverter.GetBytes(10f)));
            Record(buffer, "CATCG0", "_f", BigEndian(BitConverter.GetBytes(0.02f)));
            Record(buffer, "CATCO0", "_f", BigEndian(BitConverter.GetBytes(0.5f)));
            Record(buffer, "COEFA0", "_f", BigEndian(BitConverter.GetBytes(0.000001f)));
            Record(buffer, "COEFB0", "_f", BigEndian(BitConverter.GetBytes(0.000000005f)));
            Record(buffer, "COEFC0", "_f", BigEndian(BitConverter.GetBytes(1000000000f)));
            Record(buffer, "ENDBLK", "_l", new byte[4]);
            buffer.AddRange(Encoding.ASCII.GetBytes("DBK"));
            buffer.AddRange(new byte[] { 1, 2, 3, 4 });

            var parser = new NIR2KCalibrationDataParser();
            // The parser returns both labels joined by '|'.
            var labels = parser.ParseNir2KCalibrationData(buffer.ToArray()).Split('|');

            // The four bytes after DBK are kept as the correction data.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, parser.CorrectionData);
            Assert.Equal("4/0/c/1/25/600/1400/0/0", labels[0]);
            var correction = Create(Cameras.NIR656, labels[0], labels[1]);
            Assert.Equal(12859, correction.RawToTemperaturedK(2000, 1.0, 0, BackgroundMode.Off, 3231));
        }

        [Fact]
        public void Nir2KLegacyLabelsCarryTheirRangesAndAShortLabelIsRefused()
        {
            // Schema 1 names the range by its K value (2: 1000C to 1800C); schema 2 gives it.
            var v1 = new NIR2KCalibrationDataParser();
            v1.ParseCalibrationLabel("1/2/25/0.5/10/0.02/0.5/0.000001/0.000000005/1000000000/0/0/true", null);
            Assert.Equal(new[] { 1000, 1800 }, v1.TemperatureRangeC);
            // The gain 0.5 is the fourth field of the schema 1 label.
            Assert.Equal(0.5f, v1.Gain);

            var v2 = new NIR2KCalibrationDataParser();
            v2.ParseCalibrationLabel("2/1/700/1300/25/0.5/10/0.02/0.5/0.000001/0.000000005/1000000000/0/0/1", null);
            Assert.Equal(new[] { 700, 1300 }, v2.TemperatureRangeC);
            Assert.Equal(0.02f, v2.ATCGain);

            // A first label with only three fields throws from inside the factory rather than
            // returning null.
            Assert.Throws<IndexOutOfRangeException>(() => Create(Cameras.NIR2K, "4/1/c", NirLabel2));
        }

        [Fact]
        public void Ftie1000LabelsRoundTripThroughCreateAndParse()
        {
            var parser = new Ftie1000CalibrationLabelParser();
            // DL scale 10% above the standard 800-1400C limit: a trim of 10% in 0.25% steps, 40.
            var label = parser.CreateCalibrationLabel(2, "210318", 0, 50, 800, 1400, 27f, -3, 5, 300, (float)(0.00085813789 * 1.1));

            parser.ParseCalibrationLabel(label);

            // Every field is packed into 16 characters.
            Assert.Equal(16, label.Length);
            Assert.Equal(2, parser.VersionNumber);
            // "210318" is read as year, month and day.
            Assert.Equal(new DateTime(2021, 3, 18), parser.CalibrationDate);
            Assert.Equal(Ftie1000ScaleShapeFilters.Standard, parser.Filter);
            Assert.Equal(new[] { 800, 1400 }, parser.TemperatureRangeC);
            Assert.Equal(50, parser.LensFocalLength);
            Assert.Equal(27, parser.CameraTemperatureAtCalibration);
            Assert.Equal(-3, parser.ImageCentreX);
            Assert.Equal(5, parser.ImageCentreY);
            Assert.Equal(300, parser.Gain);
            Assert.Equal(40, parser.DLTrim);

            // A day before the 10th and the 1400-3000C range.
            parser.ParseCalibrationLabel(parser.CreateCalibrationLabel(2, "240705", 0, 25, 1400, 3000, 25f, 0, 0, 280, 0.0000066127179f));
            Assert.Equal(new DateTime(2024, 7, 5), parser.CalibrationDate);
            Assert.Equal(new[] { 1400, 3000 }, parser.TemperatureRangeC);

            var wrongLength = new Ftie1000CalibrationLabelParser();
            // A label of 17 characters is not parsed, so the range stays null.
            wrongLength.ParseCalibrationLabel(label + "0");
            Assert.Null(wrongLength.TemperatureRangeC);
        }

        [Fact]
        public void ConverterMovesBetweenUnitsAbsoluteAndRelative()
        {
            Assert.Equal(212.0, TemperatureConverter.ConvertValue(100, TemperatureUnits.C, TemperatureUnits.F));
            Assert.Equal(100.0, TemperatureConverter.ConvertValue(212, TemperatureUnits.F, TemperatureUnits.C));
            Assert.Equal(300.0, TemperatureConverter.ConvertValue(26.85, TemperatureUnits.C, TemperatureUnits.K));
            // 300K is 80.33F, and the result is rounded to one decimal, 80.3.
            Assert.Equal(80.3, TemperatureConverter.ConvertValue(300, TemperatureUnits.K, TemperatureUnits.F));
            Assert.Equal(300.0, TemperatureConverter.ConvertValue(80.33, TemperatureUnits.F, TemperatureUnits.K));
            Assert.Equal(26.9, TemperatureConverter.ConvertValue(300, TemperatureUnits.K, TemperatureUnits.C));
            // With the relative flag, only the size of a step is converted: a 10C step is 18F, an
            // 18F step is 10K, and a 10K step is 10C.
            Assert.Equal(18.0, TemperatureConverter.ConvertValue(10, TemperatureUnits.C, TemperatureUnits.F, true));
            Assert.Equal(10.0, TemperatureConverter.ConvertValue(18, TemperatureUnits.F, TemperatureUnits.K, true));
            Assert.Equal(10.0, TemperatureConverter.ConvertValue(10, TemperatureUnits.K, TemperatureUnits.C, true));

            Assert.Equal((ushort)2981, TemperatureConverter.ConvertCelsiusToDeciKelvin(25.0));
            Assert.Equal(250, TemperatureConverter.ConvertCelsiusToDeciKelvin(25.0, true));
            Assert.Equal(25f, TemperatureConverter.ConvertDeciKelvinToCelsius(2981, false));
            Assert.Equal(25f, TemperatureConverter.ConvertDeciKelvinToCelsius(250, true));
        }

        [Fact]
        public void LookupTableAnswersBothWaysAndRebuildsOnlyWhenItsInputsChange()
        {
            // The table is built for emissivity 1.0, background 20 with background mode Off, and
            // camera temperature 25.0.
            var lut = new TemperatureLUT(Create(Cameras.ARC, "", "81/0.5/3000"), 1.0, 20.0, BackgroundMode.Off, 25.0);

            Assert.Equal(6131, lut.GetTemperatureDeciK(24569));
            // 6131 dK is 613.1K, which is 339.95C.
            Assert.Equal(339.95f, lut.GetTemperatureC(24569), 0.001f);
            // 24574 is the first raw value whose temperature rounds above 6131 dK (6131.52).
            Assert.Equal(24574, lut.GetRawFromTemperature(340f));

            // A change of 0.05 in camera temperature does not rebuild the table, while a change of
            // emissivity does.
            Assert.False(lut.InvalidateCacheNow(1.0, 20.0, BackgroundMode.Off, 25.05));
            Assert.True(lut.InvalidateCacheNow(0.8, 20.0, BackgroundMode.Off, 25.05));
            // Lowering the emissivity to 0.8 raises the reading for the same raw value from 6131
            // to 6675 dK.
            Assert.Equal(6675, lut.GetTemperatureDeciK(24569));
            // A change of 0.95 in camera temperature does rebuild.
            Assert.True(lut.InvalidateCacheNow(0.8, 20.0, BackgroundMode.Off, 26.0));
            // With the mode Off, moving the background from 20 to 90 does not rebuild, while
            // switching the mode to Comms does.
            Assert.False(lut.InvalidateCacheNow(0.8, 90.0, BackgroundMode.Off, 26.0));
            Assert.True(lut.InvalidateCacheNow(0.8, 100.0, BackgroundMode.Comms, 26.0));
            // With a 100 background in Comms mode, part of the brightness is taken off, so the
            // reading drops to 6570 dK.
            Assert.Equal(6570, lut.GetTemperatureDeciK(24569));
            // A background change of 0.02 does not rebuild, while a change of 1.0 does.
            Assert.False(lut.InvalidateCacheNow(0.8, 100.02, BackgroundMode.Comms, 26.0));
            Assert.True(lut.InvalidateCacheNow(0.8, 101.0, BackgroundMode.Comms, 26.0));

            var copy = new ushort[65536];
            // The array is filled with the current table, which then equals lut.LUT entry for
            // entry.
            lut.CopyLut(ref copy);
            Assert.Equal(lut.LUT, copy);
        }
    }
}
