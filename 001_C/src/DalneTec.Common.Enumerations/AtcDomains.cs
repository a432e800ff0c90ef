/*
 * None is 0 and so the default; Raw is 1 and Temp is 2.
 */
namespace DalneTec.Common.Enumerations
{
    public enum AtcDomains
    {
        None,
        Raw,
        Temp,
    }
}
