/*
 * Recording headers keep only whether this is Brightness; any other value reads back as
 * Temperature.
 */
namespace DalneTec.Common.Imaging
{
    public enum FrameDataType
    {
        Brightness,
        Temperature,
        RawCounts,
        Uint8,
    }
}
