/*
 * Reads two calibration labels for a camera model and exposes the temperature range, the serial
 * number, and either gain and offset or four coefficients, depending on the model. The constructor
 * fixes the camera type and seeds defaults. ReadCalibration then picks the label format from the
 * camera type and overwrites the properties it parses. Invalid labels are logged and leave earlier
 * values in place, so callers keep seeing the defaults unless a label parses.
 */
using System;
using System.Globalization;
using System.Linq;
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.TemperatureProcessing
{
    public class DanuCalibrationDataParser
    {
        public DanuCalibrationDataParser(Cameras cameraType)
        {
            CameraType = cameraType;
            CalibrationLabel1 = string.Empty;
            CalibrationLabel2 = string.Empty;
            // These defaults stand until ReadCalibration parses a label. SHCoeffs starts as four
            // zeros and is filled in place by the second format.
            Gain = 0.03611;
            Offset = 3000;
            MinTempC = 100;
            MaxTempC = 1000;
            SHCoeffs = new float[4];
        }

        public void ReadCalibration(string calLabel1, string calLabel2)
        {
            // Blank or whitespace labels are logged, and the call returns without touching any
            // property.
            if (string.IsNullOrWhiteSpace(calLabel1) || string.IsNullOrWhiteSpace(calLabel2))
            {
                ErrorLogService.Error(GetType(), "No calibration label found!");
                return;
            }
            // Camera models outside the listed cases throw InvalidOperationException instead of
            // being logged.
            switch (CameraType)
            {
                case Cameras.ARC:
                case Cameras.ARCBorescope:
                case Cameras.FTIEA:
                    ParseV1Calibration(calLabel1, calLabel2);
                    break;
                case Cameras.MIR640:
                case Cameras.MIRB640:
                case Cameras.MWIRSDS:
                case Cameras.LWIR640:
                    ParseV2Calibration(calLabel1, calLabel2);
                    break;
                default:
                    throw new InvalidOperationException();
            }
        }

        public Cameras CameraType { get; private set; }
        public string CalibrationLabel1 { get; private set; }
        public string CalibrationLabel2 { get; private set; }
        public int MinTempC { get; private set; }
        public int MaxTempC { get; private set; }
        /// <summary>
        /// Example: the default 100 °C minimum gives 10 × 100 + 2732 = 3732 tenths of a kelvin.
        /// </summary>
        public int MinTempdK { get { return (10 * MinTempC + 2732); } }
        public int MaxTempdK { get { return (10 * MaxTempC + 2732); } }
        public int WaveBand { get; private set; }
        public double Gain { get; private set; }
        public double Offset { get; private set; }
        public string SerialNumber { get; private set; }
        public float[] SHCoeffs { get; private set; }

        private void ParseV1Calibration(string calLabel1, string calLabel2)
        {
            // This format drops the first two characters of each label before splitting; a label
            // shorter than two characters throws ArgumentOutOfRangeException. The stripped text is
            // stored even if the checks below fail.
            CalibrationLabel1 = calLabel1.Substring(2);
            CalibrationLabel2 = calLabel2.Substring(2);
            string[] lab1 = CalibrationLabel1.Split('/');
            if (lab1.Length < 4)
            {
                ErrorLogService.Error(GetType(), $"Cal label 1 invalid: {CalibrationLabel1}");
                return;
            }
            string[] lab2 = CalibrationLabel2.Split('/');
            if (lab2.Length < 4)
            {
                ErrorLogService.Error(GetType(), $"Cal label 2 invalid: {CalibrationLabel2}");
                return;
            }
            // Part 2 of label 1 is not read. A non-numeric part throws after earlier properties
            // are already set, so a failure can leave the object partly updated.
            MinTempC = int.Parse(lab1[0]);
            MaxTempC = int.Parse(lab1[1]);
            SerialNumber = lab1[3];
            WaveBand = int.Parse(lab2[0]);
            // NumberStyles.Any accepts signs, exponents and group separators, so "1.5E-2" parses
            // to 0.015.
            Gain = double.Parse(lab2[1], NumberStyles.Any, CultureInfo.InvariantCulture);
            Offset = double.Parse(lab2[2], NumberStyles.Any, CultureInfo.InvariantCulture);      
        }

        private void ParseV2Calibration(string calLabel1, string calLabel2)
        { 
            // This format stores the labels unchanged. Unlike the first format, it reads four
            // coefficients from label 2 instead of wave band, gain and offset.
            CalibrationLabel1 = calLabel1;
            CalibrationLabel2 = calLabel2;
            string[] lab1 = CalibrationLabel1.Split('/');
            if (lab1.Length < 4)
            {
                ErrorLogService.Error(GetType(), $"Cal label 1 invalid: {CalibrationLabel1}");
                return;
            }
            string[] lab2 = CalibrationLabel2.Split('/');
            if (lab2.Length < 4)
            {
                ErrorLogService.Error(GetType(), $"Cal label 2 invalid: {CalibrationLabel2}");
                return;
            }
            MinTempC = int.Parse(lab1[0]);
            MaxTempC = int.Parse(lab1[1]);
            SerialNumber = lab1[3];
            // Writes into the array created by the constructor, so a reference taken from SHCoeffs
            // earlier sees the new values.
            SHCoeffs[0] = float.Parse(lab2[0], NumberStyles.Any, CultureInfo.InvariantCulture);
            SHCoeffs[1] = float.Parse(lab2[1], NumberStyles.Any, CultureInfo.InvariantCulture);
            SHCoeffs[2] = float.Parse(lab2[2], NumberStyles.Any, CultureInfo.InvariantCulture);
            SHCoeffs[3] = float.Parse(lab2[3], NumberStyles.Any, CultureInfo.InvariantCulture);
        }
    }
}
