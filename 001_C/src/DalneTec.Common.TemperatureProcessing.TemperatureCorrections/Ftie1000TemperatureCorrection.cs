/*
 * Abstract DL-based correction over a caller-chosen temperature range, sampled every 100
 * deciKelvin. It rescales raw counts by _dlScale and applies an ambient temperature correction in
 * the Temp domain. That correction shifts the scene temperature in proportion to how far the
 * camera has drifted from its calibration temperature.
 */
using System;
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    internal abstract class Ftie1000TemperatureCorrection : ScaleShapeTableBasedTemperatureCorrection
    {
        private const int MasterScaleShapeStepdK = 100;
        protected double _dlTrim;
        protected double _dlScale;
        protected double _camCalTempC;

        public override RawDataTypes RawDataType
        {
            get
            {
                return RawDataTypes.DL;
            }
        }

        internal override AtcDomains ATCDomain
        {
            get
            {
                return AtcDomains.Temp;
            }
        }

        public Ftie1000TemperatureCorrection(int minTempC, int maxTempC, double camCalTempC)
            : base(TemperatureConverter.ConvertCelsiusToDeciKelvin(minTempC),
            TemperatureConverter.ConvertCelsiusToDeciKelvin(maxTempC),
            MasterScaleShapeStepdK)
        {
            _camCalTempC = camCalTempC;
        }

        /// <summary>
        /// Trace: a scene of 12731 dK (1000 °C) and a camera at 35 °C against a 25 °C calibration
        /// give a 10 °C drift. 950 × 1000^−0.65 / 25 ≈ 0.4264, and dividing by 1.4388E6 / (0.9 ×
        /// 1273²) ≈ 0.9865 gives ≈ 0.4322. The result is 1000 − 4.32 ≈ 995.68 °C, returned as 12688
        /// dK. Scene temperatures at or below 0 °C make Math.Pow return infinity or NaN.
        /// </summary>
        internal override double ApplyATC(double tempdK, double cameraTempdK)
        {
            double tempC = TemperatureConverter.ConvertDeciKelvinToCelsius(tempdK);
            double camTempC = TemperatureConverter.ConvertDeciKelvinToCelsius(cameraTempdK);

            double atcSceneTempC = tempC;
            double tempDiffC = camTempC - _camCalTempC;

            // formula y = a * (x ^ b) where a = 950; b = -0.65
            double numC;
            const double peakNm = 950d;
            numC = peakNm * (Math.Pow(atcSceneTempC, -0.65));


            // division by 25 ADUs
            numC /= 25d;

            // calculate the temperature dependent divisor
            const double cauchy = 1.4388E6;
            double razorPointC = cauchy / (0.9 * (atcSceneTempC + 273)
                                        * (atcSceneTempC + 273));

            double calculatedAtcEstimate = (numC / razorPointC);

            return TemperatureConverter.ConvertCelsiusToDeciKelvin(atcSceneTempC - (tempDiffC * calculatedAtcEstimate));
        }

        /// <summary>
        /// Nothing in this class assigns _dlScale, so it stays 0, and every brightness is 0, unless
        /// a derived class sets it.
        /// </summary>
        internal override double RawToBrightness(int rawValue)
        {
            return rawValue * _dlScale;
        }
    }
}
