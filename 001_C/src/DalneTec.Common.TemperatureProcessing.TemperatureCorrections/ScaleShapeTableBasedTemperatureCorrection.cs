using DalneTec.Common.Enumerations;
using System;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    /// <summary>
    /// Table index i stands for temperature TableMindK + i * TableStepdK. Entries must ascend for
    /// the binary search and interpolation to hold.
    /// </summary>
    abstract class ScaleShapeTableBasedTemperatureCorrection : TemperatureCorrection
    {
        protected abstract double[] ScaleshapeTable { get; }

        protected int TableMindK { get; private set; }
        protected int TableMaxdK { get; private set; }
        protected int TableStepdK { get; private set; }

        public ScaleShapeTableBasedTemperatureCorrection(int minTempdK, int maxTempdK, int tableStepdK)
            : base(minTempdK, maxTempdK)
        {
            TableMindK = minTempdK;
            TableMaxdK = maxTempdK;
            TableStepdK = tableStepdK;
        }

        internal override double BrightnessToTemperaturedK(double brightness)
        {
            ///Determine brightness->temperature using a lookup table.
            double temperaturedK = this._minTempdK;         //Return value, populated in specific cases below

            // Without a table, the minimum temperature is returned.
            if (this.ScaleshapeTable == null)
            {
                return temperaturedK;
            }
            // Brightness outside the table clamps to the configured min or max temperature.
            if (this.ScaleshapeTable[0] > brightness)
            {
                //Saturated below table range
                return this._minTempdK;
            }
            if (this.ScaleshapeTable[this.ScaleshapeTable.Length - 1] <= brightness)
            {
                //Saturated above table range
                return this._maxTempdK;
            }

            //If no exact match is found, the next larger element is returned.
            int offset = Array.BinarySearch(this.ScaleshapeTable, brightness);

            //Exact data point match
            if (offset > 0)
            {
                // For example, minimum 2000, step 50 and index 3 give 2150 dK.
                temperaturedK = this.TableMindK + offset * this.TableStepdK;
            }
            //No exact match
            else
            {
                //Bitwise complement operator gives us the first element larger than the given key.
                int upperElement = ~offset;
                int lowerElement = upperElement - 1;

                if (lowerElement < 0)
                {
                    return this._minTempdK;
                }
                if (upperElement >= this.ScaleshapeTable.Length)
                {
                    return this._maxTempdK;
                }

                //Fractional linear interpolation between points based on ratio of distance between brightness and actual values at the table points.
                double lowerBrightness = this.ScaleshapeTable[lowerElement];
                double brightnessSpan = (this.ScaleshapeTable[upperElement] - lowerBrightness);
                // For example, step 50, neighbours 100 and 200, brightness 150 add 25 dK.
                double addedPoints = (this.TableStepdK * (brightness - lowerBrightness) / brightnessSpan);
                // The sum passes through float, keeping only about seven significant digits.
                temperaturedK = (float)(lowerElement * this.TableStepdK + this.TableMindK + addedPoints);
            }

            return temperaturedK;
        }

        internal override double TemperaturedKToBrightness(double temperaturedK)
        {
            // For example, minimum 2000, step 50 and 2175 dK give 3.5: index 3, fraction 0.5.
            temperaturedK -= TableMindK;
            temperaturedK /= TableStepdK;

            int integralPart = (int)Math.Floor(temperaturedK);
            double fractionalPart = temperaturedK - integralPart;

            // Without a table, brightness is 0.
            if (this.ScaleshapeTable == null)
            {
                return 0;
            }
            if (integralPart < 0)
            {
                return this.ScaleshapeTable[0];
            }
            // Clamps at the last entry so that integralPart + 1 stays inside the table.
            if (integralPart >= this.ScaleshapeTable.Length-1)
            {
                return this.ScaleshapeTable[this.ScaleshapeTable.Length-1];
            }

            return this.ScaleshapeTable[integralPart] + ((this.ScaleshapeTable[integralPart + 1] - this.ScaleshapeTable[integralPart]) * fractionalPart);
        }
     }
}
