/*
 * Converts raw DL counts to brightness with a linear gain and offset. It gives the scale-shape
 * base class a fixed table of 111 values covering −50 °C to 1050 °C in 10 °C steps.
 */
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    internal class ArcTemperatureCorrection : ScaleShapeTableBasedTemperatureCorrection
    {
        /// <summary>
        /// The table covers this range inclusively: (1050 − (−50)) / 10 + 1 = 111 steps, which
        /// matches the 111 values in MasterScaleShape. Changing any of these three constants means
        /// resizing the table to match.
        /// </summary>
        private const int MasterScaleShapeMinC = -50;
        private const int MasterScaleShapeMaxC = 1050;
        private const int MasterScaleShapeStepC = 10;

        public override RawDataTypes RawDataType
        {
            get
            {
                return RawDataTypes.DL;
            }
        }

        private double _dlGain;
        private double _dlOffset;

        /// <summary>
        /// The limits reach the base class in deciKelvin. −50 °C becomes 10 × −50 + 2731.5 =
        /// 2231.5, truncated to 2231, and 1050 °C becomes 13231. The 10 °C step is passed as 100
        /// deciKelvin.
        /// </summary>
        public ArcTemperatureCorrection(double dlGain, double dlOffset)
            : base(TemperatureConverter.ConvertCelsiusToDeciKelvin(MasterScaleShapeMinC),
            TemperatureConverter.ConvertCelsiusToDeciKelvin(MasterScaleShapeMaxC),
            MasterScaleShapeStepC * 10)
        {
            _dlGain = dlGain;
            _dlOffset = dlOffset;
        }

        /// <summary>
        /// Master scale shape table
        /// </summary>
        protected override double[] ScaleshapeTable { get { return MasterScaleShape; } }

        /// <summary>
        /// Inverts the linear DL model: with gain 2 and offset 100, a raw count of 500 gives (500 −
        /// 100) / 2 = 200. A gain of 0 yields infinity or NaN from the double division rather than
        /// an exception.
        /// </summary>
        internal override double RawToBrightness(int rawValue)
        {
            return (rawValue - _dlOffset) / _dlGain;
        }

        /// <summary>
        /// One value per 10 °C step, rising steadily from the −50 °C entry to the 1050 °C entry.
        /// </summary>
        private static readonly double[] MasterScaleShape = {717.4400024414062, 925.0150146484375, 1170.2900390625, 1455.89501953125, 1784.1600341796875, 2157.1298828125, 2576.550048828125
                        , 3043.885009765625, 3560.31005859375, 4126.75, 4743.884765625, 5412.14990234375, 6131.85009765625, 6903.0498046875, 7725.64990234375, 8599.349609375, 9523.900390625, 10498.7998046875
                        , 11523.5, 12597.349609375, 13719.7001953125, 14889.7001953125, 16106.650390625, 17369.75, 18678.05078125, 20030.69921875, 21426.900390625, 22865.69921875, 24346.19921875
                        , 25867.5, 27428.80078125, 29029.150390625, 30667.75, 32343.650390625, 34056.1015625, 35804.25, 37587.30078125, 39404.44921875, 41254.94921875, 43138, 45052.94921875
                        , 46999, 48975.44921875, 50981.5, 53017, 55081, 57172.5, 59291, 61436.5, 63608, 65805, 68026.5, 70273, 72543, 74836.5, 77153, 79491.5, 81852.5, 84234.5, 86638
                        , 89061.5, 91506, 93969.5, 96453, 98955.5, 101476.5, 104015.5, 106573, 109147.5, 111740, 114348.5, 116974.5, 119616, 122274, 124947.5, 127636.5, 130340.5, 133059.5
                        , 135792.5, 138540.5, 141302, 144077.5, 146866.5, 149669, 152484.5, 155312.5, 158153.5, 161006.5, 163871.5, 166749, 169638, 172538.5, 175450.5, 178373.5, 181307.5
                        , 184252.5, 187207.5, 190173.5, 193149.5, 196135.5, 199131.5, 202137.5, 205152.5, 208177.5, 211211.5, 214254.5, 217306.5, 220367.5, 223437, 226515.5, 229602
        };
    }
}
