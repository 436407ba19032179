namespace DaldeDex
{
    using System;

    /// <summary>
    /// Interpolation shaping function that starts slowly and speeds up towards the end.
    /// Looks sorta like a smile.
    /// </summary>
    public class SineUp : Interpolation
    {
        public override double Evaluate(double t)
        {
            // At t = 0 gives 0, at t = 0.5 about 0.29, at t = 1 gives 1.
            return Math.Sin((t - 1) * Math.PI / 2) + 1;
        }
    }
}
