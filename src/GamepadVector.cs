/*
 * Converts between a stick's polar form (angle in degrees, strength 0–100) and X/Y offsets of
 * −100..100, with 0° pointing up along +Y and +90° right along +X. Both directions clamp inputs
 * and outputs and round halves away from zero.
 */
using System;

namespace InputStitch
{
    public static class GamepadVector
    {
        /// <summary>
        /// Sine drives X and cosine drives Y because angles are measured from up; e.g. angle 90,
        /// strength 100 gives x=100, y=0.
        /// </summary>
        public static void ToCartesian(int angle, int strength, out int x, out int y)
        {
            angle = Math.Max(-180, Math.Min(180, angle));
            strength = Math.Max(0, Math.Min(100, strength));
            double radians = angle * Math.PI / 180.0;
            x = (int)Math.Round(strength * Math.Sin(radians), MidpointRounding.AwayFromZero);
            y = (int)Math.Round(strength * Math.Cos(radians), MidpointRounding.AwayFromZero);
            x = Math.Max(-100, Math.Min(100, x));
            y = Math.Max(-100, Math.Min(100, y));
        }

        public static void FromCartesian(int x, int y, out int angle, out int strength)
        {
            x = Math.Max(-100, Math.Min(100, x));
            y = Math.Max(-100, Math.Min(100, y));
            if (x == 0 && y == 0)
            {
                angle = 0;
                strength = 0;
                return;
            }
            // Atan2(x, y) takes its arguments swapped so the angle is measured from +Y, matching
            // ToCartesian; x=100, y=100 gives 45° and length 141.4, which is capped to strength
            // 100.
            angle = (int)Math.Round(
                Math.Atan2(x, y) * 180.0 / Math.PI,
                MidpointRounding.AwayFromZero);
            strength = (int)Math.Round(
                Math.Min(100, Math.Sqrt(x * x + y * y)),
                MidpointRounding.AwayFromZero);
        }
    }
}
