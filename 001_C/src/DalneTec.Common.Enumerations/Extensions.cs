/*
 * Maps each Cameras value to a display label.
 */
namespace DalneTec.Common.Enumerations
{
    public static class Extensions
    {

        public static string ToFriendlyString(this Cameras camera)
        {
            // NIR and NIR656 share one label. Any value without its own case falls back to the
            // same label as Cameras.ARC, so an unmatched value cannot be told apart from ARC by
            // its label.
            switch (camera)
            {
                case Cameras.ARC:
                    return "ARC";
                case Cameras.NIR:
                case Cameras.NIR656:
                    return "NIR 656";
                case Cameras.ARCBorescope:
                    return "NIR-Borescope 3XR";
                case Cameras.FTIEA:
                    return "FTI-E";
                case Cameras.SDS640:
                    return "SDS 640";
                case Cameras.CommonCamera:
                    return "All Cameras";
                case Cameras.NIR2K:
                    return "NIR 2K";
                case Cameras.MIR640:
                    return "MWIR 640";
                case Cameras.MIRB640:
                    return "MWIRb 640";
                case Cameras.LWIR640:
                    return "LWIR 640";
                default:
                    return "ARC";
            }
        }
    }
}
