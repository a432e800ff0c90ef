/*
 * Converts LWIR640 raw values with the shared Sakuma-Hattori curve, whose coefficients are fitted
 * in Celsius. The raw value is treated as a deci-kelvin temperature, so brightness comes straight
 * from the forward curve.
 */
using DalneTec.Common.Enumerations;
using DalneTec.Common.TemperatureProcessing.TemperatureCorrections;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    class LWIR640TemperatureCorrection : SakumaHattoriBasedTemperatureCorrection
    {
        public override RawDataTypes RawDataType
        {
            get
            {
                // With this type, RawToTemperaturedK skips the raw-mode emissivity, window and
                // background scaling that DeciK inputs get.
                return RawDataTypes.DeciKNoEmissOrWindow;
            }
        }

        //rawValue is brightness
        internal override double RawToBrightness(int rawValue)
        {
            // The raw count is fed to the forward curve as a deci-kelvin temperature.
            return TemperaturedKToBrightness(rawValue);
        }

        public LWIR640TemperatureCorrection(int minTempdK, int maxTempdK, double a, double b, double c, double c2)
            : base(minTempdK, maxTempdK, SHFactorUnits.C, a, b, c, c2)
        {            
        }

    }
}
