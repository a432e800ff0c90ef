/*
 * Builds one TagId per CameraDeviceTagId member, named after the member under the given prefix.
 * For example, prefix "Playback1" gives "Playback1.IsConnected".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalneTec.Devices.Api.Level2
{
    public enum CameraDeviceTagId
    {
        IsConnected,
        ConnectionStatus,
        IsDeviceEnabled,
        DeviceType,
        NetworkSettings,
        CameraMaxTemp,
        CameraMinTemp,
        ConstantAmbientTemperature,
        CalibrationDate,
    }

    /// <summary>
    /// The tags every camera publishes, under the camera's tag prefix.
    /// </summary>
    public class CameraDeviceTagConfiguration
    {
        public CameraDeviceTagConfiguration(string tagIdPrefix)
        {
            // A new enum member gets a tag automatically. Renaming a member changes the tag's
            // name, which hosts look up by string.
            CameraDeviceTagIds = Enum.GetValues<CameraDeviceTagId>().ToDictionary(id => id, id => new TagId(tagIdPrefix, id.ToString()));
        }

        public IReadOnlyDictionary<CameraDeviceTagId, TagId> CameraDeviceTagIds { get; }
    }
}
