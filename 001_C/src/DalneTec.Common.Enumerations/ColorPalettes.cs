/*
 * An enum type with no named members; its default value is 0.
 */
namespace DalneTec.Common.Enumerations
{
    public enum ColorPalettes
    {
    }
}
