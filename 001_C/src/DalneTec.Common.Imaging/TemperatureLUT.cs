using System;
using DalneTec.Common.Constant;
using DalneTec.Common.Enumerations;
using TemperatureConverter = DalneTec.Common.TemperatureProcessing.TemperatureConverter;
using DalneTec.Common.TemperatureProcessing.TemperatureCorrections;

namespace DalneTec.Common.Imaging
{
    /// <summary>
    /// This object represents a Temperature Look up Table.  It uses the current 
    /// Correction model to dynamically build a look up table to present to the 
    /// image a Temperature value for the associated Raw value.
    /// The calling code is responsible for ensuring the parameters are valid, otherwise it 
    /// will just throw a cache invalidation for some reason.
    /// </summary>
    public class TemperatureLUT
    {
        /// <summary>
        /// Guards the LUT contents and the cached parameters. UpdateLUT holds it for the whole
        /// rebuild of 65536 entries.
        /// </summary>
        private readonly object _lock = new object();
        private ushort[] _b2tLUT;
        private TemperatureCorrection _correction;
        private double _lutEmissivity;
        private double _lutBgTempC;
        private double _lutCameraTempC;
        private double _baseEmissivity;
        private double _baseWindow;
        private double _baseBgTempC;
        private BackgroundMode _lutBgMode;
        /// <summary>
        /// Returns the live array without taking the lock, so a reader can see a partly rebuilt
        /// table while a rebuild is running.
        /// </summary>
        public ushort[] LUT { get { return _b2tLUT; } }

        public TemperatureCorrection Correction { get { return _correction; } }

        /// <summary>
        /// Builds the table synchronously before returning, calling RawToTemperaturedK once per
        /// entry (65536 calls).
        /// </summary>
        public TemperatureLUT(TemperatureCorrection correction, double emissivity, double backgroundTemperatureC, BackgroundMode backgroundMode, double cameraTemperatureC)
        {
            _correction = correction;
            
            _b2tLUT = new ushort[Constants.B2TLUT_SIZE];

            _lutEmissivity = emissivity;
            _lutBgTempC = backgroundTemperatureC;
            _lutCameraTempC = cameraTemperatureC;
            _lutBgMode = backgroundMode;
            // Snapshots the correction's own values so IsCacheValid can spot changes made directly
            // to the correction object.
            _baseEmissivity = correction.RawEmissivity;
            _baseWindow = correction.RawWindowCorrection;
            _baseBgTempC = correction.RawBackgroundTemperatureC;
            UpdateLUT();
        }

        /// <summary>
        /// If the cache parameters have changed then invalidate (async) the current cache and update with 
        /// the new parameters.
        /// Use this method when you wish to not block the cache during updates, this will not block, but 
        /// will also allow old data to be visible until the cache is updated (often not until the next loop)
        /// </summary>
        public void BeginInvalidateCache(double emissivity, double backgroundTemperatureC, BackgroundMode backgroundMode, double cameraTemperatureC)
        {
            // Checked outside the lock; two callers can both find the cache stale and each start a
            // rebuild.
            if (!IsCacheValid(emissivity, backgroundTemperatureC, backgroundMode, cameraTemperatureC))
            {
                lock (_lock)
                {
                    _lutEmissivity = emissivity;
                    _lutBgTempC = backgroundTemperatureC;
                    _lutCameraTempC = cameraTemperatureC;
                    _lutBgMode = backgroundMode;
                    _baseEmissivity = _correction.RawEmissivity;
                    _baseWindow = _correction.RawWindowCorrection;
                    _baseBgTempC = _correction.RawBackgroundTemperatureC;
                }
                // Rebuilds on the thread pool, and readers keep the old table until it finishes.
                // Each rebuild uses whatever parameters are stored when it gets the lock.
                System.Threading.Tasks.Task.Factory.StartNew(UpdateLUT);
            }
        }

