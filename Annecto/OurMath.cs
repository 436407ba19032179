/*
 * Float math helpers: trig wrappers casting double results to float, a point on a circle, a
 * clamped step toward a target, and board-cell to world-unit scaling.
 */
using System;
using Microsoft.Xna.Framework;

namespace Annecto
{
    public static class OurMath
    {
        public static float Cos(float t)
        {
            return (float)Math.Cos(t);
        }
        public static float Sin(float t)
        {
            return (float)Math.Sin(t);
        }
        public static Vector2 Circle(float radians, float radius, Vector2 center)
        {
            return radius * new Vector2(Cos(radians), Sin(radians)) + center;
        }
        public static float Approach(float val, float target, float delta)
        {
            // The sign of delta is dropped and the step clamps at target, so Approach(5, 4.5, 1)
            // returns 4.5 while Approach(5, 2, 1) returns 4.
            delta = Math.Abs(delta);

            if (val > target)
            {
                if (val - target < delta)
                    return target;
                return val - delta;
            }

            if (target - val < delta)
                return target;
            return val + delta;
        }
        // Board cells to world units.
        public static Vector3 ToAnnectoUnits(this Vector3 v)
        {
            return v * Gameplay.BLOCK_SCALE;
        }
    }
}
