using System;
using System.Linq;
using DalneTec.Common.Constant;
using DalneTec.Common.Enumerations;

namespace DalneTec.Common.TemperatureProcessing.TemperatureCorrections
{
    /// <summary>
    /// Converts raw sensor values to deci-kelvin. Subclasses supply the raw-to-brightness and
    /// brightness-to-temperature steps; this class applies emissivity, window, background and ATC
    /// around them in a fixed order.
    /// </summary>
    public abstract class TemperatureCorrection
    {
        protected readonly int _minTempdK;
        protected readonly int _maxTempdK;

        protected double _rawWindowCorrection;
        protected double _rawEmissivity;
        protected double _rawBackgroundTempdK;
        protected bool _rawIsBackgroundCorrected;

        public TemperatureCorrection(int minTempdK, int maxTempdK)
        {
            this._minTempdK = minTempdK;
            this._maxTempdK = maxTempdK;

            // Neutral defaults: with emissivity and window at 1 and background off, the raw-input
            // step leaves brightness unchanged until SetRawInputModifiers is called.
            this.SetRawInputModifiers(1.0, 1.0, false);
        }

        internal virtual AtcDomains ATCDomain
        {
            get
            {
                return AtcDomains.None;
            }
        }

        public float MaxTemperatureC
        {
            get
            {
                return TemperatureConverter.ConvertDeciKelvinToCelsius(this._maxTempdK, false);
            }
        }

        public float MinTemperatureC
        {
            get
            {
                return TemperatureConverter.ConvertDeciKelvinToCelsius(this._minTempdK, false);
            }
        }

        public double RawEmissivity
        {
            get
            {
                return _rawEmissivity;
            }
        }

        public double RawWindowCorrection
        {
            get
            {
                return _rawWindowCorrection;
            }
        }

        public double RawBackgroundTemperaturedK
        {
            get
            {
                return _rawBackgroundTempdK;
            }
        }

        public bool RawIsBackgroundCorrected
        {
            get
            {
                return _rawIsBackgroundCorrected;
            }
        }

        public double RawBackgroundTemperatureC
        {
            get
            {
                return TemperatureConverter.ConvertDeciKelvinToCelsius(this._rawBackgroundTempdK);
            }
        }

        public virtual ushort RawToTemperaturedK(int rawValue, double emissivity, double bgTempdK, BackgroundMode backgroundMode, double cameraTempdK, double windowCorrection = 1.0)
        {
            double brightness;
            double temperaturedK;

            // Raw-domain ATC must run before RawToBrightness, while temperature-domain ATC runs
            // after rounding. ATCDomain holds one value, so a correction uses at most one of them.
            if (ATCDomain == AtcDomains.Raw)
            {
                rawValue = (int)ApplyATC(rawValue, cameraTempdK);
            }

            //Transform results from raw domain to brightness domain independent of emissivity.
            brightness = RawToBrightness(rawValue); 
            switch (this.RawDataType)
            {
                case RawDataTypes.DeciK:
                case RawDataTypes.DeciC:
                    // Re-applies the stored raw modifiers with the same model that
                    // ApplyBackgroundCorrection inverts, so the per-call corrections below start
                    // from the modified brightness.
                    if (this._rawIsBackgroundCorrected)
                    {
                        //If _background correction is enabled in raw mode, first remove __background from cal pixel value
                        //Get brightness of _background and scale it using effective radiance changes: radiance scaling = 1-emissivity*windowCorrection
                        //Cal pixel value gets background post scaling added back into it
                        //Refer to DTS-839 Rev 4 9/25/19 (LWIR temperature_003 processing manual) for derivation and explanation
                        double backgroundBrightness = TemperaturedKToBrightness(this._rawBackgroundTempdK);
                        brightness = brightness * _rawWindowCorrection * _rawEmissivity + _rawWindowCorrection * (1.0 - _rawEmissivity) * backgroundBrightness;
                    }
                    else
                    {
                        brightness = brightness * _rawEmissivity * _rawWindowCorrection;
                    }
                    break;
                case RawDataTypes.DL:
                case RawDataTypes.DeciKNoEmissOrWindow:
                default: //must be DL/DeciKNoEmiss
                    break;
            }            

            //Otherwise, apply the individual background correction function in raw mode.
            switch (backgroundMode)
            {
                case BackgroundMode.Internal:
                    brightness = ApplyBackgroundCorrection(brightness, emissivity, cameraTempdK, windowCorrection);
                    break;
                case BackgroundMode.Comms:
                    brightness = ApplyBackgroundCorrection(brightness, emissivity, bgTempdK, windowCorrection);
                    break;
                case BackgroundMode.Off:
                default:
                    brightness = ApplyEmissivityCorrection(brightness, emissivity, windowCorrection);
                    break;
            }

            // Rounded before any temperature-domain ATC, so ATC always sees whole deci-kelvin
            // values.
            temperaturedK = Math.Round(BrightnessToTemperaturedK(brightness));

            if (ATCDomain == AtcDomains.Temp)
            {
                temperaturedK = ApplyATC(temperaturedK, cameraTempdK);
            }

            return (ushort)temperaturedK;
        }

