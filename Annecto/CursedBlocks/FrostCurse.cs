/*
 * A frost curse that spreads. A source frost grows its radius on each Advance and freezes every
 * board block in range whose line to the source is not intersected by Shielded. Each frozen block
 * gets a non-source FrostCurse that fades in after 1.5 s. Frozen blocks are lifted off the board,
 * disease curses are replaced, and any other curse blocks the spread. A static count of frost
 * curses pushes GameOver when it equals the number of board cells.
 */
#region Using Statements
using System;
using DaldeDex;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework;
using DaldeDex.Control;
using System.Collections.Generic;
using DaldeDex.Logic;
#endregion

namespace Annecto.CursedBlocks
{
    class FrostCurse : Curse
    {
        /// <summary>
        /// Only source frosts spread and carry a light, and they glow brighter (0.85 against 0.5).
        /// </summary>
        private bool m_IsSource;

        // Radius is measured in block units
        private float m_Radius;

        /// <summary>
        /// Shared across all instances: each constructor increments it and ShutDown decrements it.
        /// </summary>
        private static int frostCount = 0;

        /// <summary>
        /// Seconds before the overlay starts fading in; 0 for the public constructor and 1.5 for
        /// frost created by spreading.
        /// </summary>
        private double m_FadeInDelay = 0.0;

        public FrostCurse(uint blockId) : base(blockId)
        {
            m_IsSource = true;
            m_Radius = 0.5f;
            m_FadeInDelay = 0.0f;
            frostCount++;
        }

        private FrostCurse(uint blockId, bool isSource, double fadeInDelay) : base(blockId)
        {
            m_IsSource = isSource;
            m_Radius = 0.5f;
            m_FadeInDelay = fadeInDelay;
            frostCount++;
        }

        protected override string OverlayTextureDiffuse { get { return "Textures/Blocks/iced"; } }
        protected override string OverlayTextureGlow { get { return "Textures/Blocks/Glow map4"; } }

        /// <summary>
        /// Tints the block 10% toward blue and starts the overlay invisible. Alpha rises over 1 s
        /// after the delay, then glow rises over the next second. For spread frost, alpha runs from
        /// 1.5 to 2.5 s and glow from 2.5 to 3.5 s.
        /// </summary>
        public override void Init()
        {
            base.Init();
            BlockEntity.Drawable.ModulationColor = Color.Lerp(BlockEntity.Drawable.ModulationColor, Color.Blue, 0.1f);
            OverlayDrawable.GlowColor = Color.LightBlue;

            float glow = (m_IsSource ? 0.85f : 0.5f);
            OverlayDrawable.Alpha = 0.0f;
            Actions.QAction(OverlayEntity, new FadeAlpha(0.0f, 1.0f), m_FadeInDelay, 1.0);
            Actions.QAction(OverlayEntity, new FadeGlow(0.0f, glow), m_FadeInDelay + 1.0, 1.0);

            if (m_IsSource)
            {
                OverlayEntity.Attach(new LightObject());
                OverlayEntity.LightObject.Z = 8.0f;
                OverlayEntity.LightObject.Attenuation = 0.2f;
                OverlayEntity.LightObject.TextureName = "Textures/Misc/soft_circle";
            }
        }

