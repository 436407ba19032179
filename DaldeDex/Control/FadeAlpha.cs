/*
 * Fades the subject's drawable alpha from a start value to an end value as the queue's normalized
 * time t runs from 0 to 1, shaping t through an Interpolation that defaults to Linear. Without an
 * explicit start alpha, the current alpha is read on the first update, so the fade begins from
 * whatever value the entity holds once any queue delay has passed.
 */
using System;

namespace DaldeDex.Control
{
	/// <summary>
	/// An action which can do a fade/transition, fading an entity's alpha from a start value to an end value, employing an optional easing.
	/// </summary>
	public class FadeAlpha : Action
	{
		private void SetAlpha(float a)
		{
			Subject.Drawable.Alpha = a;
		}

		public FadeAlpha(float startAlpha, float endAlpha, Interpolation interp)
		{
			m_StartAlpha = startAlpha;
			m_EndAlpha = endAlpha;
			m_Interp = interp;
		}

		public FadeAlpha(float endAlpha, Interpolation interp)
		{
			// Left null so Update captures the drawable's alpha at the moment the fade actually
			// starts.
			m_StartAlpha = null;
			m_EndAlpha = endAlpha;
			m_Interp = interp;
		}

		public FadeAlpha(float startAlpha, float endAlpha)
		{
			m_StartAlpha = startAlpha;
			m_EndAlpha = endAlpha;
			m_Interp = new Linear();
		}

		public FadeAlpha(float endAlpha)
		{
			m_StartAlpha = null;
			m_EndAlpha = endAlpha;
			m_Interp = new Linear();
		}

		#region Overriden Members

		public override void Init()
		{
			return;
		}


		/// <summary>
		/// ActionQueue passes t as 1 - remaining/total, so a 2 s fade with 0.5 s left gives t =
		/// 0.75, and the final call is clamped to exactly 1.
		/// </summary>
		public override void Update(double t)
		{
			using(new Profiler.TimedBlock("FadeAlpha.Update"))
			{
				if (Subject != null) {
					if(m_StartAlpha == null) {
						m_StartAlpha = Subject.Drawable.Alpha;
					}

					SetAlpha((float)m_Interp.Evaluate(
						t,
						m_StartAlpha.Value,
						m_EndAlpha
					));
				}
			}
		}

		public override void ShutDown()
		{
			return;
		}

		public override bool RequiresSubject
		{
			get { return true; }
		}

		public override string Name
		{
			get { return "FadeAlpha"; }
		}

		#endregion

		#region Members

		private float? m_StartAlpha;
		private float m_EndAlpha;
		private Interpolation m_Interp;

		#endregion
	}
}
