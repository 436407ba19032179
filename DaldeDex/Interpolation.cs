/*
 * Easing curves map a parameter t to a weight, and helpers scale that weight into a number range
 * or blend two vectors with it. Curves compose with *, and SineDown rises from 0 at t=0 to 1 at
 * t=1.
 */
using System;
using Microsoft.Xna.Framework;

namespace DaldeDex
{
    public abstract class Interpolation
    {
        public static Interpolation operator *(Interpolation left, Interpolation right)
        {
            // a * b builds Composite(inner: b, outer: a), so the result evaluates a(b(t)),
            // applying the right operand first.
            return new Composite(right, left);
        }

        public double Evaluate(double t, double minVal, double maxVal)
        {
            return (maxVal - minVal) * Evaluate(t) + minVal;
        }

        public Vector2 Evaluate(double t, Vector2 minVec, Vector2 maxVec)
        {
            return Vector2.Lerp(minVec, maxVec, (float)Evaluate(t));
        }

        public abstract double Evaluate(double t);

        public class Composite : Interpolation
        {
            public Composite(Interpolation inner, Interpolation outer)
            {
                m_Inner = inner;
                m_Outer = outer;
            }

            public override double Evaluate(double t)
            {
                return m_Outer.Evaluate(m_Inner.Evaluate(t));
            }

            private Interpolation m_Inner;
            private Interpolation m_Outer;
        }
    }

    public class SineDown : Interpolation
    {
        override public double Evaluate(double t)
        {
            return Math.Sin(t * Math.PI / 2.0);
        }
    }
}
