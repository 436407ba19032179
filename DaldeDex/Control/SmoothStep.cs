namespace DaldeDex.Control
{
    public class SmoothStep : Interpolation
    {
        /// <summary>
        /// Interpolation that eases in at the beginning and eases out at the end.
        /// </summary>
        public override double Evaluate(double t)
        {
            // Zero slope at both ends; t = 0.25 gives 0.15625.
            return t * t * (3 - 2 * t);
        }
    }
}
