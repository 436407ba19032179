using System;
using Microsoft.Xna.Framework;

namespace DaldeDex
{
    public abstract class Action
    {
        /// <summary>
        /// Null means no fixed total duration was given.
        /// </summary>
        internal double? m_TotalDuration;
        internal double m_RemainingDuration;
        /// <summary>
        /// Null means the action has no start delay.
        /// </summary>
        internal double? m_RemainingDelay;

        internal uint m_SubjectId;
        internal bool m_Aborted;

        // Resource allocation and deallocation
        abstract public void Init();
        abstract public void ShutDown();

        // Accessors
        abstract public bool RequiresSubject { get; }
        abstract public String Name { get; }

        // Aborting this action
        public void Abort() { m_Aborted = true; }

        // Update function used by ActionSystem
        // Returns false if the action should be marked as finished, true otherwise
        virtual public bool Update(GameTime gameTime)
        {
            // Returning true here keeps the action running until its duration ends or it is
            // aborted, unless a subclass overrides it.
            return true;
        }

        // Update function used in a timeline

        // t must be in the range [0,1] where 1 corresponds to the end of the duration of this action.
        virtual public void Update(double t)
        {
        }

        protected Action()
        {
            m_SubjectId = 0;
            m_Aborted = false;
        }

        /// <summary>
        /// Resolves the entity by id on every access; a subject id of 0 is the value set before any
        /// subject is assigned.
        /// </summary>
        protected Entity Subject { get { return Entity.Find(m_SubjectId); } }

        public double? TotalDuration    { set { m_TotalDuration = value; } get { return m_TotalDuration; } }
        public double  RemainingDuration{ set { m_RemainingDuration = value; } get { return m_RemainingDuration; } }
        public double? RemainingDelay   { set { m_RemainingDelay = value; } get { return m_RemainingDelay; } }

        public bool Aborted { get { return m_Aborted; } }
        
    }
}
