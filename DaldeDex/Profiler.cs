/*
 * Keeps profiling entry points callable from game code, such as Board's timed sections, while
 * nothing is stored, timed or drawn.
 */
namespace DaldeDex
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// Profiling hooks for uniquely named code blocks. All calls are currently no-ops.
    /// </summary>
    public static class Profiler
    {
        public static void RecordFloat(string id, float data)
        {
        }

        public static void RequestSnapshot(string tag)
        {
        }

        public static void ClearSnapshots()
        {
        }

        public static void InitResources(GraphicsDevice gd, ContentManager content)
        {
        }

        public static void FlushAndDraw(GraphicsDevice gd, GameTime gameTime)
        {
        }

        /// <summary>
        /// A struct, so a using statement on it disposes it without heap allocation or boxing; both
        /// the constructor and Dispose are empty.
        /// </summary>
        public struct TimedBlock : IDisposable
        {
            public TimedBlock(string id)
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
