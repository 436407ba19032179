/*
 * Moves the subject drawable's GlowCoefficient from a start value to an end value, asking the
 * interpolation for the value at time t. Without a start value, the drawable's current glow is
 * read on the first Update that has a subject. Until then, Update does nothing.
 */
using System;

namespace DaldeDex.Control
{
    public class FadeGlow : Action
    {
        public FadeGlow(float startGlow, float endGlow, Interpolation interp)
        {
            m_StartGlowValue = startGlow;
            m_EndGlowValue = endGlow;
            m_Interp = interp;
        }

        public FadeGlow(float startGlow, float endGlow)
        {
            m_StartGlowValue = startGlow;
            m_EndGlowValue = endGlow;
            m_Interp = new Linear();
        }

        public FadeGlow(float endGlow)
        {
            // Null start makes Update take the drawable's current glow as the starting point.
            m_StartGlowValue = null;
            m_EndGlowValue = endGlow;
            m_Interp = new Linear();
        }

        private void SetGlowValue(float glowValue)
        {
            // Update can reach here with no subject once a start value is known, so the check is
            // repeated.
            if (null != Subject)
            {
                Subject.Drawable.GlowCoefficient = glowValue;
            }
        }

        #region Action Methods

        /// <summary>
        /// nop
        /// </summary>
        public override void Init()
        {
        }

        /// <summary>
        /// Change glow value with an interpolation function.
        /// </summary>
        public override void Update(double t)
        {
            if (null == m_StartGlowValue)
            {
                if (Subject != null)
                {
                    // Read once; every later update interpolates from this stored value.
                    m_StartGlowValue = Subject.Drawable.GlowCoefficient;
                }
                else
                {
                    // Nothing is captured or written, so a later Update with a subject still picks
                    // up its current glow.
                    return;
                }
            }
            // This overload maps t straight onto the start-to-end range, in double, and the result
            // is narrowed to float for the drawable.
            float interpolatedY = (float)m_Interp.Evaluate(t, (double)m_StartGlowValue, (double)m_EndGlowValue);
            this.SetGlowValue(interpolatedY);
        }

        /// <summary>
        /// nop
        /// </summary>
        public override void ShutDown()
        {
        }

        /// <summary>
        /// If set to true, this action will work with an actor.
        /// </summary>
        public override bool RequiresSubject
        {
            get { return true; }
        }

        #endregion

        public override string Name
        {
            get { return "FadeGlow"; }
        }

        #region Members

        /// <summary>
        /// Nullable so that a missing start value can be told apart from a glow of zero.
        /// </summary>
        float? m_StartGlowValue;
        float m_EndGlowValue;
        Interpolation m_Interp;

        #endregion
    }
}
