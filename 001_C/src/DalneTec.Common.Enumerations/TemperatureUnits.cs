/*
 * Three temperature units numbered 0 to 2, with C as the default.
 */
namespace DalneTec.Common.Enumerations
{
    public enum TemperatureUnits
    {
        C,
        F,
        K,
    }
}
