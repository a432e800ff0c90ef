/*
 * Static helpers that convert temperatures between Celsius, Fahrenheit, Kelvin and deciKelvin
 * (kelvin scaled by 10). The isRelative flag treats the value as a temperature difference, so only
 * the scale factor applies and the zero offset is dropped.
 */
using System;
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.TemperatureProcessing
{
    public class TemperatureConverter
    {
        /// <summary>
        /// Converts a temperature between units, rounded to one decimal place
        /// </summary>
        public static double ConvertValue(double temperature, TemperatureUnits fromUnit, TemperatureUnits toUnit, bool isRelative = false)
        {
            // Pairs not handled below, including same-unit conversions, return the input, still
            // rounded.
            double result = temperature;

            switch (fromUnit)
            {
                case TemperatureUnits.C:
                    switch (toUnit)
                    {
                        case TemperatureUnits.F:
                            result = ConvertCelsiusToFahrenheit(temperature, isRelative);
                            break;
                        case TemperatureUnits.K:
                            result = ConvertCelsiusToKelvin(temperature, isRelative);
                            break;
                    }
                    break;
                case TemperatureUnits.F:
                    switch (toUnit)
                    {
                        case TemperatureUnits.C:
                            result = ConvertFahrenheitToCelsius(temperature, isRelative);
                            break;
                        case TemperatureUnits.K:
                            result = ConvertFahrenheitToKelvin(temperature, isRelative);
                            break;
                    }
                    break;
                case TemperatureUnits.K:
                    switch (toUnit)
                    {
                        case TemperatureUnits.F:
                            result = ConvertKelvinToFahrenheit(temperature, isRelative);
                            break;
                        case TemperatureUnits.C:
                            result = ConvertKelvinToCelsius(temperature, isRelative);
                            break;
                    }
                    break;
            }

            // Math.Round(x, 1) rounds midpoints to even. 100 °C to °F gives 212, and a relative 10
            // °C gives 18 °F.
            return Math.Round(result, 1);
        }

        public static double ConvertCelsiusToFahrenheit(double c, bool isRelative = false)
        {
            if (isRelative)
                return 1.8 * c;
            return 1.8 * c + 32d;
        }

        public static double ConvertCelsiusToKelvin(double c, bool isRelative = false)
        {
            if (isRelative)
                return c;
            return c + 273.15;
        }

        /// <summary>
        /// Adds 2731.5 and truncates: 20 °C gives 2931.5, stored as 2931. A call with only one
        /// argument binds to this overload rather than the int one, because C# prefers the
        /// candidate that needs no default argument.
        /// </summary>
        public static ushort ConvertCelsiusToDeciKelvin(double c)
        {
            return (ushort)(10d * c + 2731.5);
        }

        /// <summary>
        /// Relative values are only scaled, so a 1.5 °C difference becomes 15.
        /// </summary>
        public static int ConvertCelsiusToDeciKelvin(double c, bool isRelative = false)
        {
            return (int)(isRelative ? 10d * c : 10d * c + 2731.5);
        }

        public static double ConvertFahrenheitToCelsius(double f, bool isRelative = false)
        {
            if (isRelative)
                return f / 1.8;
            return (f - 32d) / 1.8;
        }

        /// <summary>
        /// A relative 18 °F gives 10 K, because both steps drop their offsets.
        /// </summary>
        public static double ConvertFahrenheitToKelvin(double f, bool isRelative = false)
        {
            return ConvertCelsiusToKelvin(ConvertFahrenheitToCelsius(f, isRelative), isRelative);
        }

        public static double ConvertKelvinToFahrenheit(double k, bool isRelative = false)
        {
            return ConvertCelsiusToFahrenheit(ConvertKelvinToCelsius(k, isRelative), isRelative);
        }

        public static double ConvertKelvinToCelsius(double k, bool isRelative = false)
        {
            if (isRelative)
                return k;
            return k - 273.15;
        }

        /// <summary>
        /// Subtracts 2731 rather than 2731.5, so integer values round-trip through the truncating
        /// conversion above: 2931 gives 20.0 °C, which converts back to 2931.
        /// </summary>
        public static float ConvertDeciKelvinToCelsius(int k, bool isRelative = false)
        {
            if (isRelative)
                return k / 10f;
            return (k - 2731) / 10f;
        }

        public static float ConvertDeciKelvinToCelsius(float k)
        {
            return (k - 2731f) / 10f;
        }

        /// <summary>
        /// Chosen for double arguments, such as the deciKelvin values in the ATC calculation; it
        /// uses the same 2731 offset.
        /// </summary>
        public static double ConvertDeciKelvinToCelsius(double k)
        {
            return (k - 2731d) / 10d;
        }
    }
}
