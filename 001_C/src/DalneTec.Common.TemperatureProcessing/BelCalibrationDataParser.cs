/*
 * Splits a slash-separated calibration label into a temperature range and four coefficients.
 * Callers get an instance through CreateParser, which constructs and parses in one step, so the
 * properties are filled before the object is returned.
 */
using System;
using System.Globalization;

namespace DalneTec.Common.TemperatureProcessing
{
    public class BelCalibrationDataParser
    {
        internal BelCalibrationDataParser() { }

        internal void ParseCalibrationLabel(string cameraLabel)
        {
            string[] vals = cameraLabel.Split('/');
            // Fields are taken by position with invariant culture: version, minimum and maximum as
            // integers, then the A, B, C and H coefficients. Fewer than seven parts throws
            // IndexOutOfRangeException, and a malformed number throws FormatException.
            var calVersion = Int32.Parse(vals[0], CultureInfo.InvariantCulture);
            MinTempC = Int32.Parse(vals[1], CultureInfo.InvariantCulture);
            MaxTempC = Int32.Parse(vals[2], CultureInfo.InvariantCulture);
            CoeffA = Double.Parse(vals[3], CultureInfo.InvariantCulture);
            CoeffB = Double.Parse(vals[4], CultureInfo.InvariantCulture);
            CoeffC = Double.Parse(vals[5], CultureInfo.InvariantCulture);
            CoeffH = Double.Parse(vals[6], CultureInfo.InvariantCulture);
        }

        public static BelCalibrationDataParser CreateParser(string cameraLabel)
        {
            BelCalibrationDataParser parser = new BelCalibrationDataParser();
            parser.ParseCalibrationLabel(cameraLabel);
            return parser;
        }

        public int MinTempC { get; private set; }
        public int MaxTempC { get; private set; }
        /// <summary>
        /// Tenths of a kelvin from whole degrees Celsius: 100 °C gives 1000 + 2732 = 3732.
        /// </summary>
        public int MinTempdK { get { return (MinTempC * 10 + 2732); } }
        public int MaxTempdK { get { return (MaxTempC * 10 + 2732); } }
        public string Date { get; private set; }
        public double CoeffA { get; private set; }
        public double CoeffB { get; private set; }
        public double CoeffC { get; private set; }
        public double CoeffH { get; private set; }
    }
}
