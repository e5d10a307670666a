/*
 * Two drawing directions; without explicit values, CW is 0 and CCW is 1.
 */
namespace nanoRoverMath
{
    public enum DrawDirectionEnum
    {
        CW,
        CCW
    }
}
