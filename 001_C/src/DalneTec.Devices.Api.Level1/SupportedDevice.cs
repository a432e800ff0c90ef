namespace DalneTec.Devices.Api.Level1
{
    /// <summary>
    /// A kind of device that a device plug-in can drive.
    /// </summary>
    public record SupportedDevice(DeviceLevel1Enumerations.DeviceCategory Category, string DeviceType, string DeviceSubType, string DisplayName);
}
