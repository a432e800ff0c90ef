/*
 * Base for the Sakuma-Hattori style corrections. It stores the A, B, C and C2 coefficients and the
 * unit they were fitted in, and supplies both curve directions that RawToTemperaturedK uses.
 * TemperaturedKToBrightness converts deci-kelvin into the fit unit, then evaluates
 * C/(exp(C2/(A·T+B))−1). BrightnessToTemperaturedK solves that formula for T and converts the
 * result back to deci-kelvin. Subclasses may reassign the coefficients after construction or
 * override either direction.
 */
using DalneTec.Common.Enumerations;
using System;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    abstract class SakumaHattoriBasedTemperatureCorrection : TemperatureCorrection
    {
        protected double A { get; set; }
        protected double B { get; set; }
        protected double C { get; set; }
        protected double C2 { get; set; }

        /// <summary>
        /// Names the temperature unit the coefficients were fitted in: Celsius, kelvin or
        /// deci-kelvin.
        /// </summary>
        public enum SHFactorUnits { C, K, dK };

        protected SHFactorUnits SHFactorUnit { get; private set; }

        public SakumaHattoriBasedTemperatureCorrection(int minTempdK, int maxTempdK, SHFactorUnits units, double a, double b, double c, double c2)
            : base(minTempdK, maxTempdK)
        {
            A = a;
            B = b;
            C = c;
            C2 = c2;
            SHFactorUnit = units;
        }

        //Combination of radiant power and temperature algorithms based on DTS-1056 rev 5 (MWIR640 temp correction reference document).
        internal override double BrightnessToTemperaturedK(double brightness)
        {
            // Negative brightness returns 0 dK instead of reaching the logarithm.
            if (brightness < 0)
            {
                return 0;
            }

           // Solves brightness = C/(exp(C2/(A·T+B))−1) for T in the fit unit.
           double result = C2 / (A * Math.Log(C / brightness + 1)) - B / A;

            switch (this.SHFactorUnit)
            {
                case SHFactorUnits.C:
                    // Converts a Celsius result to deci-kelvin: 26.85 °C becomes 268.5 + 2731.5 =
                    // 3000 dK.
                    result = result * 10 + 2731.5;
                    break;
                case SHFactorUnits.K:
                    result = result * 10;
                    break;
                case SHFactorUnits.dK:
                    break;
            }

            return result;
        }

        internal override double TemperaturedKToBrightness(double temperaturedK)
        {
            double tempC = temperaturedK;

            switch (this.SHFactorUnit)
            {
                case SHFactorUnits.C:
                    // This is the exact inverse of the Celsius branch above: 3000 dK becomes 300 −
                    // 273.15 = 26.85 °C.
                    tempC = (tempC * 0.1) - 273.15;
                    break;
                case SHFactorUnits.K:
                    tempC = tempC * 0.1;
                    break;
                case SHFactorUnits.dK:
                    break;
            }

            return C / (Math.Exp(C2 / (A * tempC + B)) - 1);
        }
    }
}
