/*
 * Lists three alarm parameters: Max is 0, Mean 1 and Min 2.
 */
namespace DalneTec.Common.Enumerations
{
    public enum AlarmParameter
    {
        Max,
        Mean,
        Min,
    }
}
