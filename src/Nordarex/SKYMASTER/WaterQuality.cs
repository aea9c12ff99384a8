/*
 * Orders water quality levels numerically, Low 0 through High 2.
 */
namespace Nordarex.SKYMASTER
{
    public enum WaterQuality
    {
        High = 2,
        Medium = 1,
        Low = 0,
    }
}
