/*
 * Marks a block with a spreading green curse drawn as highlight lines across the block. Init fades
 * in the overlay and queues each line segment to grow in turn. It stores each line's id, its
 * midpoint offset from the block and its rotation in three lists that share one index. Update
 * keeps the lines on the block, first by position only and, once the grow phase has ended, also by
 * rotating the stored offsets with the block. Advance gives a new curse to each uncursed connected
 * neighbour, passing the mirrored direction so that neighbour's lines start at the shared face,
 * and ShutDown fades and kills every line.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using DaldeDex;
using DaldeDex.Logic;
using DaldeDex.Control;
using DaldeDex.Graphics;

namespace Annecto.CursedBlocks {
    internal class DiseaseCurse : Curse {

        /// <summary>
        /// Ids of the highlight line entities; index i here matches index i in m_Offsets and
        /// m_Rotations, because Init adds to all three together.
        /// </summary>
        private List<uint> m_HighlightLines;
        private List<Vector2> m_Offsets;
        /// <summary>
        /// Each line's own rotation, stored as 0 and replaced from the line entity when that
        /// segment's grow action starts.
        /// </summary>
        private List<float> m_Rotations;
        /// <summary>
        /// Set by a function queued at 1.5 in Init; until then Update moves lines with the block
        /// but does not rotate them.
        /// </summary>
        private bool m_LinesDoneGrowing;
        private const float LINE_ALPHA = 1f;
        private const float LINE_GLOW = 1f;

        /// <summary>
        /// Face the curse spread in from, or NAD for a directly cast curse; Init draws no line to
        /// this face.
        /// </summary>
        private Block.Direction m_SourceDirection;

        /// <summary>
        /// Block rotation when Init ran; Update rotates lines by the block's turn since then, so an
        /// unturned block leaves offsets as stored.
        /// </summary>
        private float m_StartingRotation;

        /// <summary>
        /// A direction of NAD marks the first curse, cast directly rather than spread; its lines run
        /// from the block centre out to all four faces.
        /// </summary>
        public DiseaseCurse(uint blockId) : this(blockId, Block.Direction.NAD)
        {
        }

        /// <summary>
        /// Called by Advance, which passes the face of the new block that touches the spreading
        /// one.
        /// </summary>
        private DiseaseCurse(uint blockId, Block.Direction sourceDirection) : base(blockId)
        {
            this.m_SourceDirection = sourceDirection;
            this.m_HighlightLines = new List<uint>();
            this.m_Offsets = new List<Vector2>();
            this.m_Rotations = new List<float>();
            this.m_LinesDoneGrowing = false;
        }

        protected override string OverlayTextureDiffuse
        {
            get
            {
                return "Textures/Blocks/Cursed";
            }
        }

        protected override string OverlayTextureGlow
        {
            get
            {
                return "Textures/Blocks/Glow map2";
            }
        }

        private Vector2 GetFaceConnectionPt(Block.Direction dir)
        {
            // Half of BLOCK_SCALE along the face direction, so with a unit Coord the point sits
            // about 0.346 from the block centre.
            return this.BlockEntity.Position + (Vector2)(new Coord(dir)) * Gameplay.BLOCK_SCALE * 0.5f;
        }

        public override void Init()
        {
            base.Init();

            this.OverlayDrawable.GlowColor = Color.LightGreen;
            this.m_StartingRotation = this.BlockEntity.Rotation;

            this.OverlayDrawable.Alpha = 0.0f;

            // The overlay fades to full alpha from 0.5 over 1.0, and its glow rises to half of
            // LINE_GLOW from 1.5, the same moment the lines are marked done growing.
            Curse.Actions.QAction(this.OverlayEntity,
                       new FadeAlpha(0.0f, LINE_ALPHA),
                       0.5,
                       1.0);

            Curse.Actions.QAction(this.OverlayEntity,
                       new FadeGlow(0.0f, LINE_GLOW * 0.5f),
                       1.5,
                       1.0);

            Curse.Actions.QFunc(() => { this.m_LinesDoneGrowing = true; }, 1.5);

            // Visits direction values 0 to 3 and skips the source, so a cast curse gets a line to
            // each of the four faces and a spread curse gets up to three.
            for (int dirIndex = 0; dirIndex < 4; dirIndex++) {

                Block.Direction nextDir = (Block.Direction)dirIndex;

                if (nextDir != m_SourceDirection)
                {
                    Vector2[] polyline;
                    
                    if(m_SourceDirection == Block.Direction.NAD)
                    {
                        polyline = new Vector2[] { this.BlockEntity.Position, GetFaceConnectionPt(nextDir) };
                    }
                    else
                    {
                        // A spread curse takes its path from the source face to the target face
                        // from Gameplay; a null result draws nothing for that face.
                        polyline = Gameplay.GetBlockPolyline(this.Block, m_SourceDirection, nextDir);
                    }

                    if (polyline != null)
                    {
                        for(int i = 0; i < polyline.Length - 1; ++i)
                        {
                            Vector2 p0 = polyline[i + 0], p1 = polyline[i + 1];

                            var line = new InGame.CycleHighlightLine(
                                p0,
                                p1,
                                null,
                                Color.DarkGreen,
                                LINE_ALPHA,
                                0);

                            // Segments share one second of growth and run one after another: a
                            // three-point polyline has two segments, each growing for 0.5,
                            // starting at 0 and 0.5.
                            double growTime = 1.0 / (polyline.Length - 1);
                            double start = i * growTime;

                            uint lineId = line.LineId;
                            m_HighlightLines.Add(lineId);
                            // Taken before the Add calls so the closure below writes this
                            // segment's rotation slot, not an index the lists reach later.
                            int localTransformIndex = m_Offsets.Count;
                            // Offset of the segment's midpoint from the block centre, which Update
                            // turns around the block to place the line.
                            this.m_Offsets.Add((p0 + p1) / 2f - this.BlockEntity.Position);
                            this.m_Rotations.Add(0.0f);

                            Curse.Actions.QAction(line, start, growTime);
                            // When the segment starts, the line is made fully visible at ZOrder
                            // 0.515 and its own rotation is stored so Update can add the block's
                            // turn onto it.
                            Curse.Actions.QFunc(() => {
                                Entity.Find(lineId).Drawable.Alpha = LINE_ALPHA;
                                Entity.Find(lineId).Drawable.ZOrder = 0.515f;
                                this.m_Rotations[localTransformIndex] = Entity.Find(lineId).Rotation;
                            }, start);

                            // Once a segment has finished growing, its glow falls to zero over
                            // 5.0.
                            Curse.Actions.QAction(line.LineId,
                                                new FadeGlow(0.0f),
                                                start + growTime, 5.0);

                        }
                    }
                }
            }
            
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            for (int i = 0; i < m_HighlightLines.Count; ++i)
            {
                var line = Entity.Find(this.m_HighlightLines[i]);
                if (m_LinesDoneGrowing)
                {
                    // Standard 2D rotation of the stored offset by the block's turn since Init;
                    // for a turn of π/2 an offset of (1, 0) becomes (0, 1), and the line's
                    // rotation gains the same amount so it stays aligned with the block.
                    float rotAmount = this.BlockEntity.Rotation - this.m_StartingRotation;

                    float cosR = (float)Math.Cos(rotAmount);
                    float sinR = (float)Math.Sin(rotAmount);

                    Vector2 pt = this.m_Offsets[i];

                    Vector2 rotPt = new Vector2(
                        pt.X * cosR - pt.Y * sinR,
                        pt.X * sinR + pt.Y * cosR);

                    line.Position = rotPt + this.BlockEntity.Position;

                    // also rotate the line
                    line.Rotation = this.m_Rotations[i] + rotAmount;
                }
                else
                {
                    // While lines are still growing, they follow the block's position only.
                    line.Position = this.m_Offsets[i] + this.BlockEntity.Position;
                }

            }
        }

        public override void Advance(InGame inGameState, Board board, KeyValuePair<Coord, uint>[] boardBlocks)
        {
            int dir = 0;

            // dir counts every entry, occupied or not, so it stays equal to the neighbour's index
            // as a Block.Direction; entries of 0 are skipped.
            foreach (var neighbor in this.Block.ConnectedNeighbors) {
                if (neighbor != 0 && !Curse.IsCursed(neighbor))
                {
                    AnnectoGame.TheGame.Audio.PlaySoundOnceThisFrame("Audio/SFX/PoisonSpread");
                    // The new curse's source is the mirror of dir, which is the neighbour's face
                    // touching this block, so its lines start there.
                    Curse.Add(neighbor, new DiseaseCurse(neighbor, Block.MirrorDirection((Block.Direction)dir)), board, Curse.AddFlags.None);
                }

                ++dir;
            }
        }

        public override void ShutDown()
        {
            // Alpha and glow fade to 0 over 1.0 while SyncPosition keeps each line on the block,
            // and the kill at 1.2 comes after both fades.
            foreach (uint lineId in this.m_HighlightLines)
            {
                Curse.MakeSureThisThingDies(lineId);
                Curse.Actions.QAction(lineId,
                                    new FadeAlpha(LINE_ALPHA, 0),
                                    null, 1.0);
                Curse.Actions.QAction(lineId,
                                      new FadeGlow(LINE_GLOW, 0),
                                      null, 1.0);
                Curse.Actions.QAction(new SyncPosition(this.BlockId, lineId),
                    null, 1.0);
                Curse.Actions.QKill(lineId, 1.2f);
            }

            base.ShutDown();
        }

        public override bool SuspendBlockFromBoard
        {
            get
            {
                return false;
            }
        }

        protected override string NoticeMeSound
        {
            get
            {
                return "Audio/SFX/CastCursePoison";
            }
        }

    }
}