        /// <summary>
        /// If the cache parameters have changed then invalidate (sync) the current cache and update with the new 
        /// parameters.  This will block until the cache is updated, and will return a value if an update 
        /// was required (thus causing the caller to release any locks it has on the cache until it has updated).
        /// </summary>
        /// <returns>true if cache was updated and needs refreshing</returns>
        public bool InvalidateCacheNow(double emissivity, double backgroundTemperatureC, BackgroundMode backgroundMode, double cameraTemperatureC)
        {
            if (!IsCacheValid(emissivity, backgroundTemperatureC, backgroundMode, cameraTemperatureC))
            {
                lock (_lock)
                {
                    _lutEmissivity = emissivity;
                    _lutBgTempC = backgroundTemperatureC;
                    _lutCameraTempC = cameraTemperatureC;
                    _lutBgMode = backgroundMode;
                    _baseEmissivity = _correction.RawEmissivity;
                    _baseWindow = _correction.RawWindowCorrection;
                    _baseBgTempC = _correction.RawBackgroundTemperatureC;
                }
                // Runs on the caller's thread and blocks until all entries are rebuilt.
                UpdateLUT();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Copy the LUT from this object into the given array.  This should only be used during extreme cases as it will 
        /// negate the core caching balance. 
        /// You should strongly consider calling <see cref="BeginInvalidateCache(double, double, BackgroundMode, double)"/> BEFORE
        /// calling this method to refresh the look up table to the current image, even though doing so will cause the cache to
        /// be asynchronously invalidated, but will not cause a delay in copying the older image.
        /// </summary>
        /// <param name="lut">LUT to use for copying the LUT internally</param>
        public void CopyLut(ref ushort[] lut)
        {
            lock (_lock)
            {
                // lut must hold at least 65536 elements (131072 bytes), or BlockCopy throws.
                Buffer.BlockCopy(_b2tLUT, 0, lut, 0, Constants.B2TLUT_SIZE * sizeof(ushort));
            }
        }
        

        public float GetTemperatureC(int rawValue)
        {
            // Entries are deci-kelvin, e.g. 2981 -> 298.1 K -> 24.95 C. rawValue must be 0..65535.
            return _b2tLUT[rawValue] / 10f - 273.15f;
        }

        public ushort GetTemperatureDeciK(int rawValue)
        {
            return _b2tLUT[rawValue];
        }

        /// <summary>
        /// Linear search for the first entry strictly above the temperature, which relies on the
        /// table rising with raw value. If no entry is higher it returns 65536, one past the last
        /// valid index.
        /// </summary>
        public int GetRawFromTemperature(float temperatureC)
        {
            var temperaturedK = TemperatureConverter.ConvertCelsiusToDeciKelvin(temperatureC);
            for (int i = 0; i < _b2tLUT.Length; ++i)
            {
                if (temperaturedK < _b2tLUT[i])
                {
                    return i;
                }
            }

            return _b2tLUT.Length;
        }

        private bool IsCacheValid(double emissivity, double backgroundTemperatureC, BackgroundMode backgroundMode, double cameraTemperatureC)
        {

            // Check the Camera Temperature first, this can have the widest spread,
            // 0.1 will ensure 0.1C fidelity in the image
            if (Math.Abs(cameraTemperatureC - _lutCameraTempC) > 0.1)
            {
                return false;
            }

            // Check the emissivity, not always free floating, but easier than other settings.
            // 0.008 is a reasonable spread to avoid updating frequently.  The value is the max 
            // number to alow.
            const double EMISSIVITY_SPREAD = 0.008;
            // e.g. a LUT built at 0.950 is still used for 0.957 but rebuilt for 0.960.
            if (Math.Abs(emissivity - _lutEmissivity) > EMISSIVITY_SPREAD)
            {
                return false;
            }
            // if the base Emissivity of the correction differs from what we last saw, update 
            const double BASE_EMISSIVITY_SPREAD = 0.001;
            if (Math.Abs(_correction.RawEmissivity - _baseEmissivity) > BASE_EMISSIVITY_SPREAD)
            {
                return false;
            }
            // if the base Window Correction of the correction differs from what we last saw, update
            const double BASE_WINDOW_SPREAD = 0.001;
            if (Math.Abs(_correction.RawWindowCorrection - _baseWindow) > BASE_WINDOW_SPREAD)
            {
                return false;
            }
            // if the base Background Temperature of the correction differs from what we last saw, update
            const double BASE_BG_TEMP_SPREAD = 0.1;
            if (Math.Abs(_correction.RawBackgroundTemperatureC - _baseBgTempC) > BASE_BG_TEMP_SPREAD)
            {
                return false;
            }
            // if the background mode (user, comms, camera, default) changed then update
            if (backgroundMode != _lutBgMode)
            {
                return false;
            }
            // if the background mode id Comms, then check the background temp
            const double BASE_BG_TEMP_COMMS_SPREAD = 0.05;
            // The requested background temperature is compared only in Comms mode; in other modes
            // a change to backgroundTemperatureC alone does not rebuild the table.
            if (backgroundMode == BackgroundMode.Comms)
            {
                if (Math.Abs(backgroundTemperatureC - _lutBgTempC) > BASE_BG_TEMP_COMMS_SPREAD)
                {
                    return false;
                }
            }


            return true;
        }

        private void UpdateLUT()
        {
            // Update the LUT to the current state
            lock (this._lock)
            {
                // Conversions are done once, outside the loop, since they do not depend on the raw
                // value.
                var backgroundTempDeciK = TemperatureConverter.ConvertCelsiusToDeciKelvin(_lutBgTempC);
                double cameraTempDeciK = TemperatureConverter.ConvertCelsiusToDeciKelvin(_lutCameraTempC);
                for (int i = 0; i < Constants.B2TLUT_SIZE; ++i)
                {
                    _b2tLUT[i] = _correction.RawToTemperaturedK(i, _lutEmissivity, backgroundTempDeciK, _lutBgMode, cameraTempDeciK);
                }
            }
        }
    }
}
