using System;
using Microsoft.Xna.Framework;

namespace DaldeDex.Control
{
	/// <summary>
	/// A throbbing (pulse, road-roller-forward-jump-back) which effectively does a "little jump" on the entity's scale (recursion capable, but not recursion proof).
	/// </summary>
	public class Throb : Action
	{
		public override void Init()
		{
			// QAction already refuses a null subject, so this only matters if Init is called some
			// other way.
			if(Subject == null)
				return;

			m_PeakTime = 0.5;
			m_ScaleFactor = 1.5f;

			// A default of 0.5 s is set when no duration was given, and the queue then times the
			// action like one given that duration.
			if (m_TotalDuration == null)
				m_TotalDuration = m_RemainingDuration = 0.5;

			m_OriginalScale = Subject.Scale;
			m_PeakScale = m_OriginalScale * m_ScaleFactor;

			m_Actions = new ActionQueue();
			// Rises linearly to 1.5× scale over the first half, then eases back to the scale
			// captured at Init.
			m_Actions.QAction(Subject, new Scale(m_PeakScale, new Linear()), 0.0, m_PeakTime * m_TotalDuration);
			m_Actions.QAction(Subject, new Scale(m_OriginalScale, new PowerCurve(0.75)), m_PeakTime * m_TotalDuration, (1.0 - m_PeakTime) * m_TotalDuration);
		}

		public override bool Update(GameTime gameTime)
		{
			m_Actions.Update(gameTime);
			// True means keep going, so the action lasts while the inner queue still has steps.
			return m_Actions.Count > 0;
		}

		public override void ShutDown()
		{
			if(Subject == null)
				return;
		}

		public override bool RequiresSubject
		{
			get { return true; }
		}

		public override string Name
		{
			get { return "Throb"; }
		}

		#region Members

		private ActionQueue m_Actions;

		private Vector2 m_OriginalScale, m_PeakScale;
		private float m_ScaleFactor;
		private double m_PeakTime;

		#endregion
	}
}
