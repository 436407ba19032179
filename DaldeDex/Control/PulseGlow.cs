/*
 * Pulses the subject's glow coefficient along a raised cosine between 0 and the clamped maximum,
 * saving the original glow in Init and restoring it in ShutDown. Update always returns true, so
 * the pulse ends only when the queue stops it through a duration or an abort.
 */
using System;
using Microsoft.Xna.Framework;

namespace DaldeDex.Control
{
	/// <summary>
	/// A sinusoidal glow pulsation, which uses the drawables' glowing as pulse function value
	/// </summary>
	public class PulseGlow : Action
	{
		public PulseGlow(double ratePerSecond, double phaseInSeconds, double maxGlow)
		{
			m_Amplitude = MathHelper.Clamp((float)maxGlow, 0f, 1f);
			m_Frequency = ratePerSecond;
			m_Phase = phaseInSeconds;
			m_SecondsElapsed = 0.0;
		}

		#region Members

		private double m_Frequency, m_Phase, m_Amplitude;
		private double m_SecondsElapsed;
		private float m_OriginalGlow;

		#endregion

		#region Overriden Members

		public override void Init()
		{
			m_OriginalGlow = Subject.Drawable.GlowCoefficient;
		}

		public override bool Update(GameTime gameTime)
		{
			// At elapsed 0 and phase 0 the cosine term is 1, inverted to 0, so the glow starts
			// dark and peaks at the amplitude after half a period, such as 0.5 s at 1 per second.
			double functionValue = 0.5 * Math.Cos((2.0 * Math.PI) * m_SecondsElapsed * m_Frequency + (2.0 * Math.PI) * m_Phase) + 0.5;
			functionValue = 1.0 - functionValue;
			functionValue *= m_Amplitude;

			Subject.Drawable.GlowCoefficient = (float)functionValue;

			// Time advances after the write, so the first frame is evaluated at elapsed 0.
			m_SecondsElapsed += gameTime.ElapsedGameTime.TotalSeconds;
			return true;
		}

		public override void ShutDown()
		{
			Subject.Drawable.GlowCoefficient = m_OriginalGlow;
		}

		public override bool RequiresSubject
		{
			get { return true; }
		}

		public override string Name
		{
			get { return "PulseGlow"; }
		}

		#endregion
	}
}
