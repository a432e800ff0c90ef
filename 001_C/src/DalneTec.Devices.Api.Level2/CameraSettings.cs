namespace DalneTec.Devices.Api.Level2
{
    /// <summary>
    /// Settings held on the camera itself.
    /// </summary>
    public class CameraSettings
    {
    }
}
