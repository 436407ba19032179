/*
 * Keeps a static stack of game states and changes it only through queued push and pop commands,
 * which Run applies before updating the top state. Two queues are swapped on each consume, so
 * commands issued while a batch is applied (for example from Init, Wake or ShutDown) land in the
 * other queue and wait for the next Run. A pop calls ShutDown, kills the state's entity and wakes
 * the state below. A push calls Sleep on the current top and Init on the new one. OnTransition is
 * raised after the stack changes and before that Init or Wake.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace DaldeDex
{
    public abstract class GameState
    {
        private struct Command
        {
            public enum Type
            {
                Push,
                Pop,
            }
            public Type operation;
            /// <summary>
            /// Null for pop commands; only pushes carry a state.
            /// </summary>
            public GameState data;

            public Command(Type op, GameState state)
            {
                operation = op;
                data = state;
            }
        }

        private static Stack<GameState> s_StateStack;
        private static Queue<Command> s_WriteCommandQueue;
        private static Queue<Command> s_ReadCommandQueue;

        static GameState()
        {
            s_StateStack = new Stack<GameState>();
            s_ReadCommandQueue = new Queue<Command>();
            s_WriteCommandQueue = new Queue<Command>();
        }

        private UInt32 m_LifeTreeId;
        public LifeLink LifeLink { get { return DaldeDex.LifeLink.FromId(m_LifeTreeId); } }

        public delegate void TransitionCallback(GameState prev, GameState next, bool pushNotPop);
        public static TransitionCallback OnTransition;

        protected GameState()
        {
            // Each state owns an entity carrying a LifeLink; only its id is kept, and the LifeLink
            // property resolves it afresh on every read. The entity is killed when the state is
            // popped.
            var handle = Entity.Create();
            handle.Attach(new LifeLink());
            m_LifeTreeId = handle.Id;
        }

        public static void Push<TState>() where TState : GameState, new()
        {
            // The state is constructed now, at enqueue time, not when the push is applied.
            s_WriteCommandQueue.Enqueue(new Command(Command.Type.Push, new TState()));
        }

        public static void Push( GameState state )
        {
            s_WriteCommandQueue.Enqueue(new Command(Command.Type.Push, state));
        }

        /// <summary>
        /// Enumerating a Stack goes from top to bottom, so poppedCount is the number of states
        /// above the nearest TState. Example: stack A, B, C from the top, with C a TState, queues
        /// two pops and returns true; a TState on top queues none. If no TState is on the stack, it
        /// returns false and queues nothing; pushes still waiting in the queues are not searched.
        /// </summary>
        public static bool PopTo<TState>() where TState : GameState
        {
            int poppedCount = 0;
            foreach (GameState s in s_StateStack)
            {
                if (s is TState)
                {
                    for (int i = 0; i < poppedCount; ++i)
                    {
                        GameState.Pop();
                    }
                    return true;
                }
                ++poppedCount;
            }

            return false;
        }

        public static void Pop()
        {
            s_WriteCommandQueue.Enqueue(new Command(Command.Type.Pop, null));
        }

        public static GameState Active()
        {
            if (s_StateStack.Count > 0)
            {
                return s_StateStack.Peek();
            }
            return null;
        }

        public static bool CompletelyInactive
        {
            get
            {
                // True only when the stack and both queues are empty, so pending commands count as
                // activity.
                return s_StateStack.Count <= 0 && s_WriteCommandQueue.Count <= 0 && s_ReadCommandQueue.Count <= 0;
            }
        }

        private static void ConsumeCommands()
        {
            // Swapping instead of draining in place sends anything enqueued by the callbacks below
            // to the fresh write queue, so this loop ends even if callbacks keep pushing.
            Queue<Command> temp = s_WriteCommandQueue;
            s_WriteCommandQueue = s_ReadCommandQueue;
            s_ReadCommandQueue = temp;

            while (s_ReadCommandQueue.Count > 0) // exhausts the read queue
            {
                // Read again before each command, since earlier commands in the same batch change
                // the top.
                GameState previousActiveState = GameState.Active();
                Command cmd = s_ReadCommandQueue.Dequeue();

                switch (cmd.operation)
                {
                    case Command.Type.Pop:
                        if (previousActiveState != null) // popping while the stack is empty
                        {
                            previousActiveState.ShutDown();
                            Entity.Kill(previousActiveState.m_LifeTreeId);
                            s_StateStack.Pop();

                            GameState state = GameState.Active();
                            if (OnTransition != null)
                            {
                                OnTransition(previousActiveState, state, false);
                            }
                            if (state != null) // popping the last state off the stack
                            {
                                state.Wake();
                            }
                            break;
                        }
                        break;
                    case Command.Type.Push:
                        if (previousActiveState != null)
                        {
                            previousActiveState.Sleep();
                        }

                        s_StateStack.Push(cmd.data);

                        if (OnTransition != null)
                        {
                            OnTransition(previousActiveState, GameState.Active(), true);
                        }

                        // A pushed state gets Init but no Wake.
                        GameState.Active().Init();
                        break;
                }
            }
        }

        public static void Run(GameTime gameTime)
        {
            using (new Profiler.TimedBlock("GameState.Run"))
            {
                // Consumed first, so the state updated this frame is the top after all pending
                // changes.
                ConsumeCommands();

                GameState state = GameState.Active();
                if (state != null)
                {
                    state.Update(gameTime);
                }
            }
        }

        /// <summary>
        /// Used to reset the state stack back to empty, sans any states that may be in the
        /// queued state modifications.  Note that this will not shutdown and remove any queued
        /// state modifications...so queue this guy up before some queued states and it will
        /// blow them all away.
        /// </summary>
        public static void Clear()
        {
            // Queues one pop per state now on the stack, then applies them at once together with
            // everything already in the write queue, in FIFO order.
            foreach (var state in s_StateStack)
            {
                GameState.Pop();
            }

            GameState.ConsumeCommands();
        }

        /// <summary>
        /// Interface of a game state consists of an init, sleep, wake, and
        /// shutdown functions.
        /// </summary>

        /// <summary>
        /// Init is called immediately after push so no wake is necessary
        /// </summary>
        protected abstract void Init();
        protected abstract void Wake();
        protected abstract void Update(GameTime gameTime);

        /// <summary>
        /// Polls the keyboard on every access, so each read is a new snapshot.
        /// </summary>
        protected KeyboardState KeyboardState { get { return Keyboard.GetState(); } }

        protected abstract void Sleep();
        protected abstract void ShutDown();

        public abstract string GetProfilingName();
        public virtual bool RecordProfilingSpikes() { return true; }
    } // class GameState
} // namespace DaldeDex
