using System;
using Microsoft.Xna.Framework;

namespace DaldeDex.Control
{
	/// <summary>
	/// Synchronizes position between a master (keeps it's offset) and another slave entity (slave taking the position from the master) each tick.
	/// </summary>
	public class SyncPosition : Action
	{
		/// <summary>
		/// Ids are looked up again every tick, so either entity may be removed while the action is
		/// running.
		/// </summary>
		public SyncPosition(uint masterId, uint slaveId)
		{
			m_MasterId = masterId;
			m_SlaveId = slaveId;
			m_Offset = Vector2.Zero;
		}

		public SyncPosition(uint masterId, uint slaveId, Vector2 offset)
		{
			m_MasterId = masterId;
			m_SlaveId = slaveId;
			m_Offset = offset;
		}

		public SyncPosition(Entity master, Entity slave)
		{
			m_MasterId = master.Id;
			m_SlaveId = slave.Id;
			m_Offset = Vector2.Zero;
		}

		public SyncPosition(Entity master, Entity slave, Vector2 offset)
		{
			m_MasterId = master.Id;
			m_SlaveId = slave.Id;
			m_Offset = offset;
		}

		#region Overriden Members

		public override void Init()
		{
		}

		public override void ShutDown()
		{
		}

		/// <summary>
		/// Runs only for actions queued with a duration; without one the queue calls
		/// Update(GameTime) and this is never reached.
		/// </summary>
		public override void Update(double t)
		{
			// Find target entities, if they still exist...
			Entity slave = Entity.Find(m_SlaveId);
			Entity master = Entity.Find(m_MasterId);

			// ...take the position of the master, and add offset it to the slave
			if (slave != null && master != null) {
				// The slave follows the master with a fixed offset; once either entity is gone the
				// write is skipped but the action keeps going until its duration ends.
				slave.Position = master.Position + m_Offset;
			}
		}

		public override bool RequiresSubject
		{
			get { return false; }
		}

		public override string Name
		{
			get { return "SyncPosition"; }
		}
		#endregion

		#region Members

		private uint m_MasterId;
		private uint m_SlaveId;
		private Vector2 m_Offset;

		#endregion
	}
}
