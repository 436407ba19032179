/*
 * Fades the alpha of the subject's text object rather than its drawable, between a start and an
 * end value, using the normalized time supplied by the queue and an Interpolation that defaults to
 * Linear. If no start alpha is given, it is taken from the text object on the first update, after
 * any queue delay.
 */
using System;

namespace DaldeDex.Control
{
	/// <summary>
	/// An action which can do a fade/transition, fading an entity's text alpha from a start value to an end value, employing an optional easing.
	/// </summary>
	public class FadeText : Action
	{
		private void SetAlpha(float a)
		{
			Subject.TextObject.Alpha = a;
		}

		public FadeText(float startAlpha, float endAlpha, Interpolation interp)
		{
			m_StartAlpha = startAlpha;
			m_EndAlpha = endAlpha;
			m_Interp = interp;
		}

		public FadeText(float endAlpha, Interpolation interp)
		{
			// Null start means the text's current alpha is sampled lazily in Update.
			m_StartAlpha = null;
			m_EndAlpha = endAlpha;
			m_Interp = interp;
		}

		public FadeText(float startAlpha, float endAlpha)
		{
			m_StartAlpha = startAlpha;
			m_EndAlpha = endAlpha;
			m_Interp = new Linear();
		}

		public FadeText(float endAlpha)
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
		/// Reached from ActionQueue with normalized time only when the action was queued with a
		/// duration; t = 1 - remaining/total, clamped to 1 on the last frame.
		/// </summary>
		public override void Update(double t)
		{
			using(new Profiler.TimedBlock("FadeText.Update"))
			{
				if (Subject != null) {
					if(m_StartAlpha == null) {
						m_StartAlpha = Subject.TextObject.Alpha;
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
			get { return "FadeText"; }
		}

		#endregion

		#region Members

		private float? m_StartAlpha;
		private float m_EndAlpha;
		private Interpolation m_Interp;

		#endregion
	}
}
