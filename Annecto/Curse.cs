/*
 * Base class for curse effects on blocks. A static registry maps each block id to at most one
 * curse. Add registers a curse only if its block exists and, unless flagged otherwise, is the
 * block at its grid position. It may also lift the block off the board, and it calls Init to build
 * the overlay. Each frame, UpdateAll keeps every overlay aligned with its block and advances the
 * shared action queue. AdvanceAll calls Advance on every curse not marked for removal, and Remove
 * and ShutDownAndClear tear curses down through ShutDown.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using Annecto.CursedBlocks;
using DaldeDex.Logic;
using Microsoft.Xna.Framework;
using System.Linq;
#endregion

namespace Annecto
{
    abstract class Curse
    {
        /// <summary>
        /// Bit flags combined with |, and Add tests each bit on its own. None means no delayed
        /// notice, and the block must be the one on the board at its grid position.
        /// </summary>
        [Flags]
        public enum AddFlags
        {
            None = 0,
            PlaySound = 1,
            DoesntNeedToBeInBoard = 2,
        }

        /// <summary>
        /// Only the starting overlay depth, because SyncOverlay replaces it with the block's depth
        /// plus 0.01 as soon as Init calls it.
        /// </summary>
        public static float Z_ORDER = 0.53f;
        /// <summary>
        /// Seconds used in two places: the delay before the notice sound and OnAdd, and the age
        /// after which ShouldBeKnownToPlayer becomes true.
        /// </summary>
        public static double NOTICE_DELAY = 0.25;

        /// <summary>
        /// Raised only for curses added with PlaySound, after NOTICE_DELAY, and only if a curse is
        /// still registered for that block at that moment.
        /// </summary>
        public static Action<Curse> OnAdd;

        /// <summary>
        /// Stored as ids and resolved through Entity.Find on each access, so a killed entity reads
        /// as null instead of a stale reference.
        /// </summary>
        private uint m_BlockId;
        protected uint m_OverlayId;
        /// <summary>
        /// One slot per player index, 0 to 3; ShutDown walks exactly four slots.
        /// </summary>
        private FadeAlpha[] m_HoverFadeActions;

        abstract protected string OverlayTextureDiffuse { get; }
        abstract protected string OverlayTextureGlow { get; }
        abstract public bool SuspendBlockFromBoard { get; }

        public abstract void Advance(InGame inGameState, Board board, KeyValuePair<Coord, UInt32>[] boardBlocks);

        /// <summary>
        /// Creates the overlay entity at once but attaches no Drawable, so Init must run before
        /// OverlayDrawable or SyncOverlay are used; Add calls Init right after registering.
        /// </summary>
        protected Curse(uint blockId)
        {
            m_BlockId = blockId;
            Entity overlay = Entity.Create();
            m_OverlayId = overlay.Id;
            m_HoverFadeActions = new FadeAlpha[4];

            IsAboutToBeRemoved = false;
            ElapsedLifetime = TimeSpan.Zero;
        }

        public Entity OverlayEntity { get { return Entity.Find(m_OverlayId); } }
        protected Drawable OverlayDrawable { get { Entity e = OverlayEntity; if (e != null) return e.Drawable; return null; } }

        public uint BlockId { get { return m_BlockId; } }
        public Entity BlockEntity { get { return Entity.Find(m_BlockId); } }
        public Block Block { get { Entity e = BlockEntity; if (e != null) return e.Block; return null; } }

        /// <summary>
        /// With NOTICE_DELAY at 0.25, this becomes true on the first Update that pushes
        /// ElapsedLifetime past 0.25 seconds.
        /// </summary>
        public virtual bool ShouldBeKnownToPlayer { get { return ElapsedLifetime.TotalSeconds > NOTICE_DELAY; } }
        /// <summary>
        /// An empty value means the delayed notice plays no sound, but OnAdd is still raised.
        /// </summary>
        protected virtual String NoticeMeSound { get { return String.Empty; } }

        public TimeSpan ElapsedLifetime { get; private set; }
        /// <summary>
        /// AdvanceAll skips curses with this set, but UpdateAll still updates them.
        /// </summary>
        public bool IsAboutToBeRemoved { get; set; }

        /// <summary>
        /// Needs the block entity to exist and have a Drawable, because SyncOverlay reads its
        /// transform and ZOrder.
        /// </summary>
        public virtual void Init()
        {
            OverlayEntity.Attach(new Drawable());
            OverlayEntity.Drawable.IsNormalMapped = false;
            OverlayEntity.Drawable.IsGlowMapped = true;
            OverlayEntity.Drawable.IsDiffuseMapped = true;
            OverlayEntity.Drawable.DiffuseMapName = OverlayTextureDiffuse;
            OverlayEntity.Drawable.GlowMapName = OverlayTextureGlow;
            OverlayEntity.Drawable.ZOrder = Z_ORDER;
            SyncOverlay();
        }

        /// <summary>
        /// Called from Init and every Update so the overlay follows the block's transform and
        /// always draws 0.01 above the block's current depth.
        /// </summary>
        private void SyncOverlay()
        {
            OverlayEntity.Position = BlockEntity.Position;
            OverlayEntity.Rotation = BlockEntity.Rotation;
            OverlayEntity.Scale = BlockEntity.Scale;
            OverlayDrawable.ZOrder = BlockEntity.Drawable.ZOrder + 0.01f;
        }

        public virtual void Update(GameTime gameTime)
        {
            SyncOverlay();
            ElapsedLifetime += gameTime.ElapsedGameTime;
        }

        /// <summary>
        /// Aborts pending hover dims so they do not fight the exit fade. It then fades the glow
        /// over 0.5 s and the alpha over 1 s, keeps the overlay on the block with SyncPosition, and
        /// kills it at 1 s. Registering the id with MakeSureThisThingDies lets ShutDownAndClear
        /// kill it even if the queue is aborted first.
        /// </summary>
        public virtual void ShutDown()
        {
            for (int i = 0; i < 4; i++)
            {
                FadeAlpha f = m_HoverFadeActions[i];
                if (f != null)
                    f.Abort();
            }

            Actions.QAction(m_OverlayId, new FadeGlow(0.0f), null, 0.5);
            Actions.QAction(m_OverlayId, new FadeAlpha(0.0f), null, 1.0);
            Actions.QAction(new SyncPosition(BlockId, m_OverlayId), null, 1.0);
            Actions.QKill(m_OverlayId, 1.0);
            MakeSureThisThingDies(m_OverlayId);
        }

        #region GLOBAL OPERATIONS

        // We maintain a global dictionary that maps block ids to curses, and the logic that controls them.  Each block gets 0 or 1 curses.  This is global across all curses of all types.
        private static Dictionary<UInt32, Curse> s_AllCursedBlocks = new Dictionary<uint, Curse>();

        // This action queue is used to do special effects for cursed blocks, and it gets updated every Update
        private static ActionQueue s_CursedActions = new ActionQueue();

        public static IEnumerable<KeyValuePair<UInt32, Curse>> AllCursedBlocks { get { return s_AllCursedBlocks; } }
        /// <summary>
        /// Each access wraps the one shared queue in a new proxy; everything queued here runs from
        /// UpdateAll and is dropped by ShutDownAndClear.
        /// </summary>
        protected static RestrictedActionQueueProxy Actions { get { return new RestrictedActionQueueProxy(s_CursedActions); } }

        /// <summary>
        /// Ids that ShutDownAndClear kills directly; the list is emptied only there.
        /// </summary>
        private static List<uint> s_CleanUpTheseIds = new List<uint>();
        protected static void MakeSureThisThingDies(uint entityId)
        {
            s_CleanUpTheseIds.Add(entityId);
        }

        /// <summary>
        /// Spawns a small white HUD spark, an eighth of a block in size. It moves linearly from
        /// origin to origin plus delta while fading out over lifeTime, then is killed.
        /// </summary>
        private static void DebugFlare(Vector2 origin, Vector2 delta, Color color, double lifeTime)
        {
            Entity spark = Entity.Create();
            spark.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
            spark.Position = origin;
            spark.Scale = Vector2.One * Gameplay.BLOCK_SCALE * 0.125f;
            spark.Drawable.Alpha = 1.0f;
            spark.Drawable.IsDiffuseMapped = true;
            spark.Drawable.IsGlowMapped = false;
            spark.Drawable.IsLit = false;
            spark.Drawable.IsNormalMapped = false;
            spark.Drawable.EmitGodRays = false;
            spark.Drawable.DiffuseMapName = "Textures/Misc/white";
            spark.Drawable.ModulationColor = color;

            Actions.QAction(spark, new Translate(origin + delta, new Linear()), null, lifeTime);
            Actions.QAction(spark, new FadeAlpha(0.0f), null, lifeTime);
            Actions.QKill(spark.Id, lifeTime);
        }

        /// <summary>
        /// Dims only a fully shown overlay (alpha above 0.95), fading it to 0.25 over 0.25 s after
        /// a 1 s delay. The action is stored so OnCursorLeave can cancel it.
        /// </summary>
        public void OnCursorHover(Player player)
        {
            if (OverlayDrawable.Alpha > 0.95f)
            {
                FadeAlpha hoverFade = new FadeAlpha(0.25f);
                m_HoverFadeActions[player.Index] = hoverFade;
                Actions.QAction(OverlayEntity, hoverFade, 1.0, 0.25);
            }
        }

        /// <summary>
        /// Does nothing unless this player started a dim. Otherwise it queues a fade back to full
        /// and aborts the stored dim.
        /// </summary>
        public void OnCursorLeave(Player player)
        {
            if (m_HoverFadeActions[player.Index] != null)
            {
                Actions.QAction(OverlayEntity, new FadeAlpha(1.0f), 0.0, 0.25);
                m_HoverFadeActions[player.Index].Abort();
                m_HoverFadeActions[player.Index] = null;
            }
        }

        /// <summary>
        /// Returns false and changes nothing if the block is already cursed or has no Block. It
        /// also returns false if the block is not the one at its grid position and
        /// DoesntNeedToBeInBoard is clear. The curse is registered before Init, so Find works
        /// inside Init. The delayed notice looks the curse up again, so a curse removed within
        /// NOTICE_DELAY plays no sound and raises no OnAdd.
        /// </summary>
        public static bool Add(UInt32 blockId, Curse curse, Board board, AddFlags addFlags)
        {
            using (new Profiler.TimedBlock("Curse.Add"))
            {
                Curse existing = Find(blockId);
                if (existing == null)
                {
                    bool doesntHaveToBeInBoard = ((addFlags & AddFlags.DoesntNeedToBeInBoard) == AddFlags.DoesntNeedToBeInBoard);
                    Block add = Block.FromId(blockId);
                    if (add != null && (doesntHaveToBeInBoard || board[add.GridPosition] == add))
                    {
                        s_AllCursedBlocks.Add(blockId, curse);
                        if (curse.SuspendBlockFromBoard)
                        {
                            // curse.Block resolves the same block id as add, so this clears the
                            // cell the block was validated against.
                            board[curse.Block.GridPosition] = null;
                        }
                        curse.Init();

                        if ((addFlags & AddFlags.PlaySound) == AddFlags.PlaySound)
                        {
                            Actions.QFunc(() =>
                            {
                                Curse c = Find(blockId);
                                if (c != null)
                                {
                                    string noticeMe = c.NoticeMeSound;
                                    if (!String.IsNullOrEmpty(noticeMe))
                                        AnnectoGame.TheGame.Audio.PlaySoundOnceThisFrame(noticeMe);

                                    if (OnAdd != null)
                                        OnAdd(curse);
                                }
                            }, NOTICE_DELAY);
                        }

                        // Records the curse's runtime type name as a known curse in local data on
                        // every successful add.
                        LocalData.FoundUnlockable(ref LocalData.Data.KnownCurses, curse.GetType().Name);

                        return true;
                    }
                }

                return false;
            }
        }

        public static bool IsCursed(UInt32 blockId)
        {
            return s_AllCursedBlocks.ContainsKey(blockId);
        }

        public static Curse Find(UInt32 blockId)
        {
            if (s_AllCursedBlocks.ContainsKey(blockId))
            {
                return s_AllCursedBlocks[blockId];
            }

            return null;
        }

        /// <summary>
        /// Both collections are copied to arrays so Advance can add or remove curses and edit the
        /// board without breaking iteration. Curses added during this loop are not advanced until
        /// the next call.
        /// </summary>
        public static void AdvanceAll(InGame inGameState, Board board)
        {
            KeyValuePair<Coord, UInt32>[] boardBlocks = board.Blocks.ToArray();

            foreach (KeyValuePair<UInt32, Curse> pair in s_AllCursedBlocks.ToArray())
            {
                if (!pair.Value.IsAboutToBeRemoved)
                {
                    pair.Value.Advance(inGameState, board, boardBlocks);
                }
            }
        }

        /// <summary>
        /// Curses are updated from a copy first, then the shared queue is advanced, so actions
        /// queued during Update can start in the same frame.
        /// </summary>
        public static void UpdateAll(GameTime gameTime)
        {
            using (new Profiler.TimedBlock("Curse.UpdateAll"))
            {
                foreach (KeyValuePair<UInt32, Curse> pair in s_AllCursedBlocks.ToArray())
                {
                    pair.Value.Update(gameTime);
                }

                s_CursedActions.Update(gameTime);
            }
        }

        /// <summary>
        /// Iterates the live dictionary, so ShutDown overrides must not add or remove curses here.
        /// Suspended blocks whose cell is not sealed are queued for killing rather than reinserted.
        /// Then the registry is cleared, the shared queue is aborted (including the overlay fades
        /// and kills), and every collected id is killed directly.
        /// </summary>
        public static void ShutDownAndClear(Board board, InGame inGameState)
        {
            using (new Profiler.TimedBlock("Curse.ShutDownAndClear"))
            {
                foreach (KeyValuePair<uint, Curse> pair in s_AllCursedBlocks)
                {
                    pair.Value.ShutDown();
                    if (pair.Value.SuspendBlockFromBoard && !board.IsSealed(pair.Value.Block.GridPosition))
                    {
                        s_CleanUpTheseIds.Add(pair.Key);
                    }
                }
                s_AllCursedBlocks.Clear();

                s_CursedActions.Abort();

                foreach (uint entityId in s_CleanUpTheseIds)
                {
                    Entity.Kill(entityId);
                }
                s_CleanUpTheseIds.Clear();
            }
        }

        public static void Remove(Curse curse, Board board, InGame inGameState, int playerIndex)
        {
            Remove(curse.BlockId, board, inGameState, playerIndex);
        }

        /// <summary>
        /// Same as the full overload with allowBlockInsertion set to true.
        /// </summary>
        public static void Remove(uint blockId, Board board, InGame inGameState, int playerIndex)
        {
            Remove(blockId, board, inGameState, playerIndex, true);
        }

        /// <summary>
        /// An unknown id does nothing. ShutDown runs while the curse is still registered, so Find
        /// still returns it during ShutDown. A suspended block is reinserted at its grid position
        /// unless insertion is disallowed or that cell is sealed.
        /// </summary>
        public static void Remove(uint blockId, Board board, InGame inGameState, int playerIndex, bool allowBlockInsertion)
        {
            if (s_AllCursedBlocks.ContainsKey(blockId))
            {
                Curse curse = s_AllCursedBlocks[blockId];

                curse.ShutDown();

                if (allowBlockInsertion && curse.SuspendBlockFromBoard && !board.IsSealed(curse.Block.GridPosition))
                    inGameState.InsertBlock(curse.Block, curse.Block.GridPosition, playerIndex, 1);

                s_AllCursedBlocks.Remove(blockId);
            }
        }
        #endregion
    }
}
