/*
 * Comms settings for a file-based playback device, with fixed base arguments and a fixed
 * connection identity.
 */
namespace DalneTec.Devices.Playback.Api
{
    using System;
    using DalneTec.Devices.Api.Level1;

    /// <summary>
    /// The file comms settings.
    /// </summary>
    [Serializable]
    public class FileCommsSettings : CommsSettings
    {
        /// <summary>
        /// Only the device name varies; the base always gets saveOnChange true and the same string
        /// for both remaining arguments.
        /// </summary>
        public FileCommsSettings(string deviceName)
            :base(deviceName,saveOnChange:true,"PlaybackDevice","PlaybackDevice")
        {
        }

        /// <inheritdoc />
        public override String GetConnectionIdentity()
        {
            // Ignores the device name, so every instance returns this identity.
            return "FileBasedDevice";
        }
    }
}
