using System;

using Microsoft.Xna.Framework;

namespace DaldeDex.Control
{
    /// <summary>
    /// A fall in the style of a Quake or Half-Life projectile. The subject is projected over
    /// a trajectory at a constant velocity where the direction of that velocity is a vector from
    /// the starting point of the subject to its destination.
    /// This class supports gravity, but there are caveats with supporting gravity with this code!
    /// I should rename this class to something more appropriate for the physics it uses.
    /// </summary>

    public class Fall : Action
    {
        public Fall(Vector2 toHere, double gravity)
        {
            m_Destination = toHere;

            // Stored as a magnitude. Init sets the sign so that motion along the axis heads toward
            // the destination.
            m_Gravity = Math.Abs(gravity);
        }

        public override void Init()
        {
            m_Start = Subject.Position;
            
            m_Axis = m_Destination - m_Start;

            m_Axis.Normalize();

            m_ProjectedDest = Vector2.Dot(m_Axis, m_Destination);
            m_ProjectedStart = Vector2.Dot(m_Axis, m_Start);

            // Solves d = g*t^2/2 for t along the start-to-destination axis. Example: a distance of
            // 8 with gravity 4 gives sqrt(2*8/4) = 2. A gravity of 0 would divide by zero.
            double durationSquared = (2.0f * (m_ProjectedDest - m_ProjectedStart)) / m_Gravity;

            if (durationSquared < 0)
            {
                m_Gravity = -m_Gravity;
                durationSquared = -durationSquared;
            }

            m_TotalDuration = Math.Sqrt(durationSquared);

            // A subject already at its destination has no axis, and its duration is NaN.
            if (m_TotalDuration <= 0 || double.IsNaN(m_TotalDuration.Value))
            {
                throw new InvalidOperationException();
            }
        }

        public override void Update(double t)
        {
            // Convert the unit range t, to the correct duration

            double seconds = t * m_TotalDuration.Value;
            Subject.Position = m_Start + (0.5f * m_Axis * (float)m_Gravity * (float)(seconds * seconds));
        }

        public override void ShutDown()
        {
            // The subject snaps exactly to the destination, so the numeric error from the curve is
            // removed.
            Subject.Position = m_Destination;
        }

        public override bool RequiresSubject{ get { return true; } }

        public override string Name { get { return "Fall"; } }
        
        // Caculated at Init time, this holds the vector parallel to the trajectory of the fall
        Vector2 m_Axis;
        // The original position
        Vector2 m_Start;
        // The position this action should take the subject to                
        Vector2 m_Destination;
        // The projected value of the starting point (Distance along the trajectory vector)
        float m_ProjectedStart;
        // The projected value of hte destination point
        float m_ProjectedDest;
        // The gravity value. Actually a misnomer.
        double m_Gravity;
    }
}
