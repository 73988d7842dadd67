/*
 * Converts degrees to radians by multiplying by π/180, calls Math.Sin or Math.Cos, and narrows the
 * double result to float.
 */
using System;

namespace Util
{
    /// <summary>
    /// Trigonometry on angles in degrees.
    /// </summary>
    static class Math2
    {
        public static float Sin(float degrees)
        {
            return (float)Math.Sin(degrees * Math.PI / 180);
        }

        public static float Cos(float degrees)
        {
            return (float)Math.Cos(degrees * Math.PI / 180);
        }
    }
}
