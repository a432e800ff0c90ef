/*
 * Two scale-shape filters: Standard (0, the default) and Borescope (1).
 */
namespace DalneTec.Common.Enumerations
{
    public enum Ftie1000ScaleShapeFilters
    {
        Standard,
        Borescope,
    }
}
