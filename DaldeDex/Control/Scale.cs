/*
 * Animates a subject's scale from a start vector to a stop vector by passing the update parameter
 * and both endpoints to an interpolation controller each update. Init must run before Update: it
 * fills in a missing start from the subject's current scale and, when a speed was given and no
 * duration is set yet, derives the duration from distance over speed.
 */
using System;
using Microsoft.Xna.Framework;

namespace DaldeDex.Control
{
    public class Scale : Action
    {
        private Nullable<Vector2> m_Start;
        private Vector2 m_Stop;
        private Nullable<double> m_Speed;
        private Interpolation m_Controller;

        public Scale(Vector2 start, Vector2 stop, Interpolation controller)
        {
            m_Start = start;
            m_Stop = stop;

            m_Controller = controller;
        }

        public Scale(Vector2 start, Vector2 stop, double speed, Interpolation controller)
        {
            m_Start = start;
            m_Stop = stop;

            m_Speed = speed;

            m_Controller = controller;
        }

        /// <summary>
        /// Without a start, the start is captured from the subject at Init time, so the animation
        /// begins wherever the subject is when the action starts.
        /// </summary>
        public Scale(Vector2 stop, Interpolation controller)
        {
            m_Stop = stop;

            m_Controller = controller;
        }

        public Scale(Vector2 stop, double speed, Interpolation controller)
        {
            m_Stop = stop;
            m_Speed = speed;
            m_Controller = controller;
        }

        public override void Init()
        {
            // at this point if it's not set, we'll set it to the subject's
            // scale
            if (!m_Start.HasValue)
            {
                m_Start = Subject.Scale;
            }

            // Example: start (1,1) and stop (4,5) give distance (3,4) of length 5; at speed 2 the
            // duration is 2.5. A duration that is already set wins over the speed.
            if (!m_TotalDuration.HasValue && m_Speed.HasValue)
            {
                Vector2 distance = m_Stop - m_Start.Value;
                double totalDistance = distance.Length();

                m_TotalDuration = totalDistance / m_Speed;
            }
        }

        public override void Update(double t)
        {
            using (new Profiler.TimedBlock("Scale.Update"))
            {
                if (Subject != null)
                {
                    // m_Start.Value throws if Init has not run for a constructor that omitted the
                    // start.
                    Subject.Scale = m_Controller.Evaluate(t, m_Start.Value, m_Stop);
                }
            }
        }

        public override void ShutDown()
        {
            // do nothing
        }

        public override bool RequiresSubject
        {
            get
            {
                return true;
            }
        }

        public override string Name
        {
            get
            {
                return "Scale";
            }
        }
    }
}
