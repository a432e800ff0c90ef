/*
 * Lists five alarm states. Normal is 0, so an unset field reads as Normal.
 */
namespace DalneTec.Common.Enumerations
{
    public enum AlarmStatus
    {
        Normal,
        HighWarning,
        HighAlarm,
        LowWarning,
        LowAlarm,
    }
}