        /// <summary>
        /// The radius starts at 0.5 blocks and grows by 1/16 per call, so the source covers 1 block
        /// after eight calls. The comparison uses squared distances, which avoids square roots.
        /// </summary>
        public override void Advance(InGame inGameState, Board board, KeyValuePair<Coord, UInt32>[] boardBlocks)
        {
            if (!m_IsSource)
                return;

            m_Radius += 0.0625f;
            // Converts block units to world units at BLOCK_SCALE (9/13) per block; after one turn
            // the radius is 0.5625 blocks, about 0.389 world units.
            float blockRadius = m_Radius * Gameplay.BLOCK_SCALE;
            float blockRadiusSq = blockRadius * blockRadius;

            // The overlay's position is used because SyncOverlay keeps it on the source block.
            Vector2 ourPos = OverlayEntity.Position;
            bool didFreeze = false;
            foreach (KeyValuePair<Coord, UInt32> pair in boardBlocks)
            {
                UInt32 blockId = pair.Value;
                Vector2 blockPos = Gameplay.BlockToWorld(pair.Key);                
                if ((blockPos - ourPos).LengthSquared() <= blockRadiusSq && !Shielded.IntersectLineSegment(blockPos, ourPos))
                {
                    Curse blockCurse = Curse.Find(blockId);

                    // Frost replaces disease on a block; any other curse keeps it out.
                    if (blockCurse != null)
                    {
                        // The check is on the exact type, so only DiseaseCurse is replaced; a
                        // block already frozen hits the continue and is not frozen again.
                        var blockCurseType = blockCurse.GetType();
                        if (typeof(DiseaseCurse) == blockCurseType)
                        {
                            // Passes -1 as the player index; any reinsertion of a suspended
                            // diseased block happens before frost is added.
                            Curse.Remove(blockCurse, board, inGameState, -1);
                        }
                        else
                        {
                            continue;
                        }
                    }

                    AnnectoGame.TheGame.Audio.PlaySoundOnceThisFrame("Audio/SFX/FrostSpread");

                    FrostCurse curse = new FrostCurse(blockId, false, 1.5);

                    // With AddFlags.None, the block must still be the one at its grid position,
                    // and no notice sound or OnAdd follows.
                    Curse.Add(blockId, curse, board, AddFlags.None);
                    didFreeze = true;

                    // Checked after every freeze; the game ends when the live frost count equals
                    // BOARD_DIM squared.
                    if (frostCount == Gameplay.BOARD_DIM * Gameplay.BOARD_DIM)
                        GameState.Push(new GameOver(inGameState.Players));
                }
            }

            // At most one ring effect per Advance, however many blocks froze.
            if (didFreeze)
            {
                Entity waveFx = Entity.Create();
                inGameState.LifeLink.AddChild(waveFx);
                waveFx.Attach(new Drawable(OverlayDrawable.DrawLayer));
                waveFx.Drawable.Alpha = 1.0f;
                waveFx.Drawable.IsDiffuseMapped = true;
                waveFx.Drawable.IsGlowMapped = true;
                waveFx.Drawable.IsNormalMapped = false;
                waveFx.Drawable.IsLit = false;
                waveFx.Drawable.EmitGodRays = false;
                waveFx.Drawable.DiffuseMapName = "Textures/Misc/line_circle";
                waveFx.Drawable.GlowMapName = "Textures/Misc/line_circle";
                waveFx.Drawable.ZOrder = OverlayDrawable.ZOrder + 0.0625f;
                waveFx.Drawable.ModulationColor = OverlayDrawable.GlowColor;
                waveFx.Drawable.GlowColor = OverlayDrawable.GlowColor;
                waveFx.Drawable.GlowCoefficient = 1.0f;
                waveFx.Position = OverlayEntity.Position;
                waveFx.Scale = Vector2.Zero;
                // The ring scales from zero to 2 × m_Radius over 1 s. Alpha fades from 0.5 s to 2
                // s and glow from 1 s to 2 s, and the ring is killed at 2 s. It runs on
                // SpellActions under LifeLink, not on the curse queue.
                inGameState.SpellActions.QAction(waveFx, new DaldeDex.Control.Scale(Vector2.One * 2.0f * m_Radius, new SmoothStep()), 0.0, 1.0);
                inGameState.SpellActions.QAction(waveFx, new FadeAlpha(0.0f), 0.5, 1.5);
                inGameState.SpellActions.QAction(waveFx, new FadeGlow(0.0f), 1.0, 1.0);
                inGameState.SpellActions.QKill(waveFx.Id, 2.0);
            }
        }

        /// <summary>
        /// Resets the block tint to plain white instead of reversing Init's blend; the null check
        /// covers a block without a Drawable.
        /// </summary>
        public override void ShutDown()
        {
            base.ShutDown();
            frostCount--;
            if (BlockEntity.Drawable != null)
                BlockEntity.Drawable.ModulationColor = Color.White;
        }

        public override bool SuspendBlockFromBoard { get { return true; } }
        protected override String NoticeMeSound { get { return "Audio/SFX/CastCurseFrost"; } }
    }
}
