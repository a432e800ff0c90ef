using DalneTec.Common.Enumerations;
using DalneTec.Common.TemperatureProcessing.TemperatureCorrections;
using Xunit;

namespace DalneTec.Tests
{
    public class TemperatureCorrectionTests
    {
        [Fact]
        public void ArcLabelGivesArcCorrectionWhoseTablePointsConvertExactly()
        {
            // Label 2 carries gain 0.5 and offset 3000; raw 24569 gives brightness (24569 - 3000) / 0.5 = 43138,
            // the master scale-shape point 39 steps of 10C above -50C: 340C = 6131 dK.
            var correction = TemperatureCorrectionFactory.GetTemperatureCorrectionInstance(Cameras.ARC, "", "81/0.5/3000", 320, 240);

            Assert.IsType<ArcTemperatureCorrection>(correction);
            Assert.Equal(6131, correction.RawToTemperaturedK(24569, 1.0, 0, BackgroundMode.Off, 0));
        }
    }
}
