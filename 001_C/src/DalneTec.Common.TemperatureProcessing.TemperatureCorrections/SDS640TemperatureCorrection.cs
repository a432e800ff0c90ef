/*
 * Converts SDS640 digital levels to temperature by subtracting an offset H and using its own
 * kelvin-based Sakuma-Hattori form. It overrides both curve directions of the base, so the C2
 * passed as 0 is never used.
 */
using DalneTec.Common.Enumerations;
using System;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    class SDS640TemperatureCorrection : SakumaHattoriBasedTemperatureCorrection
    {
        private double H;

        public override RawDataTypes RawDataType
        {
            get
            {
                return RawDataTypes.DL;
            }
        }

        public SDS640TemperatureCorrection(int minTempdK, int maxTempdK, double a, double b, double c, double h)
            : base(minTempdK, maxTempdK, SHFactorUnits.K, a, b, c, 0)
        {
            H = h;
        }

        internal override double RawToBrightness(int rawValue)
        {
            return rawValue - H;
        }

        //Slightly different versions of Sakuma-Hattori algorithm as mentioned in documentation v6
        internal override double TemperaturedKToBrightness(double temperaturedK)
        {
            // Converts deci-kelvin to kelvin, so 3000 dK becomes 300 K.
            temperaturedK = temperaturedK / (double)10;
            return A / (Math.Exp(B / temperaturedK) - C);
        }

        internal override double BrightnessToTemperaturedK(double brightness)
        {
            // Brightness below 1 returns 0 dK. This covers zero and negative values left after H
            // is subtracted, and keeps A/brightness from dividing by zero.
            if(brightness < 1) //Negative brightness check
            {
                return 0;
            }
            // Inverts the forward form, T = B / ln(A/brightness + C), then multiplies by 10 to
            // return deci-kelvin.
            return B / Math.Log(A / (brightness) + C) * 10;
        }
    }
}
