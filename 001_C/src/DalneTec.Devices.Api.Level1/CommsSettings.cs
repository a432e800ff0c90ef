using System;

namespace DalneTec.Devices.Api.Level1
{
    /// <summary>
    /// How the host reaches a device.
    /// </summary>
    [Serializable]
    public abstract class CommsSettings
    {
        protected CommsSettings(string userDeviceName, bool saveOnChange, string deviceType, string deviceSubType)
        {
            UserDeviceName = userDeviceName;
            SaveOnChange = saveOnChange;
            DeviceType = deviceType;
            DeviceSubType = deviceSubType;
        }

        public string UserDeviceName { get; }
        public bool SaveOnChange { get; }
        public string DeviceType { get; }
        public string DeviceSubType { get; }
        public bool IsDeviceEnable { get; set; }

        /// <summary>
        /// Identifies the connection this device is reached through.
        /// </summary>
        public abstract string GetConnectionIdentity();
    }
}
