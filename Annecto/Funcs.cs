/*
 * Holds colour math helpers. Mod is a floored modulus whose result has the sign of the modulus,
 * and both HSV conversions use it to wrap hue sectors. Hsv2Color maps a hue, saturation and value
 * triple to a Color. Color2Hsv does the reverse, with all three components in 0..1.
 */
namespace Annecto
{
    using System;
    using Microsoft.Xna.Framework;
    
    public static class Funcs
    {
        /// <summary>
        /// Behaves like the modulus operator except that the result will still
        /// fall within [ 0 , modulus )
        /// </summary>
        public static float Mod (this float f, float modulus)
        {
            // Example: (-0.5f).Mod(6) = -0.5 - floor(-0.083) * 6 = -0.5 + 6 = 5.5, where the %
            // operator would give -0.5.
            return f - (float)Math.Floor (f / modulus) * modulus;
        }

        /// <param name="hsv">X = h within [ 0,1 ); Y = s within [ 0,1 ]; Z = v within [ 0,1 ]</param>
        public static Color Hsv2Color (Vector3 hsv)
        {
            float chroma = hsv.Y * hsv.Z;
            // Scales hue to the six colour-wheel sectors; wrapping keeps hue values outside 0..1
            // valid.
            float hh = (hsv.X * 6.0f).Mod (6.0f);
            // Example hsv (0.5, 1, 1): chroma = 1, hh = 3, hh.Mod(2) = 1, so secondComponent = 1 *
            // (1 - 0) = 1, and case 3 gives (0, 1, 1), cyan.
            float secondComponent = chroma * (1.0f - Math.Abs ((hh.Mod (2.0f) - 1.0f)));
            Vector3 withoutRestComponent;

            switch ((int)(hh)) {
            // Reached only if hh does not truncate to 0..5; the result is then a grey of level v -
            // chroma.
            default:
                withoutRestComponent = new Vector3 (0.0f, 0.0f, 0.0f);
                break;
            case 0:
                withoutRestComponent = new Vector3 (chroma, secondComponent, 0.0f);
                break;
            case 1:
                withoutRestComponent = new Vector3 (secondComponent, chroma, 0.0f);
                break;
            case 2:
                withoutRestComponent = new Vector3 (0.0f, chroma, secondComponent);
                break;
            case 3:
                withoutRestComponent = new Vector3 (0.0f, secondComponent, chroma);
                break;
            case 4:
                withoutRestComponent = new Vector3 (secondComponent, 0.0f, chroma);
                break;
            case 5:
                withoutRestComponent = new Vector3 (chroma, 0.0f, secondComponent);
                break;
            }

            // Adding v - chroma to every channel lifts the minimum channel to that level and the
            // maximum to v.
            return new Color (withoutRestComponent + (hsv.Z - chroma) * Vector3.One);
        }

        public static Vector3 Color2Hsv (Color color)
        {
            // Components come out in 0..1, matching the ranges Hsv2Color expects.
            Vector3 c = color.ToVector3 ();
            float maxComponent = MathHelper.Max (c.X, MathHelper.Max (c.Y, c.Z));
            float minComponent = MathHelper.Min (c.X, MathHelper.Min (c.Y, c.Z));
            float chroma = maxComponent - minComponent;

            // Greys, black and white have no hue or saturation; only their value is kept.
            if (Math.Abs (chroma) < 0.0001f)
            {
                return new Vector3 (0.0f, 0.0f, maxComponent);
            }

            float hue;
            // The hue sector depends on which channel is largest. In the red case, Mod wraps
            // negative values to the top of the wheel, so magenta-side reds land near 6 rather
            // than below 0.
            if( maxComponent == c.X )
            {
                hue = ((c.Y - c.Z) / chroma).Mod( 6.0f );
            } else if( maxComponent == c.Y )
            {
                hue = (c.Z - c.X) / chroma + 2.0f;
            }
            else
            {
                hue = (c.X - c.Y) / chroma + 4.0f;
            }

            hue = hue / 6.0f;

            float val = maxComponent;
            // val is never zero here, because chroma is at least 0.0001 and chroma cannot exceed
            // the maximum component. Example: pure blue gives hue 4 / 6 = 0.667, sat 1 and val 1.
            float sat = chroma / val;

            return new Vector3( hue, sat, val );
        }
    }
}
