/*
 * Puts a countdown number over a cursed block and lowers it by one on each Advance; when it
 * reaches zero, the overlay plays a final grow-and-fade animation and the game ends if the block
 * is still cursed. Init must run before Advance or Update, because it creates the number entity
 * and stores the id they look up. Once the end begins, the m_TheEndIsNigh flag freezes both
 * Advance and Update so the final animation runs undisturbed. ShutDown fades the number out, keeps
 * it on the block for half a second and then removes it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using DaldeDex.Graphics.Particles;
using DaldeDex.Logic;

using Microsoft.Xna.Framework;

using Color = Microsoft.Xna.Framework.Color;

namespace Annecto.CursedBlocks
{
    /// <summary>
    /// A 'doom' curse: counts down each turn and ends the game if the block is still cursed when the count reaches zero.
    /// </summary>
    internal class DoomCurse : Curse
    {
        /// <summary>
        /// Id of the text entity created in Init; it stays 0 until Init runs.
        /// </summary>
        private uint m_CountdownEntityId;
        private int m_Countdown;
        private bool m_TheEndIsNigh;

        public DoomCurse(uint blockId)
            : base(blockId)
        {
            // The first Advance shows 15, so the sixteenth Advance reaches zero.
            m_Countdown = 16;
            m_CountdownEntityId = 0;
            m_TheEndIsNigh = false;
        }

        protected override string OverlayTextureDiffuse => "Textures/Blocks/doom";
        protected override string OverlayTextureGlow => "Textures/Blocks/doomglow";

        public override bool SuspendBlockFromBoard => false;

        private void ShakeOminously(double delay)
        {
        }

        public override void Advance(
            InGame inGameState,
            Board board,
            KeyValuePair<Coord, uint>[] boardBlocks)
        {
            // After the flag is set, Advance does nothing, so the count never drops below zero and
            // the final animation is queued only once.
            if (!m_TheEndIsNigh)
            {
                --m_Countdown;
                Entity.Find(m_CountdownEntityId).TextObject.Text = m_Countdown.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // The final sequence: the overlay moves to the origin over 1.5 s, grows and fades
                // out over 3 s with its glow dropping in the last 0.5 s, and the number fades out
                // in 0.5 s.
                if (m_Countdown == 0)
                {
                    m_TheEndIsNigh = true;
                    Actions.QAction(OverlayEntity, new Translate(Vector2.Zero, new PowerCurve(2.0)), 0.0d, 1.5);
                    Actions.QAction(OverlayEntity, new Scale(Vector2.One*15.230769f, new SmoothStep()), delay: 0.0d, duration: 3.0d);
                    Actions.QAction(OverlayEntity, new FadeGlow(0f), delay: 2.5d, duration: 0.5d);
                    Actions.QAction(OverlayEntity, new FadeAlpha(0f), delay: 0.0d, duration: 3.0d);
                    Actions.QAction(m_CountdownEntityId, new FadeText(0f), duration: 0.5d);
                    // The cursed check runs inside the delayed function rather than now, so a
                    // block that loses its curse during the three-second animation does not end
                    // the game.
                    Actions.QFunc(() => { if (Curse.IsCursed(BlockId)) { GameState.Push(new GameOver(inGameState.Players)); } }, 3.0d);
                }
                else
                {
                    ShakeOminously(0.0d);

                    Effect.Fire(
                        "DoomCountDown",
                        BlockEntity,
                        OverlayDrawable.DrawLayer,
                        0f,
                        0.0d,
                        Actions,
                        inGameState.LifeLink);

                    Actions.QFunc(() => { AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/DoomCountdown"); }, delay: null);
                    // A quick pulse to about 1.04 scale, then a return to the resting BLOCK_SCALE
                    // set in Init.
                    Actions.QAction(m_CountdownEntityId, new Scale(1.0384616f * Vector2.One, new Linear()), delay: 0.0d, duration: 0.125d);
                    // This starts at 0.125 s, when the pulse above ends, so the whole bounce lasts
                    // 0.375 s.
                    Actions.QAction(m_CountdownEntityId, new Scale(Gameplay.BLOCK_SCALE * Vector2.One, new Linear()), delay: 0.125d, duration: 0.25d);
                }
            }
        }

        public override void Init()
        {
            base.Init();

            // The overlay starts invisible and fades to full alpha over 1 s, and then its glow
            // rises to 0.25 over the next second.
            OverlayDrawable.Alpha = 0.0f;
           OverlayDrawable.GlowColor = Color.Yellow;
            
            Actions.QAction(OverlayEntity, new FadeAlpha(0f, 1f), duration: 1.0d);
            Actions.QAction(OverlayEntity, new FadeGlow(0f, 0.25f), 1.0d, duration: 1.0d);
            ShakeOminously(1.5d);

            // The number shares the block's position and BLOCK_SCALE; Update keeps the position in
            // step after this.
            Entity numberEntity = Entity.Create();
            numberEntity.Position = BlockEntity.Position;
            numberEntity.Scale = Vector2.One * Gameplay.BLOCK_SCALE;
            numberEntity.Attach(new TextObject());
            numberEntity.TextObject.Text = m_Countdown.ToString(System.Globalization.CultureInfo.InvariantCulture);
            numberEntity.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
            m_CountdownEntityId = numberEntity.Id;
        }

        public override void Update(GameTime gameTime)
        {
            // Once the countdown has ended, neither the base update nor the position sync runs any
            // more.
            if (!m_TheEndIsNigh)
            {
                base.Update(gameTime);
                Entity.Find(m_CountdownEntityId).Position = BlockEntity.Position;
            }
        }

        public override void ShutDown()
        {
            // Fades the text over 0.5 s while SyncPosition keeps it on the block for the same
            // time, then kills the entity at 1.0 s, after both have finished; the base ShutDown
            // runs last.
            Curse.MakeSureThisThingDies(m_CountdownEntityId);
            Actions.QAction(m_CountdownEntityId, new FadeText(0f), duration: 0.5d);
            Actions.QAction(new SyncPosition(BlockId, m_CountdownEntityId), duration: 0.5d);
            Actions.QKill(m_CountdownEntityId, 1.0d);
            base.ShutDown();
        }

        protected override string NoticeMeSound => "Audio/SFX/CastCurseDoom";
    }
}
