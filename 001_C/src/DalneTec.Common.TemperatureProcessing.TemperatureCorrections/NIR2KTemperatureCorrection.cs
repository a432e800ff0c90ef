/*
 * Converts NIR2K and NIR656 digital levels to temperature in a fixed order. RawToTemperaturedK
 * first divides the raw count by an ATC gain that depends on camera temperature. RawToBrightness
 * then applies the linear calibration gain and offset. Finally, the Celsius-unit Sakuma-Hattori
 * curve, using a fixed C2, turns brightness into deci-kelvin.
 */
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    class NIR2KTemperatureCorrection : SakumaHattoriBasedTemperatureCorrection
    {
        private double _calGain;
        private double _calOffset;
        private double _atcGain;
        private double _atcOffset;

        private const double NIR_C2 = 0.014387752;

        public override RawDataTypes RawDataType
        {
            get
            {
                // With DL, the base skips raw-mode emissivity and window scaling.
                return RawDataTypes.DL;     //Algorithmically identical to SDS640
            }
        }

        internal override AtcDomains ATCDomain
        {
            get
            {
                // Reporting Raw makes the base call ApplyATC on the raw count before
                // RawToBrightness, instead of on the finished temperature.
                return AtcDomains.Raw;  //ATC is performed in the raw domain
            }
        }

        public NIR2KTemperatureCorrection(int minTempdK, int maxTempdK, double gain, double offset, double atcGain, double atcOffset, double a, double b, double c)
            : base(minTempdK, maxTempdK, SHFactorUnits.C, a, b, c, NIR_C2)
        {
            _calGain = gain;
            _calOffset = offset;
            _atcGain = atcGain;
            _atcOffset = atcOffset;
        }

        internal override double RawToBrightness(int rawValue)
        {
            return (rawValue * _calGain) + _calOffset;
        }

        internal override double ApplyATC(double rawValue, double cameraTempdK)
        {
            // The gain grows linearly with camera temperature in Celsius, and cameraTempdK is
            // truncated to int before conversion. For example, atcGain 0.01, atcOffset 1 and a
            // camera near 30 °C give a gain of about 1.3, so raw 1300 becomes about 1000.
            double gain = this._atcGain * TemperatureConverter.ConvertDeciKelvinToCelsius((int)cameraTempdK, false) + _atcOffset;
            // The quotient is truncated toward zero here, and the caller truncates it to int
            // again.
            return (int)(rawValue / gain) ;
        }
    }
}
