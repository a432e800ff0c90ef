namespace DalneTec.Devices.Api.Level2
{
    /// <summary>
    /// How a camera integrates successive frames.
    /// </summary>
    public class FrameIntegration
    {
    }
}
