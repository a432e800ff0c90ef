/*
 * Four raw data encodings numbered 0 to 3; FTI-E corrections report DL.
 */
namespace DalneTec.Common.Enumerations
{
    public enum RawDataTypes
    {
        DeciK,
        DeciC,
        DL,
        DeciKNoEmissOrWindow,
    }
}
