namespace DaldeDex
{
    /// <summary>
    /// Interpolation shaping function that adheres to the shape of curve /.
    /// </summary>
    public class Linear : Interpolation
    {
        /// <summary>
        /// Output equals input, so t = 0.3 gives 0.3.
        /// </summary>
        public override double Evaluate(double t)
        {
            return t;
        }
    }
}
