using System;

namespace DaldeDex.Control
{
	/// <summary>
	/// A very "handy" interpolation, which interpolates with the generator t^exponent
	/// </summary>
	public class PowerCurve : Interpolation
	{
		public PowerCurve(double exponent)
		{
			m_Exponent = exponent;
		}

		#region Overriden Members

		public override double Evaluate(double t)
		{
			// t is expected in 0..1, where t^p keeps both ends fixed, e.g. exponent 0.75 at t =
			// 0.5 gives about 0.59.
			return System.Math.Pow(t, m_Exponent);
		}

		#endregion

		#region Members

		private double m_Exponent;

		#endregion
	}
}
