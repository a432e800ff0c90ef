/*
 * Camera kinds numbered from 0 in this order. Recording headers store the number as a ushort, so
 * add new kinds at the end rather than reorder.
 */
namespace DalneTec.Common.Enumerations
{
    public enum Cameras
    {
        ARC,
        ARCBorescope,
        FTIEA,
        NIR,
        NIR656,
        NIR2K,
        SDS640,
        MIR640,
        MIRB640,
        MWIRSDS,
        LWIR640,
        CommonCamera,
        PlaybackDevice,
        BTIH4005,
        LV440,
        LV480,
        lvHD440,
        lvHD480,
    }
}
