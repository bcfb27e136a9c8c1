/*
 * Gives each analog condition direction a fixed integer, and names the three places a value can
 * fall against a zone: below, inside or above.
 */
namespace InputStitch
{
    public enum AnalogConditionDirection
    {
        Magnitude = 0,
        PositiveX = 1,
        NegativeX = 2,
        PositiveY = 3,
        NegativeY = 4
    }

    internal enum AnalogZoneMatch
    {
        Below,
        Inside,
        Above
    }
}
