/*
 * Recording headers hold these as ushort numbers, so their order must stay fixed.
 */
namespace DalneTec.Common.Enumerations
{
    public enum BackgroundMode
    {
        Off,
        Internal,
        Comms,
        AmbientTemperature,
    }
}
