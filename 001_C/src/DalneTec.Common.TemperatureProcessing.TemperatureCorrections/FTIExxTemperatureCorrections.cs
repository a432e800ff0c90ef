using DalneTec.Common.Enumerations;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    /// <summary>
    /// Base for the FTI-E scale-shape corrections: DL data whose brightness is (raw - offset) / gain,
    /// looked up in a table of 10C steps from the camera's minimum to its maximum.
    /// </summary>
    abstract class FTIExxTemperatureCorrections : ScaleShapeTableBasedTemperatureCorrection
    {
        private const int MasterScaleShapeStepC = 10;

        private readonly double _dlGain;
        private readonly double _dlOffset;

        public override RawDataTypes RawDataType
        {
            get
            {
                return RawDataTypes.DL;
            }
        }

        protected FTIExxTemperatureCorrections(int minTempC, int maxTempC, double dlGain, double dlOffset)
            : base(TemperatureConverter.ConvertCelsiusToDeciKelvin(minTempC),
            TemperatureConverter.ConvertCelsiusToDeciKelvin(maxTempC),
            MasterScaleShapeStepC * 10)
        {
            _dlGain = dlGain;
            _dlOffset = dlOffset;
        }

        internal override double RawToBrightness(int rawValue)
        {
            return (rawValue - _dlOffset) / _dlGain;
        }
    }
}
