using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace DaldeDex
{
	/// <summary>
	/// An action queue supporting various actions.
	/// </summary>
	public class ActionQueue
	{
		#region Action types

		// Special action: does nothing
		private class Idle : Action
		{
			#region Overriden Members

			public override void Init()
			{
				return;
			}

			public override void ShutDown()
			{
				return;
			}

			public override bool RequiresSubject
			{
				get { return false; }
			}

			public override string Name
			{
				get { return "Idle"; }
			}

			#endregion
		}

		// Special action: composite -> runs other action queues
		private class Composite : Action
		{
			#region Methods

			public Composite(ActionQueue q)
			{
				m_Queue = q;
			}

			#endregion

			#region Members

			private ActionQueue m_Queue;

			#endregion

			#region Overriden Members

			public override void Init()
			{
				return;
			}

			/// <summary>
			/// Ticks the nested queue once per frame and stays alive while it still holds actions,
			/// so an empty inner queue ends this action on its first run.
			/// </summary>
			public override bool Update(GameTime gameTime)
			{
				m_Queue.Update(gameTime);

				return m_Queue.Count > 0;
			}

			public override void ShutDown()
			{
				return;
			}

			public override bool RequiresSubject
			{
				get { return false; }
			}

			public override string Name
			{
				get { return "Composite"; }
			}

			#endregion
		}

		// Special action: kills the subject
		private class Terminate : Action
		{
			#region Overriden Members

			public override void Init()
			{
				return;
			}

			public override bool Update(GameTime gameTime)
			{
				using (new Profiler.TimedBlock("Terminate.Update")) {
					// A subject that has vanished by the time the delay runs out is skipped, and
					// the action still ends.
					if (Subject != null) {
						Entity.Kill(Subject.Id);
					}
					// Perform action as if terminate causes a shutdown
					return false;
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
				get { return "Terminate"; }
			}
			#endregion
		}

		// Special action: synchronizes the queue
		private class Sync : Action
		{
			public Sync(ActionQueue queue)
			{
				m_Queue = queue;
			}

			#region Overriden Members

			public override void Init()
			{
				return;
			}

			public override bool Update(GameTime gameTime)
			{
				// The queue runs from the last index down, so this Sync only finishes once
				// everything queued before it has been removed and it sits at the end.
				if (m_Queue.m_Queue[m_Queue.m_Queue.Count - 1] == this) {
					return false;
				}
				return true;
			}

			public override void ShutDown()
			{
				return;
			}

			public override bool RequiresSubject
			{
				get { return false; }
			}

			public override string Name
			{
				get { return "Sync"; }
			}
			#endregion

			#region Members

			private ActionQueue m_Queue;

			#endregion
		}

		// Special action: arbitrary closure
		private class Arbitrary : Action
		{
			#region Methods

			public Arbitrary(System.Action someClosure)
			{
				m_Closure = someClosure;
			}

			#endregion

			#region Members

			private System.Action m_Closure;

			#endregion

			#region Overriden Members

			public override void Init()
			{
				return;
			}

			public override bool Update(GameTime gameTime)
			{
				using (new Profiler.TimedBlock("Arbitrary.Update")) {
					// The closure runs exactly once, on the first update after its delay, because
					// returning false removes the action at once.
					m_Closure();
					return false;
				}
			}

			public override void ShutDown()
			{
				return;
			}

			public override bool RequiresSubject
			{
				get { return false; }
			}

			public override string Name
			{
				get { return "Arbitrary"; }
			}

			#endregion
		}

		#endregion

		#region Methods

		public ActionQueue()
		{
			m_Queue			= new List<Action>();
			m_ToBeQueued	= new List<Action>();
			m_Processing	= false;
		}

		/// <summary>
		/// Aborts all actions
		/// </summary>
		public void Abort()
		{
			m_Queue.Clear();
			m_ToBeQueued.Clear();
		}

		private void InsertAction(Action action)
		{
			// New actions go in at the front while Update walks from the back, so the list index
			// runs from newest to oldest.
			m_Queue.Insert(0, action);
			action.Init();
		}

		/// <summary>
		/// Queues a generic action, which executes after a delay, for a specified duration
		/// </summary>
		/// <param name="subject">The entity this action will be performed on.</param>
		/// <param name="action">The action that will be performed.</param>
		/// <param name="delay">How long to wait until this action is executed.</param>
		/// <param name="duration">How long will this action last. If empty, it will last until the action returns.</param>
		/// <returns>The queued action.</returns>
		public Action QAction(Entity subject, Action action, double? delay = null, double? duration = null)
		{
			if(action.RequiresSubject && subject == null)
				throw new System.InvalidOperationException("The action you queued requires a 'subject' entity!");

			// Zero stands for "no subject"; only RequiresSubject actions are turned down when
			// there is none.
			action.m_SubjectId = subject == null ? 0 : subject.Id;
			action.m_TotalDuration = duration;
			action.m_RemainingDelay = delay;

			// If the method fields a duration, we have to update, and know the remaining
			// duration, otherwise we simply reset the remaining duration
			if(duration != null) {
				action.m_RemainingDuration = duration.Value;
			} else {
				action.m_RemainingDuration = 0.0;
			}

			// We have to queue, in case we are in an update - else we have a live modification
			// problem if we insert into queue directly
			if (m_Processing) {
				m_ToBeQueued.Add(action);
			} else {
				InsertAction(action);
			}

			// Allow chaining
			return action;
		}

		/// <summary>
		/// Queues a generic action, which executes after a delay, for a specified duration. Red-headed stepchild version.
		/// </summary>
		/// <returns>The queued action.</returns>
		public Action QAction(uint subjectId, Action action, double? delay = null, double? duration = null)
		{
			// If the id no longer resolves, Find's result goes on as the subject, and an action
			// that needs a subject then throws.
			return QAction(Entity.Find(subjectId), action, delay, duration);
		}

		/// <summary>
		/// Queues a generic action, which executes after a delay, for a specified duration. Red-headed stepchild version.
		/// </summary>
		/// <returns>The queued action.</returns>
		public Action QAction(Action action, double? delay = null, double? duration = null)
		{
			return QAction((Entity)null, action, delay, duration);
		}

		/// <summary>
		///  Queues an anonymous method (scary stuff)
		/// </summary>
		/// <returns>The queued action.</returns>
		public Action QFunc(System.Action func, double? delay = null)
		{
			return QAction(new Arbitrary(func), delay, null );
		}

		/// <summary>
		/// Queues a task to destroy an entity
		/// </summary>
		/// <param name="subjectId">The task target.</param>
		/// <param name="delay">The delay for the action.</param>
		/// <returns>The queued action.</returns>
		public Action QKill(uint subjectId, double? delay = null)
		{
			return QAction(subjectId, new Terminate(), delay, null);
		}

		/// <summary>
		/// Queues another queue. Queue queue queue (eh).
		/// </summary>
		/// <param name="actionQueue">The action queue to be queued.</param>
		/// <param name="delay">The delay for the action.</param>
		/// <returns>The queued action.</returns>
		public Action QQ(ActionQueue actionQueue, double? delay = null)
		{
			return QAction(new Composite(actionQueue), delay, null);
		}

		/// <summary>
		/// Queues an idle action (rare, just waits...)
		/// </summary>
		/// <param name="delay">The delay for the action.</param>
		/// <param name="duration">The duration of the idle.</param>
		/// <returns>The queued action.</returns>
		public Action QIdle(double? delay, double duration)
		{
			return QAction(new Idle(), delay, duration);
		}

		/// <summary>
		/// Synchronizes the queue. Acts as a wait barrier until all preceding actions are done.
		/// </summary>
		public Action QSync()
		{
			return QAction(new Sync(this), null, null);
		}

		/// <summary>
		/// Queues a wait, which idles, and then synchronizes.
		/// </summary>
		/// <param name="delay">The delay.</param>
		/// <param name="duration">The duration.</param>
		public void QWait(double? delay, double duration)
		{
			// The Sync keeps everything queued after it from starting until the idle and all
			// earlier actions are done.
			QIdle(delay, duration);
			QSync();
		}

		/// <summary>
		/// Updates the Action queue
		/// </summary>
		/// <param name="gameTime">The current game time</param>
		public void Update(GameTime gameTime)
		{
			using(new Profiler.TimedBlock("AQ.Update"))
			{
				double elapsedGameTimeSec = gameTime.ElapsedGameTime.TotalSeconds;

				// The flag sends QAction calls made during the loop into m_ToBeQueued.
				m_Processing = true;

				// We have to parse in reverse order, as actions are usually queued *in front*
				// of the currently executing one
				using (new Profiler.TimedBlock("Processing"))
				{
					// Oldest to newest: the first queued actions are updated first, and removing
					// at i leaves the lower indices still unvisited.
					// An action that aborts this queue empties it, and the walk ends there.
					for (int i = m_Queue.Count - 1; i >= 0 && i < m_Queue.Count; --i) {

						Action action = m_Queue[i];
					
						using (new Profiler.TimedBlock(action.Name))
						{
							// Check if we have delay left
							if (action.m_RemainingDelay != null && action.m_RemainingDelay > 0.0) {
								// The delay is only counted down, never carried over, so any time
								// past zero in the frame it expires is lost.
								action.m_RemainingDelay -= elapsedGameTimeSec;
							}
							else {

								// Assume success until we find out if we fail (returns false)
								double x = 0.0;
								bool keepRunning = true;

								// Aborted?
								if (action.m_Aborted) {
									keepRunning = false;
								}
								// Do we have a specific duration?
								else if (action.m_TotalDuration.HasValue) {

									// Update local time
									x = 1.0 - action.m_RemainingDuration / action.m_TotalDuration.Value;

									// Have we expired ?
									if (x >= 1.0) {
										// In the frame the time runs out the action still gets a
										// final Update(1.0) before it is shut down.
										keepRunning = false;
										x = 1.0;
									}

									// Update remaining duration
									action.m_RemainingDuration -= elapsedGameTimeSec;

									// First round the per-frame Update
									action.Update(gameTime);

									// Then let it adjust it's alpha according to normalized time value
									action.Update(x);
								}
								else {

									// Update and check if we succeed
									keepRunning = action.Update(gameTime);
								}

								// Shut the action down on unsuccessful result
								if (keepRunning == false) {
									action.ShutDown();
									if (m_Queue.Count > 0)
										m_Queue.RemoveAt(i);
								}
							}
						}

						// Check if it's a sync
						using (new Profiler.TimedBlock("SyncCheck"))
						{
							// A Sync stops the walk, so newer actions in front of it get no update
							// and their delays do not run this frame.
							if (action.GetType() == typeof(Sync))
								break;
						}
					}
				}
				// No need to process anymore
				m_Processing = false;

				// Insert newly queued actions
				using (new Profiler.TimedBlock("Inserting"))
				{
					// Pending actions are inserted in queuing order, each going to the front, and
					// Init runs on each one as it goes in.
					foreach (Action action in m_ToBeQueued)
					{
						InsertAction(action);
					}
				}
				using (new Profiler.TimedBlock("Clearing"))
				{
					m_ToBeQueued.Clear();
				}
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// The count of actions in this action queue
		/// </summary>
		public int Count
		{
			get { return m_Queue.Count; }
		}

		#endregion

		#region Members

		private List<Action> m_Queue;
		private List<Action> m_ToBeQueued;
		private bool m_Processing;

		#endregion
	}

	/// <summary>
	/// A restricted action queue proxy class represents a limited way of using action queues
	/// </summary>
	public struct RestrictedActionQueueProxy
	{
		#region Methods

		public RestrictedActionQueueProxy(ActionQueue queue)
		{
			// Wraps the same queue, so actions added through the proxy share its order and Count.
			m_Queue = queue;
		}

		/// <summary>
		/// Queues a generic action, which executes after a delay, for a specified duration
		/// </summary>
		/// <param name="subject">The entity this action will be performed on.</param>
		/// <param name="action">The action that will be performed.</param>
		/// <param name="delay">How long to wait until this action is executed.</param>
		/// <param name="duration">How long will this action last. If empty, it will last until the action returns.</param>
		/// <returns>The queued action.</returns>
		public Action QAction(Entity subject, Action action, double? delay = null, double? duration = null)
		{
			return m_Queue.QAction(subject, action, delay, duration);
		}

		/// <summary>
		/// Queues a generic action, which executes after a delay, for a specified duration
		/// </summary>
		/// <param name="subjectId">The entity that should be the action's subject.</param>
		/// <param name="action">The action that will be performed.</param>
		/// <param name="delay">How long to wait until this action is executed.</param>
		/// <param name="duration">How long will this action last. If empty, it will last until the action returns.</param>
		/// <returns>The queued action.</returns>
		public Action QAction(uint subjectId, Action action, double? delay = null, double? duration = null)
		{
			return m_Queue.QAction(subjectId, action, delay, duration);
		}

		/// <summary>
		/// Queues a generic action with no specific subject, which executes after a delay, for a specified duration
		/// </summary>
		/// <param name="action">The action that will be performed.</param>
		/// <param name="delay">How long to wait until this action is executed.</param>
		/// <param name="duration">How long will this action last. If empty, it will last until the action returns.</param>
		/// <returns>The queued action.</returns>
		public Action QAction(Action action, double? delay = null, double? duration = null)
		{
			return m_Queue.QAction(action, delay, duration);
		}

		/// <summary>
		/// Queues an anonymous method (scary stuff)
		/// </summary>
		/// <returns>The queued action.</returns>
		public Action QFunc(System.Action func, double? delay = null)
		{
			return m_Queue.QFunc(func, delay);
		}

		/// <summary>
		/// Queues another queue. Queue queue queue (eh).
		/// </summary>
		/// <param name="actionQueue">The action queue to be queued.</param>
		/// <param name="delay">The delay for the action.</param>
		/// <returns>The queued action.</returns>
		public Action QQ(ActionQueue actionQueue, double? delay = null)
		{
			return m_Queue.QQ(actionQueue, delay);
		}

		/// <summary>
		/// Queues an idle action (rare, just waits...)
		/// </summary>
		/// <param name="delay">The delay for the action.</param>
		/// <param name="duration">The duration of the idle.</param>
		/// <returns>The queued action.</returns>
		public Action QIdle(double? delay, double duration)
		{
			return m_Queue.QIdle(delay, duration);
		}

		/// <summary>
		/// Queues a task to destroy an entity
		/// </summary>
		/// <param name="subjectId">The task target.</param>
		/// <param name="delay">The delay for the action.</param>
		/// <returns>The queued action.</returns>
		public Action QKill(uint subjectId, double? delay = null)
		{
			return m_Queue.QKill(subjectId, delay);
		}

		#endregion

		#region Properties

		/// <summary>
		/// The count of actions in this action queue
		/// </summary>
		public int Count
		{
			get { return m_Queue.Count; }
		}

		#endregion

		#region Members

		private ActionQueue m_Queue;

		#endregion
	}
}
