/*
 * Stores an 11 by 11 grid of block entity ids centred on (0,0), and runs placement, removal and
 * cycle handling through its indexer. When a write closes a cycle, every cell of the cycle and its
 * interior is emptied and sealed before OnCycle is raised. Seal counts block further writes to
 * those cells until they are unsealed as often or cleared. Import and LoadXml fill the board
 * through the same indexer, and Export writes it back out.
 */
namespace DaldeDex.Logic
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework.Content;

    public class Board
    {
        public class MismatchedUnSealException : InvalidOperationException
        {
            private Coord m_Coord;

            public MismatchedUnSealException(Coord c)
            {
                m_Coord = c;
            }

            public override string Message
            {
                get
                {
                    return "Your call to Board.UnSeal on " + m_Coord.ToString() + " did not match a call to Board.Seal! This suggests a bug in cycle cleanup code somewhere.";
                }
            }
        }

        public class SealedCoordException : InvalidOperationException
        {
            private Coord m_Coord;

            public SealedCoordException(Coord c)
            {
                m_Coord = c;
            }

            public override string Message
            {
                get
                {
                    return "You tried to tamper with " + m_Coord.ToString() + " which is a SEALED board location. This suggests it is part of a cycle that hasn't been fully resolved yet.";
                }
            }
        }

        /// <summary>
        /// Shifts both axes by MAX_Y and lays cells out row by row: (-5,-5) maps to 0, (0,0) to
        /// 5*11+5 = 60 and (5,5) to 120. There is no range check here, so callers must pass
        /// coordinates within ±MAX_Y.
        /// </summary>
        static private int CoordToIndex(Coord c)
        {
            int x = c.x + MAX_Y;
            int y = c.y + MAX_Y;
            return y * Board.BOARD_DIM + x;
        }
        /// <summary>
        /// Inverse of CoordToIndex: 60 gives column 60 % 11 = 5 and row 60 / 11 = 5, both shifted
        /// back to (0,0).
        /// </summary>
        static private Coord IndexToCoord(int idx)
        {
            return new Coord((idx % BOARD_DIM) - MAX_Y, (idx / BOARD_DIM) - MAX_Y);
        }
        /// <summary>
        /// Seals are counted, not flagged, so a cell sealed twice needs two UnSeal calls before
        /// IsSealed turns false.
        /// </summary>
        public void Seal(Coord gridLocation)
        {
            ++m_SealCountGrid[CoordToIndex(gridLocation)];
        }
        public void UnSeal(Coord gridLocation)
        {
            var idx = CoordToIndex(gridLocation);
            var remaining = m_SealCountGrid[idx];
            if (remaining > 0) m_SealCountGrid[idx] = remaining - 1;
            else throw new MismatchedUnSealException(gridLocation);
        }
        public bool IsSealed(Coord gridLocation)
        {
            return m_SealCountGrid[CoordToIndex(gridLocation)] > 0;
        }
        /// <summary>
        /// Takes every block off the board and leaves the entities alive (a deep kill is
        /// Clear(true, true)).
        /// </summary>
        public void Clear()
        {
            Clear(false, false);
        }

        /// <summary>
        /// Each cell goes through the indexer setter, so occupied blocks are taken off via
        /// Block.Remove. Without unsealAll, any sealed cell makes the setter throw
        /// SealedCoordException. The id is read before the cell is emptied so its entity can still
        /// be killed; empty cells hold 0, which Kill does not find.
        /// </summary>
        public void Clear(bool killEntities, bool unsealAll)
        {
            if (unsealAll)
            {
                Array.Clear(m_SealCountGrid, 0, m_SealCountGrid.Length);
            }

            for (int i = 0; i < m_BlockIdGrid.Length; ++i)
            {
                var blockIdToDestroy = m_BlockIdGrid[i];
                this[IndexToCoord(i)] = null;
                if (killEntities)
                {
                    Entity.Kill(blockIdToDestroy);
                }
            }
        }

        public delegate void CycleCallback(Path cyclePath, List<Block> interiorBlocks, Block.CycleWinding cycleWinding);

        /// <summary>
        /// Id stored for an empty cell; equal to Entity.Invalid, since entity ids start at 1.
        /// </summary>
        private const uint EMPTY_SLOT = 0;
        private uint[] m_BlockIdGrid = new uint[BOARD_DIM * BOARD_DIM];
        private int[] m_SealCountGrid = new int[BOARD_DIM * BOARD_DIM];
        public CycleCallback OnCycle = null;
        /// <summary>
        /// Passed straight to Block.FindInteriorBlocks when a cycle is processed.
        /// </summary>
        public Block.AlternativeBlockSource GetAlternativeBlocks = null;

        public Block this[Coord gridPosition]
        {
            // Coordinates outside ±MAX_Y on either axis read as empty (null).
            get
            {
                if (gridPosition.x < -MAX_Y || gridPosition.x > MAX_Y ||
                    gridPosition.y < -MAX_Y || gridPosition.y > MAX_Y)
                {
                    return null;
                }
                uint blockId = m_BlockIdGrid[CoordToIndex(gridPosition)];
                return blockId == EMPTY_SLOT ? null : Block.FromId(blockId);
            }
            set
            {
                using (var b = new DaldeDex.Profiler.TimedBlock("Board.InsertAt"))
                {
                    // A sealed cell rejects every write, including writing null to clear it.
                    if (IsSealed(gridPosition)) throw new SealedCoordException(gridPosition);

                    int idx = CoordToIndex(gridPosition);

                    // If we're about to overwrite another block remove
                    // it from the board so that we don't leave it
                    // dangling about like a distressing booger.
                    if (m_BlockIdGrid[idx] != EMPTY_SLOT)
                    {
                        // The slot is emptied only when the stored id still resolves to an entity
                        // with a Block. Otherwise the old id stays until a non-null write below
                        // overwrites it.
                        uint existingId = m_BlockIdGrid[idx];
                        Entity ent = Entity.Find(existingId);
                        if (ent != null && ent.Block != null)
                        {
                            ent.Block.Remove(this);
                            m_BlockIdGrid[idx] = EMPTY_SLOT;
                        }
                    }

                    // If we're in here with a non-null block then it's an insertion.
                    // Null blocks are handled with the prior check to remove the old
                    // block from the board.
                    if (value != null)
                    {
                        // Position and id are recorded before Insert runs, so during Insert the
                        // board already reports the new block at this coordinate.
                        value.GridPosition = gridPosition;
                        m_BlockIdGrid[idx] = value.OwnerId;
                        string reason;
                        // Insert returns true when placing this block closes a cycle. When it
                        // returns false, the block's m_Path must be set afterwards or the write
                        // throws InvalidOperationException.
                        bool isCycle = value.Insert(this, out reason);
                        // if we've created a cycle, we should peel off all our connected blocks.
                        if (isCycle)
                        {
                            // Every block on the cycle is detached and its cell emptied and
                            // sealed. The enclosed blocks are then found, and their cells are
                            // emptied and sealed without calling Remove on them. OnCycle receives
                            // the path, those interior blocks and the winding from
                            // FindInteriorBlocks.
                            Path cyclePath = Block.FindCycle(value);
                            foreach (uint pointId in cyclePath.Blocks)
                            {
                                Block pointBlock = Block.FromId(pointId);
                                pointBlock.RemoveBecauseCycle(cyclePath.Blocks);
                                Coord gridCoord = pointBlock.GridPosition;
                                m_BlockIdGrid[CoordToIndex(gridCoord)] = EMPTY_SLOT;
                                Seal(gridCoord);
                            }
                            Block.CycleWinding unused;
                            List<Block> interiorBlocks = Block.FindInteriorBlocks(cyclePath, this, GetAlternativeBlocks, out unused);
                            foreach (var ib in interiorBlocks)
                            {
                                m_BlockIdGrid[CoordToIndex(ib.GridPosition)] = EMPTY_SLOT;
                                Seal(ib.GridPosition);
                            }
                            if (OnCycle != null)
                            {
                                using (var x = new DaldeDex.Profiler.TimedBlock("Board.InsertAt.OnCycle"))
                                {
                                    OnCycle(cyclePath, interiorBlocks, unused);
                                }
                            }
                        }
                        else if (value.m_Path == null) throw new InvalidOperationException();
                    }
                }
            }
        }

        public Board()
        {
            // Do nothing.
        }

        /// <summary>
        /// Scans all 121 cells in index order, starting with row y = -5 and increasing x within a
        /// row. Orientation and type are cast to the description enums by numeric value, so each
        /// enum pair must keep matching values.
        /// </summary>
        public BoardDescription Export()
        {
            var desc = new BoardDescription();
            var blocks = new List<BoardDescription.Block>();
            foreach (var blockId in m_BlockIdGrid)
            {
                Block b = Block.FromId(blockId);
                if (b != null)
                {
                    BoardDescription.Block descBlock;
                    descBlock.X = b.GridPosition.x;
                    descBlock.Y = b.GridPosition.y;
                    descBlock.Orient = (BoardDescription.Direction)b.Orientation;
                    descBlock.Type = (BoardDescription.EdgeType)b.Type;
                    blocks.Add(descBlock);
                }
            }
            desc.Blocks = blocks.ToArray();
            return desc;
        }

        /// <summary>
        /// Throws InvalidOperationException at the first block whose connected neighbours or path
        /// members are not at their recorded positions on this board.
        /// Block.CheckConnectedBlocksOnPath checks the block's path in between those two tests.
        /// </summary>
        internal void CheckForPathConsistency()
        {
               foreach (var blockId in m_BlockIdGrid)
               {
                   Block b = Block.FromId(blockId);
                   if (b != null)
                   {
                       CheckNeighborConsistency(b);
                       Block.CheckConnectedBlocksOnPath(b.m_Path, Block.Direction.NAD, b.OwnerId);
                       foreach (uint pathBlockId in b.m_Path.Blocks)
                       {
                           Block pathBlock = Block.FromId(pathBlockId);
                           if (this[pathBlock.GridPosition] != pathBlock)
                           {
                               throw new InvalidOperationException("The paths on this board have entered an inconsistent state.");
                           }
                       }
                   }
               }
        }

        /// <summary>
        /// Neighbour id 0 means no neighbour and is skipped.
        /// </summary>
        private void CheckNeighborConsistency(Block block)
        {
            foreach (var neighbrId in block.ConnectedNeighbors)
            {
                Block neighbr = Block.FromId(neighbrId);
                if (neighbrId != 0 && this[neighbr.GridPosition] != neighbr)
                {
                    throw new InvalidOperationException("One of this block's neighbors is not present on the board!");
                }
            }
        }

        /// <summary>
        /// Adds to whatever is already on the board. Each described block gets a new entity and is
        /// written through the indexer in array order, so overwrites and cycles are processed
        /// exactly as for a live placement.
        /// </summary>
        public void Import(BoardDescription desc)
        {
            foreach (var blockDesc in desc.Blocks)
            {
                Block.EdgeType type = (Block.EdgeType)blockDesc.Type;
                Block.Direction orient = (Block.Direction)blockDesc.Orient;
                Coord postion = new Coord(blockDesc.X, blockDesc.Y);
                var entity = Entity.Create();
                entity.Attach(new Block(type, orient));
                this[postion] = entity.Block;
            }
        }

        /// <summary>
        /// Loads the description through the content pipeline and imports it; the board is not
        /// cleared first.
        /// </summary>
        public void LoadXml(ContentManager contentManager, string assetName)
        {
            var desc = contentManager.Load<BoardDescription>(assetName);
            this.Import(desc);
        }

        /// <summary>
        /// Yields occupied cells as coordinate and block id, walking column by column (x outer, y
        /// inner), which is a different order from Export.
        /// </summary>
        public IEnumerable<KeyValuePair<Coord, uint>> Blocks
        {
            get
            {
                for (int x = -MAX_Y; x <= MAX_Y; ++x)
                {
                    for (int y = -MAX_Y; y <= MAX_Y; ++y)
                    {
                        Coord c = new Coord(x, y);
                        var id = m_BlockIdGrid[CoordToIndex(c)];
                        if (id != Board.EMPTY_SLOT)
                        {
                            yield return new KeyValuePair<Coord, uint>(c, id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// MAX_Y bounds both axes, so cells run from -5 to 5 each way and BOARD_DIM is 11.
        /// </summary>
        public const int MAX_Y = 5;
        public const int MIN_Y = -MAX_Y;
        public const int BOARD_DIM = 2 * MAX_Y + 1;
    }
}
