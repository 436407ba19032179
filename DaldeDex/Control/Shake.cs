/*
 * Rotates an action's subject back and forth as a sine wave around the rotation it had on the
 * first update that found a subject. Game time accumulates across updates, and shutdown puts that
 * starting rotation back.
 */
namespace DaldeDex.Control
{
    using System;
    using Microsoft.Xna.Framework;

    public class Shake : DaldeDex.Action
    {
        private float? m_BaseAngle = null; // Stores the initial subject angle when first applied so that we can shake around that point.

        private float m_AmplitudeInRadians;
        private double m_FrequencyInHz;

        private TimeSpan m_Elapsed;

        public Shake(float amplitudeInRadians, double frequencyInHz)
        {
            m_AmplitudeInRadians = amplitudeInRadians;
            m_FrequencyInHz = frequencyInHz;
            m_Elapsed = TimeSpan.FromSeconds(0);
        }
        
        public override void Init()
        {
            // Do nothing.
        }

        public override bool Update(GameTime gameTime)
        {
            m_Elapsed += gameTime.ElapsedGameTime;
            if (Subject != null)
            {
                if (!m_BaseAngle.HasValue)
                {
                    m_BaseAngle = Subject.Rotation;
                }
                // The offset is amplitude × sin(2π·t·f), so one full swing takes 1/f seconds. For
                // example, 0.1 rad at 2 Hz gives base + 0.1 at t = 0.125 s and base again at t =
                // 0.25 s.
                Subject.Rotation = m_BaseAngle.Value + m_AmplitudeInRadians * (float)Math.Sin(2 * Math.PI * m_Elapsed.TotalSeconds * m_FrequencyInHz);
            }
            return base.Update(gameTime);
        }

        public override void ShutDown()
        {
            // Restore the original angle of the subject.
            if (Subject != null) Subject.Rotation = m_BaseAngle.Value;
        }
        public override bool RequiresSubject { get { return true; } }
        public override string Name { get { return "Shake"; } }
    }
}