        internal virtual double ApplyATC(double inputValue, double cameraTempdK)
        {
            return inputValue;
        } 

        public void PopulateLookupTableRawToTemperaturedK(ref ushort[] table, double emissivity, double cameraTempdK, double bgTempdK = 0, BackgroundMode backgroundMode = BackgroundMode.Off)
        {
            // A null table or one of another length is replaced, and the caller sees the new array
            // through ref. Each index is the raw value; window correction stays at its 1.0
            // default.
            if (table == null || table.Length != Constants.B2TLUT_SIZE)
            {
                table = new UInt16[Constants.B2TLUT_SIZE];
            }

            for (int rawValue = 0; rawValue < table.Length; rawValue++)
            {
                table[rawValue] = RawToTemperaturedK(rawValue, emissivity, bgTempdK, backgroundMode, cameraTempdK);
            }
        }

        public void SetRawInputModifiers( double rawEmissivity, double rawWindowCorrection, bool backgroundEnabled, double backgroundTemperaturedK = 0)
        {
            _rawEmissivity = rawEmissivity;
            //Window correction is handled as a percentage by the camera software, but as a fraction by the camera API calls and
            //temperature conversion logic (numerator of fraction and %transmission match).
            //Percentage will always be >5 (at 100% transmission) so that is used to determine the units for correction.
            if (rawWindowCorrection > 5) //Correction >5% on a camera is nonphysical for transmission
            {
                rawWindowCorrection /= 1000; //Convert from %*10 (0-1000) to a fraction
            }
            _rawWindowCorrection = rawWindowCorrection;
            _rawIsBackgroundCorrected = backgroundEnabled;
            _rawBackgroundTempdK = backgroundTemperaturedK;
        }

        //Functions for individual parts of temperature conversion calculations
        internal abstract double RawToBrightness(int rawValue);
        internal virtual double ApplyEmissivityCorrection(double brightness, double emissivity, double windowCorrection)
        {
            // Emissivity or window correction of zero gives an infinite or NaN brightness.
            return brightness / (emissivity * windowCorrection);
        }
        internal virtual double ApplyBackgroundCorrection(double brightness, double emissivity, double bgTempdK, double windowCorrection)
        {
            double backgroundBrightness = TemperaturedKToBrightness(bgTempdK);
            // Inverse of measured = w·e·object + w·(1 − e)·background. With e = 1 the background
            // term drops out and this equals ApplyEmissivityCorrection.
            return (brightness - windowCorrection * (1.0 - emissivity) * backgroundBrightness) / (windowCorrection * emissivity);
        }
        internal abstract double BrightnessToTemperaturedK(double brightness);
        internal abstract double TemperaturedKToBrightness(double temperaturedK);

        public abstract RawDataTypes RawDataType { get; }
    }
}
