/*
 * An empty game state: every lifecycle override does nothing, so it adds no behaviour beyond the
 * GameState base class.
 */
namespace Annecto.CursedBlocks
{
    using DaldeDex;
    using DaldeDex.Control;
    using DaldeDex.Graphics;
    using DaldeDex.Graphics.Particles;
    using Microsoft.Xna.Framework;

    using Color = Microsoft.Xna.Framework.Color;

    internal class DoomState : GameState
    {
        protected override void Init() { }
        protected override void Wake() { }
        protected override void Update(GameTime gameTime) { }
        protected override void Sleep() { }
        protected override void ShutDown() { }
        public override string GetProfilingName() { return "CreditsState"; }
    }
}
