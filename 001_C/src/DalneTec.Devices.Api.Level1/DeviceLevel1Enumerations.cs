/*
 * NotConnected is 0, so status starts unconnected. DeviceCategory supplies
 * DeviceMetaDataAttribute.Category.
 */
namespace DalneTec.Devices.Api.Level1
{
    public static class DeviceLevel1Enumerations
    {
        public enum ConnectionStatus
        {
            NotConnected,
            Connected,
        }

        public enum DeviceCategory
        {
            PlaybackDevice,
        }
    }
}
