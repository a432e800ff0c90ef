/*
 * Declares no named members, so every value is a cast number.
 */
namespace DalneTec.Common.Enumerations
{
    public enum IPMode
    {
    }
}
