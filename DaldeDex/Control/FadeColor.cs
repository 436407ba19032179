/*
 * Fades the subject drawable's ModulationColor from a start color to an end color, blending the
 * two with Color.Lerp weighted by the interpolation's value at time t. When no start color is
 * given, the drawable's color at the first Update that has a subject becomes the start, so the
 * fade continues from whatever color it already had.
 */
using System;
using Microsoft.Xna.Framework;

namespace DaldeDex.Control
{
    public class FadeColor : Action
    {
        public FadeColor(Color startAlpha, Color endAlpha, Interpolation interp)
        {
            m_Start = startAlpha;
            m_End = endAlpha;
            m_Interp = interp;
        }

        public FadeColor(Color startAlpha, Color endAlpha)
        {
            m_Start = startAlpha;
            m_End = endAlpha;
            m_Interp = new Linear();
        }

        public FadeColor(Color endAlpha)
        {
            // A null start means the current ModulationColor is read in Update instead.
            m_Start = null;
            m_End = endAlpha;
            m_Interp = new Linear();
        }

        private void SetModulationColor(Color c)
        {
            Subject.Drawable.ModulationColor = c;
        }

        #region Action Methods

        /// <summary>
        /// nop
        /// </summary>
        public override void Init()
        {
        }

        /// <summary>
        /// Change the modulation color with an interpolation function.
        /// </summary>
        public override void Update(double t)
        {
            if (null != Subject)
            {
                if (null == m_Start)
                {
                    // Captured only once, so later updates blend from this first color even while
                    // ModulationColor keeps changing.
                    m_Start = Subject.Drawable.ModulationColor;
                }
                // The interpolation gives the blend weight: 0 yields the start color, 1 the end
                // color, and 0.5 a color about half-way between them.
                this.SetModulationColor(Color.Lerp((Color)m_Start, m_End, (float)m_Interp.Evaluate(t)));
            }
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
            get { return "FadeColor"; }
        }

        #region Members

        /// <summary>
        /// Nullable so that "not yet known" differs from any real color.
        /// </summary>
        private Color? m_Start;
        private Color m_End;
        Interpolation m_Interp;

        #endregion
    }
}
