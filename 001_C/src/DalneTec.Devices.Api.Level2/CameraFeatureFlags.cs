/*
 * Bit flags that combine with |; for example, 3 enables both features.
 */
using System;

namespace DalneTec.Devices.Api.Level2
{
    [Flags]
    public enum CameraFeatureFlags
    {
        None = 0,
        EnableBoroscopeTemperatureCheck = 1,
        EnableOnCameraZoneTiles = 2,
    }
}
