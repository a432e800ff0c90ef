/*
 * Declares what every device must give the host: identity, comms settings, connection, tags,
 * network settings and saving. The host assigns Name, DeviceConfiguration and TagCreator before
 * use. Derived classes keep the connection state in _connectionStatus, which IsConnected and
 * GetConnectionStatus only read.
 */
using System;
using System.Collections.Generic;
using System.Net;
using DalneTec.Common.Settings;
using DalneTec.Tags;

namespace DalneTec.Devices.Api.Level1
{
    /// <summary>
    /// A device the host drives: found through MEF, given its configuration and tag creator by the host,
    /// publishing its state as tags under its prefix.
    /// </summary>
    public abstract class Device
    {
        /// <summary>
        /// Starts as NotConnected, the enum's 0 value, until a derived class sets it.
        /// </summary>
        protected DeviceLevel1Enumerations.ConnectionStatus _connectionStatus;
        protected string _tagIdPrefix;

        public string Name { get; set; }

        public DeviceConfiguration DeviceConfiguration { get; set; }

        public TagCreator TagCreator { get; set; }

        /// <summary>
        /// Falls back to Name while no prefix is set, so changing Name then changes every tag id.
        /// </summary>
        public virtual string TagIdPrefix => _tagIdPrefix ?? Name;

        public bool IsConnected => _connectionStatus == DeviceLevel1Enumerations.ConnectionStatus.Connected;

        public DeviceLevel1Enumerations.ConnectionStatus GetConnectionStatus() => _connectionStatus;

        /// <summary>
        /// A device with no configuration counts as enabled.
        /// </summary>
        public bool IsDeviceEnabled() => DeviceConfiguration == null || DeviceConfiguration.IsEnabled;

        public abstract IEnumerable<SupportedDevice> SupportedDevices { get; }

        public abstract string GetDeviceType();

        public abstract string GetDeviceSubType();

        public abstract string GetFirmwareVersion();

        public abstract string Tunnel(string password, string command);

        public abstract void SetCommsSettings(CommsSettings commsSettings);

        public abstract Type GetCommsType();

        public abstract CommsSettings CreateCommsSettings(DeviceConfiguration deviceConfiguration);

        public abstract void Connect();

        public abstract void Disconnect();

        public abstract void RegisterAllTags();

        protected abstract IEnumerable<CommsSettings> Discovery();

        public abstract void SetIPAddress(bool isDhcp, IPAddress ipAddress, IPAddress subnetMask);

        public abstract string GetIPAddress();

        public abstract string GetSubnetMask();

        public abstract bool GetDHCP();

        public abstract void SaveSettings();
    }
}
