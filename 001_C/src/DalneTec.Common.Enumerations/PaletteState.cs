/*
 * One member, ContinousAuto, which is 0 and so the default.
 */
namespace DalneTec.Common.Enumerations
{
    public enum PaletteState
    {
        ContinousAuto,
    }
}
