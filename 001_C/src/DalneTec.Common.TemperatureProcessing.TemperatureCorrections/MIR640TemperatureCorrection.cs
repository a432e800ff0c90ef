/*
 * Converts raw deci-kelvin values from the MIR640 family through the Celsius-unit Sakuma-Hattori
 * curve. If every supplied coefficient is effectively zero, it substitutes a built-in default set.
 */
using DalneTec.Common.Enumerations;
using System;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    class MIR640TemperatureCorrection : SakumaHattoriBasedTemperatureCorrection
    {
        public override RawDataTypes RawDataType
        {
            get
            {
                return RawDataTypes.DeciK;
            }
        }

        public MIR640TemperatureCorrection(int minTempdK, int maxTempdK, double a, double b, double c, double c2)
            : base(minTempdK, maxTempdK, SHFactorUnits.C, a, b, c, c2)
        {
            // Runs after the base constructor has stored the passed coefficients, so any defaults
            // it sets overwrite them.
            ZeroCalCheck(a, b, c, c2);
        }

        //rawValue is brightness
        internal override double RawToBrightness(int rawValue)
        {
            return TemperaturedKToBrightness(rawValue);
        }

        //Use default calibration if entered calibration data is zero 
        private void ZeroCalCheck(double a, double b, double c, double c2)
        {
            // All four coefficients must be near zero. A single non-zero value keeps the whole
            // supplied set, even when the others are zero.
            if((ZeroCheck(a) && (ZeroCheck(b) && ZeroCheck(c)) && ZeroCheck(c2)))
            {
                A = 0.0000038950;
                B = 0.001068;
                C = 34050;
                C2 = 0.014387752;
            }
        }

        private bool ZeroCheck(double v)
        {
            // The threshold is 1e-8 in magnitude: 5e-9 counts as zero, but 2e-8 does not.
            return Math.Abs(v) < 0.00000001; 
        }
    }
}
