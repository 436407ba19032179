using System;
using Microsoft.Xna.Framework;

namespace DaldeDex.Control
{
    /// <summary>
    /// Moves the subject from the start to the stop position along the interpolation curve.
    /// </summary>
    public class Translate : Action
    {
        private Nullable<Vector2> m_Start;
        private Vector2 m_Stop;
        private Interpolation m_Controller;

        public Translate(Vector2 start, Vector2 stop, Interpolation controller)
        {
            m_Start = start;
            m_Stop = stop;
            m_Controller = controller;
        }

        public Translate(Vector2 stop, Interpolation controller)
        {
            m_Stop = stop;
            m_Controller = controller;
        }

        public override void Init()
        {

        }

        public override void Update(double t)
        {
			using( new Profiler.TimedBlock( "Translate.Update" ) )
			{
	            if (Subject != null)
	            {
	                // With no start given, the start is taken from the subject's position on the
	                // first update, not when the action is built.
	                if (m_Start == null)
	                    m_Start = Subject.Position;

	                Subject.Position = m_Controller.Evaluate(t, m_Start.Value, m_Stop);
	            }
			}
        }

        public override void ShutDown()
        {

        }

        public override bool RequiresSubject { get { return true; } }

        public override string Name { get { return "Translate"; } }
    }

    /// <summary>
    /// Turns along the shorter arc, at most pi, between the start and target angles.
    /// </summary>
    public class Rotate : Action
    {
        private Nullable<float> m_Start;
        private float m_Stop;
        private Nullable<double> m_Speed;
        private Interpolation m_Controller;

        private bool m_TargetSet;

        public Rotate(float start, float stop, Interpolation controller)
        {
            m_Start = start;
            m_Stop = stop;
            m_Controller = controller;
            m_TargetSet = false;
        }

        public Rotate(float start, float stop, double speed, Interpolation controller)
        {
            m_Start = start;
            m_Stop = stop;
            m_Speed = speed;
            m_Controller = controller;
            m_TargetSet = false;
        }

        public Rotate(float stop, Interpolation controller)
        {
            m_Stop = stop;
            m_Controller = controller;
            m_TargetSet = false;
        }

        public Rotate(float stop, double speed, Interpolation controller)
        {
            m_Stop = stop;
            m_Speed = speed;
            m_Controller = controller;
            m_TargetSet = false;
        }

        public float StartAngle
        {
            get { return m_Start.Value; }
        }

        /// <summary>
        /// The setter stores the stop angle as start plus a wrapped difference within about [-pi,
        /// pi]. For example, start 0 and target 3pi/2 give a stop of -pi/2.
        /// </summary>
        public float TargetAngle
        {
            get { return m_Stop; }
            set
            {
                // Don't alter the original intent of the writer if we simply get a rotation to the opposite dir (see below)
                float rot = value - m_Start.Value;

                // If we've wrapped around the circle somehow, then let's enforce the <= pi invariant!
                if (rot > System.Math.PI || rot < -System.Math.PI)
                    rot = MathHelper.WrapAngle(rot);

                // We only perform the following check if the caller is setting their owned TargetAngle a second time.
                if (m_TargetSet)
                {
                    // Hitting the wall going clockwise or counter-clockwise...it doesn't (usually) matter
                    if (System.Math.Abs(System.Math.Abs(rot) - (float)System.Math.PI) < 0.0001)
                    {
                        // Hell if I know where I'm going. Reverse psychology!
                        // The signs will be opposite if we're going the wrong way. (Our original assumption was an incorrect intent)
                        float d = m_Stop - m_Start.Value;
                        // Once a target has already been set, an exact half-turn keeps the sign of
                        // the earlier difference instead of whichever sign WrapAngle picked.
                        if (System.Math.Sign(rot) != System.Math.Sign(d))
                            // Lo and behold we are going in the wrong direction by PI. Flip our decision.
                            rot *= -1.0f;
                    }

                }

                m_Stop = m_Start.Value + rot;
                m_TargetSet = true;
            }
        }

        /// <summary>
        /// Start must be set before TargetAngle is reassigned, because the setter reads
        /// m_Start.Value.
        /// </summary>
        public override void Init()
        {
            // Initialize the start angle from the subject, if neccessary
            if (m_Start == null)
                m_Start = Subject.Rotation;

            // Normalize the start/stop angles such that they'll always be correctly calculated (see accessors above)
            TargetAngle = m_Stop;

            // Calculate a duration based on the speed, if necessary
            if (m_TotalDuration == null && m_Speed != null)
                m_TotalDuration = Math.Abs(m_Stop - m_Start.Value) / m_Speed;
        }

        public override void Update(double t)
        {
            if (Subject != null)
                Subject.Rotation = (float)m_Controller.Evaluate(t, m_Start.Value, m_Stop);
        }

        public override void ShutDown()
        {
        }

        public override bool RequiresSubject { get { return true; } }

        public override string Name { get { return "Rotate"; } }
    }

    /// <summary>
    /// Unlike Rotate, the angles are not wrapped, so several full turns are possible.
    /// </summary>
    public class LongRotate : Action
    {
        private Nullable<float> m_Start;
        private Nullable<float> m_Stop;
        private Nullable<double> m_Speed;
        private Interpolation m_Controller;

        public LongRotate(float start, float stop, Interpolation controller)
        {
            m_Start = start;
            m_Stop = stop;
            m_Controller = controller;
        }

        public LongRotate(float start, float stop, double speed, Interpolation controller)
        {
            m_Start = start;
            m_Stop = stop;
            m_Speed = speed;
            m_Controller = controller;
        }

        /// <summary>
        /// With only a speed given, Init needs a total duration to be set already, or it throws.
        /// </summary>
        public LongRotate(double speed)
        {
            m_Speed = speed;
            m_Controller = new Linear();
        }

        public LongRotate(float stop, Interpolation controller)
        {
            m_Stop = stop;
            m_Controller = controller;
        }

        public LongRotate(float stop, double speed, Interpolation controller)
        {
            m_Stop = stop;
            m_Speed = speed;
            m_Controller = controller;
        }

        public override void Init()
        {
            // Initialize the start angle from the subject, if neccessary
            if (m_Start == null)
                m_Start = Subject.Rotation;

            // Calculate a duration based on the speed, if necessary
            // If stop is set and total duration is not yet set
            if (m_Stop != null && m_TotalDuration == null && m_Speed != null)
                m_TotalDuration = Math.Abs(m_Stop.Value - m_Start.Value) / m_Speed;
            // otherwise if duration is set but stop is not set (meaning spin in a circle for the specified amount of time)
            else if (m_Stop == null && m_TotalDuration != null && m_Speed != null)
                m_Stop = m_Start.Value + (float)(m_TotalDuration.Value * m_Speed.Value);

            if (m_Stop == null)
                throw new InvalidOperationException("LongRotate action could not compute its final orientation!");
        }

        public override void Update(double t)
        {
            Subject.Rotation = (float)m_Controller.Evaluate(t, m_Start.Value, m_Stop.Value);
        }

        public override void ShutDown()
        {

        }

        public override bool RequiresSubject { get { return true; } }

        public override string Name { get { return "LongRotate"; } }
    }
}
