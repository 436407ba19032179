using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Logic;
using static DaldeDex.Profiler;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace DaldeDex.Logic
{
    /// <summary>
    /// Component representing a single block on the game board.
    /// 
    /// The block should hide away all the logic behind making it work as a game
    /// block: It should keep the path its a part of up to date and should know
    /// if a block is a cycle or not. Also the block should be able to move around
    /// between grid locations, which will involve any logic in regards to that
    /// as well
    /// 
    /// This is also where the block orientation is kept and where block drawing
    /// code goes
    /// </summary>
    public class Block : Component<Block>
    {
        /// <summary>
        /// Normal is the state every new block starts in, set by the constructor.
        /// </summary>
        public enum BlockGameState
        {
            Normal,            
            Rotating,
            Falling,
            CyclePath,
            CycleInterior
        };

        /// <summary>
        /// These enums are up here cause we need to pre-populate a lookup table before
         /// anything else is ran in this class
        /// </summary>

        // The type of edges on a block: None being no connections,
        /// vertical, being the two sides of the block, ect
        public enum EdgeType : int
        {
            /// <summary>
            /// The numeric values index the first dimension of connectionLookup, so None through
            /// DiagonalFour must stay 0 to 7 to match its size of 8. Unassigned would index out of
            /// range.
            /// </summary>
            Unassigned = -1,
            None = 0,
            Vertical = 1,
            OrthogonalTwo = 2,
            OrthogonalThree = 3,
            OrthogonalFour = 4,
            DiagonalTwo = 5,
            DiagonalThree = 6,
            DiagonalFour = 7,
        }

        // The directions that the block could be rotated in. The blocks are
        /// crated with up being the normal orientation
        public enum Direction : int
        {
            /// <summary>
            /// Right, Up, Left and Down must keep values 0 to 3 in counterclockwise order. They
            /// index the adjacency array and the lookup table, and rotation is done by adding
            /// modulo 4. NAD is a sentinel that HasConn treats as no connection.
            /// </summary>
            NAD = -1,
            Right = 0,
            Up = 1,
            Left = 2,
            Down = 3,
        }

        public enum RotationType : int
        {
            /// <summary>
            /// The value 0 (Left) is checked in LogicalRotate to mean a step of +1. Any other
            /// value, including None, gives +3.
            /// </summary>
            Left = 0,
            Right = 1,
            None
        }

        public enum CycleWinding
        {
            Counterclockwise,
            Clockwise,
            FigureEight
        }

        /// <summary>
        /// Marks a block that no player has inserted yet.
        /// </summary>
        public const int NO_PLAYER = -1;

        // Lookup table with edge type as first index, orientation as second, and then
        // right, up, left, down as the 4th index for whether or not there is a connection 
        static bool[,,] connectionLookup;

        EdgeType m_EdgeType;
        Direction m_Orient;

        public Direction Orientation { get { return m_Orient; } }

        // The block adjacency
        public struct Adjacency : IEnumerable<uint>
        {
            /// <summary>
            /// Holds one id per side, in Right, Up, Left, Down order. An id of 0 means there is no
            /// connection on that side.
            /// </summary>
            uint[] m_AdjacentBlockIds;

            public uint this[Direction dir]
            {
                get { return m_AdjacentBlockIds[(int)dir]; }
                set { m_AdjacentBlockIds[(int)dir] = value; }
            }

            public uint this[int index]
            {
                get { return m_AdjacentBlockIds[index]; }
                set { m_AdjacentBlockIds[index] = value; }
            }

            /// <summary>
            /// This always allocates a fresh four-slot array. A default-constructed Adjacency has a
            /// null array and throws when indexed.
            /// </summary>
            public Adjacency(uint right, uint up, uint left, uint down)
            {
                m_AdjacentBlockIds = new uint[4];
                m_AdjacentBlockIds[0] = right;
                m_AdjacentBlockIds[1] = up;
                m_AdjacentBlockIds[2] = left;
                m_AdjacentBlockIds[3] = down;
            }

            public IEnumerator<uint> GetEnumerator()
            {
                return m_AdjacentBlockIds.AsEnumerable<uint>().GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return m_AdjacentBlockIds.GetEnumerator();
            }
        }

        /// <summary>
        /// Connections are kept symmetric. If this block lists a neighbour on side d, that
        /// neighbour lists this block on the mirrored side. BreakConnection throws when this does
        /// not hold.
        /// </summary>
        Adjacency m_Neighbors;

        Coord m_GridPosition;
        public Coord GridPosition
        {
            get { return m_GridPosition; }
            set { m_GridPosition = value; }
        }

        public IEnumerable<uint> ConnectedNeighbors { get { return m_Neighbors; } }

        /// <summary>
        /// Every connected block on a path shares this same Path instance. Merges and splits
        /// reassign it on each member block.
        /// </summary>
        internal Path m_Path;

        public Block(EdgeType type, Direction orient)
        {
            m_Orient = orient;
            m_EdgeType = type;
            m_Neighbors = new Adjacency(0, 0, 0, 0);
            BlockState = BlockGameState.Normal;

            LastInsertionPlayer = Block.NO_PLAYER;
            LastInsertionTime = -1;
            DontInsert = false;
        }

        public BlockGameState BlockState;

        // Until I figure out a better method, this hack contains the timestamp when the block was last
        // Inserted as 2 ticks/s count, for the last two seconds it's been inserted
        // -1 means it hasn't been inserted yet
        //
        // This is used to determine if a block is in game or not and therefore changes behaviors such as
        // what was the last inserted block a player did (Fold And Play)
        public long LastInsertionTime;
        // Record what player inserted this block
        public int LastInsertionPlayer;
        // Remembers if a block was inserted on an insert tile and therefore can't be removed by the
        // player
        public bool DontInsert;

        public EdgeType Type
        {
            get { return m_EdgeType; } 
        }
        /// <summary>
        /// Used by the controller. Changes the logical orientation of the block to the given
        /// orientation and ensures that any changes are reflected in other areas of the
        /// engine
        /// </summary>

        public void LogicalRotateLeft(Board board)
        {
            LogicalRotate(board, RotationType.Left, true);
        }

        public void LogicalRotateRight(Board board)
        {
            LogicalRotate(board, RotationType.Right, true);
        }

        /// <summary>
        /// The block is taken off the board before the orientation changes and only put back
        /// afterwards. This lets the board see the old connections on removal and the new ones on
        /// insert. When reInsert is false, the caller has to put the block back itself. Example:
        /// starting from Up (1), a Left rotation gives (1+1)%4 = 2 (Left), and a Right rotation
        /// gives (1+3)%4 = 0 (Right).
        /// </summary>
        public void LogicalRotate(Board board, RotationType type, bool reInsert)
        {
            board[GridPosition] = null;

            int move = (int)type == 0 ? 1 : 3;
            int cur = (int)m_Orient;
            cur += move;
            cur %= 4;
            m_Orient = (Direction)cur;

            if (reInsert)
            {
                board[GridPosition] = this;
            }
        }

        /// <summary>
        /// The same remove, change, re-add order as LogicalRotate, so the board can rebuild
        /// connections for the new edge type.
        /// </summary>
        public void SetEdgeType(EdgeType desired, Board board)
        {
            board[GridPosition] = null;
            m_EdgeType = desired;
            board[GridPosition] = this;
        }

        /// <summary>
        /// Used by the board to determine if two blocks are connected and to determine
        /// what path they are a part of. This could use a little bit of cleanup, but it
        /// works for now. Expects to be added to the board after its been inserted.
        /// If a cycle is possible, true will be returned
        /// </summary>
        
        public bool Insert(Board board, out string trace)
        {
            using (new TimedBlock("Block.Insert"))
            {
                Path dominantPath = null;
                int pathLength = 0;

                Path[] paths = new Path[4];
                for (int i = 0; i < 4; i++)
                {
                    if (HasConn(i))
                    {
                        Block neigh = board[m_GridPosition + new Coord((Direction)i)];
                        if (neigh != null)
                        {
                            if (neigh.HasConn(MirrorDirection((Direction)(i))))
                            {
                                // When lengths are equal, the first side checked (in Right, Up,
                                // Left, Down order) wins.
                                if (neigh.m_Path.Blocks.Count > pathLength)
                                {
                                    dominantPath = neigh.m_Path;
                                    pathLength = dominantPath.Blocks.Count;
                                }

                                m_Neighbors[i] = neigh.OwnerId;
                                neigh.m_Neighbors[MirrorDirection((Direction)i)] = this.OwnerId;
                                paths[i] = neigh.m_Path;
                            }
                        }
                    }
                }

                bool cycle = false;


                if (dominantPath == null)
                {
                    dominantPath = new Path();
                }
                else
                {
                    // If there exist two different paths here, the map can contain a cycle
                    for (int i = 0; i < 4; i++)
                    {
                        Path path = paths[i];
                        if (path != null)
                        {
                            // Every block of a smaller path is repointed to the dominant path, once
                            // for the first side that reaches it. Later sides that held the same
                            // old path compare equal to it through the paths array, which still
                            // holds the old references, so they take part in the cycle test below.
                            if (paths[i] != dominantPath && Array.IndexOf(paths, path) == i)
                            {
                                foreach (var blockId in path.Blocks)
                                {
                                    dominantPath.Blocks.Add(blockId);
                                    Block block = Entity.Find(blockId).Block;
                                    block.m_Path = dominantPath;
                                }
                            }

                            // Two sides reaching one path means the block's new links join that
                            // path to itself, which forms a loop.
                            for (int j = 0; j < 4; j++)
                            {
                                if (i != j)
                                {
                                    if (paths[i] == paths[j])
                                    {
                                        cycle = true;
                                    }
                                }
                            }
                        }
                    }
                }

                trace = "";

                // Example: with no connected neighbours, a new one-block path is created holding
                // only this block.
                m_Path = dominantPath; 
                m_Path.Blocks.Add(this.OwnerId);

                if (m_Path == null)
                {
                    throw new InvalidOperationException("No dominant path chosen for some reason.");
                }

                return cycle;
            }
        }

        public static Block FromId(uint blockId)
        {
            Entity entity = Entity.Find(blockId);
            return entity != null ? entity.Block : null;
        }

        /// <summary>
        /// Search state for FindCycle. The parent chain gives the route taken, and choiceToHere is
        /// the side this step left from, used to avoid stepping straight back. Nodes are ordered by
        /// step count.
        /// </summary>
        class SearchNode : IComparable<SearchNode>
        {
            public SearchNode parent;
            public int stepsToHere;
            public Direction choiceToHere;
            public Block block;
            public uint[] visitedSubCycles;

            public SearchNode(SearchNode _parent, int _steps, Direction _choice, Block _block, uint[] _visited)
            {
                parent = _parent;
                stepsToHere = _steps;
                choiceToHere = _choice;
                block = _block;
                visitedSubCycles = _visited;
            }

            public int CompareTo(SearchNode other)
            {
                return stepsToHere.CompareTo(other.stepsToHere);
            }
        }

        /// <summary>
        /// Runs a deepest-first search from the given block until every route back to it has been
        /// found. Duplicate routes are dropped, and the longest cycle is returned. This throws when
        /// no route returns, so the block passed in must lie on a loop.
        /// </summary>
        public static Path FindCycle(Block blockOnCycle)
        {
            using (new TimedBlock("Block.FindCycle"))
            {
                // Currently this algorithm ignores the fact that the map may contain disjoint
                // sub-cycles strung together to form a super cycle. Which there can be implicitly
                // based on the direction of a specific block

                List<SearchNode> fringe = new List<SearchNode>();
                List<List<uint>> cycles = new List<List<uint>>();

                fringe.Add(new SearchNode(null, 0, Direction.Up, blockOnCycle, null));

                int paths = 0;

                while (fringe.Count > 0)
                {
                    fringe.Sort();

                    // After an ascending sort the last element has the most steps, so the search
                    // always extends its deepest branch first.
                    SearchNode candidate = fringe[fringe.Count - 1];
                    fringe.RemoveAt(fringe.Count - 1);

                    if (candidate.block == blockOnCycle && candidate.parent != null)
                    {
                        List<uint> ids = new List<uint>();
                        // The id list starts at the parent, so the start block appears once, at
                        // the end, and is not repeated by the closing step.
                        for (SearchNode s = candidate.parent; s != null; s = s.parent)
                        {
                            ids.Add(s.block.OwnerId);
                        }

                        // Check that this isn't a re-discovery of an existing cycle list
                        bool cycleFound = false;
                        foreach (List<uint> idList in cycles)
                        {
                            if (idList.SequenceEqual(ids))
                            {
                                cycleFound = true;
                                break;
                            }
                        }

                        if (cycleFound)
                        {
                            continue;
                        }

                        cycles.Add(ids);

                        // Calculate which of the neighbors of this block we branched from
                        var never = blockOnCycle.m_Neighbors.Where(id => id != 0).Intersect(ids);

                        if (candidate.visitedSubCycles != null)
                        {
                            candidate.visitedSubCycles = candidate.visitedSubCycles.Concat(never).Distinct().ToArray();
                        }
                        else
                        {
                            candidate.visitedSubCycles = never.ToArray();
                        }

                        paths++;
                    }

                    // Stepping back through the side we came in on would just reverse the last
                    // move.
                    int parentIndex = (int)MirrorDirection(candidate.choiceToHere);

                    for (int i = 0; i < 4; i++)
                    {
                        if (i == parentIndex)
                        {
                            continue;
                        }

                        // An id of 0 gives a null block from FromId, so empty sides are skipped.
                        uint neighIndex = candidate.block.m_Neighbors[i];

                        if (candidate.visitedSubCycles == null || !candidate.visitedSubCycles.Contains(neighIndex))
                        {
                            Block neigh = FromId(neighIndex);
                            if (neigh != null)
                            {
                                SearchNode child = new SearchNode(candidate, candidate.stepsToHere + 1, (Direction)i, neigh, candidate.visitedSubCycles);
                                fringe.Add(child);
                            }
                        }
                    }
                }

                Debug.Assert(paths > 0, "No search path found by time queue was empty. FAIL!", "testing");

                if (cycles.Count > 0)
                {
                    IOrderedEnumerable<List<uint>> orderedEnum = cycles.OrderByDescending(x => x.Count);
                    return new Path { Blocks = orderedEnum.ElementAt(0) };
                }
                else
                {
                    throw new InvalidOperationException("Tried to find a cycle where none existed!");
                }
            }
        }

        public delegate IEnumerable<Block> AlternativeBlockSource();

        // Finds all the blocks inside a given cycle. This place in particular needs re-factoring!
        public static List<Block> FindInteriorBlocks(Path cyclePath, Board board, AlternativeBlockSource altBlockSource, out CycleWinding cycleWinding)
        {
            using (new TimedBlock("Block.FindInteriorBlocks"))
            {
                /// Encircling is based on a simple concept: if the cycle wraps around the block in such a way
                /// that it creates a figure eight bigger numbers on one side will cancel out smaller numbers on the other side
                /// 
                /// Meanwhile a clock-wise or counter-clock-wise cycle will have all threes on one side (the interior)

                int encircling = 0;
                int lastIndex = -1;

                for (int i = 0; i < cyclePath.Blocks.Count; i++)
                {
                    uint fromId = cyclePath.Blocks[i];
                    uint toId = cyclePath.Blocks[(i + 1) % cyclePath.Blocks.Count];

                    Block fromHere = FromId(fromId);

                    for (int j = 0; j < 4; j++)
                    {
                        if (fromHere.m_Neighbors[j] == toId)
                        {
                            if (lastIndex != -1)
                            {
                                // Each step between consecutive exit sides counts as +1 for a
                                // counterclockwise turn and -1 for a clockwise one. A jump of 3 is
                                // a single wrap-around turn. Example: going from Down (3) to Right
                                // (0) gives -3, which is mapped to +1.
                                int delta = j - lastIndex;
                                if (delta > 1)
                                {
                                    delta = -1;
                                }
                                else if (delta < -1)
                                {
                                    delta = 1;
                                }

                                encircling += delta;
                            }
                            lastIndex = j;
                            
                            break;
                        }
                    }
                }

                // Check if it's a clock winding, a counter-clock winding, or a figure eight
                uint childId = 0;
                List<uint> usedIds = new List<uint>();
                foreach (var pathNum in cyclePath.Blocks)
                {
                    if (usedIds.Contains(pathNum))
                    {
                        childId = pathNum;
                        break;
                    }

                    usedIds.Add(pathNum);
                }

                // childId is 0 when no block repeats. That is only valid because 0 is never used
                // as a real block id, since it already means "no neighbour".
                if (childId != 0)
                {
                    int childIndexStart = -1;
                    int childIndexEnd = -1;

                    for (int i = 0; i < cyclePath.Blocks.Count; i++)
                    {
                        if (cyclePath.Blocks[i] == childId)
                        {
                            if (childIndexStart == -1)
                            {
                                childIndexStart = i;
                            }
                            else
                            {
                                childIndexEnd = i;
                                break;
                            }
                        }
                    }

                    Path childCyclePath = new Path();
                    // The child loop runs from the first occurrence up to, but not including, the
                    // second. The parent loop is the rest, going round through the end of the
                    // list, so the repeated block appears once in each.
                    for (int i = childIndexStart; i < childIndexEnd; i++)
                    {
                        childCyclePath.Blocks.Add(cyclePath.Blocks[i]);
                    }

                    Path parentCyclePath = new Path();
                    for (int i = childIndexEnd; i < cyclePath.Blocks.Count; i++)
                    {
                        parentCyclePath.Blocks.Add(cyclePath.Blocks[i]);
                    }

                    for (int i = 0; i < childIndexStart; i++)
                    {
                        parentCyclePath.Blocks.Add(cyclePath.Blocks[i]);
                    }

                    List<Block> fromChildSearch = FindInteriorBlocks(childCyclePath, board, altBlockSource, out cycleWinding);

                    List<Block> fromParentSearch = FindInteriorBlocks(parentCyclePath, board, altBlockSource, out cycleWinding);

                    // Both recursive calls write cycleWinding, so it is set here last on purpose.
                    cycleWinding = CycleWinding.FigureEight;
                    return new List<Block>(fromChildSearch.Concat(fromParentSearch));
                }
                else
                {
                    cycleWinding = encircling < 0 ? CycleWinding.Clockwise : CycleWinding.Counterclockwise;
                }

                IEnumerable<Block> deltaBlocks;
                
                if (altBlockSource != null)
                {
                    deltaBlocks = (from b in altBlockSource() where !cyclePath.Blocks.Contains(b.OwnerId) select b);
                }
                else
                {
                    deltaBlocks = new Block[] { };
                }

                List<Block> foundBlocks = new List<Block>();

                for (int i = 0; i < cyclePath.Blocks.Count; i++)
                {
                    int fromPastIndex = i - 1;
                    if (fromPastIndex < 0)
                    {
                        fromPastIndex = cyclePath.Blocks.Count - 1;
                    }

                    uint fromPastId = cyclePath.Blocks[fromPastIndex];
                    Block fromPast = FromId(fromPastId);

                    uint fromId = cyclePath.Blocks[i];
                    Block fromHere = FromId(fromId);

                    uint toId = cyclePath.Blocks[(i + 1) % cyclePath.Blocks.Count];
                    Block toHere = FromId(toId);

                    if (fromHere != null && fromPast != null && toHere != null)
                    {
                        // The vector from the previous block to the next one is rotated 90 degrees
                        // toward the interior, then each component is clamped to -1, 0 or 1. This
                        // gives a one-cell step inward. Example: diagonal (2,0) on a clockwise
                        // cycle gives interior (0,-2), which becomes (0,-1).
                        Coord diagonal = toHere.GridPosition - fromPast.GridPosition;
                        Coord interior;

                        if (cycleWinding == CycleWinding.Clockwise)
                        {
                            interior.x = diagonal.y;
                            interior.y = -diagonal.x;
                        }
                        else
                        {
                            interior.x = -diagonal.y;
                            interior.y = diagonal.x;
                        }

                        if (interior.x != 0)
                        {
                            interior.x = interior.x / Math.Abs(interior.x);
                        }
                        if (interior.y != 0)
                        {
                            interior.y = interior.y / Math.Abs(interior.y);
                        }

                        Coord corner = fromHere.GridPosition + interior;

                        Block inside = GetInteriorBlockAt(corner, board, deltaBlocks);

                        if (inside != null)
                        {
                            CollectInteriorBlocks(inside.OwnerId, cyclePath.Blocks, foundBlocks, board, deltaBlocks);
                        }

                        // When the step inward is diagonal (at a corner), the two orthogonal cells
                        // next to it are also seeded so that interior cells touching the corner
                        // are not missed.
                        if (interior.x != 0 && interior.y != 0)
                        {
                            Coord cornerOne = interior;
                            cornerOne.y = 0;

                            Coord cornerOneCoord = fromHere.GridPosition + cornerOne;
                            Block insideOne = GetInteriorBlockAt(cornerOneCoord, board, deltaBlocks);

                            if (insideOne != null)
                            {
                                CollectInteriorBlocks(insideOne.OwnerId, cyclePath.Blocks, foundBlocks, board, deltaBlocks);
                            }

                            Coord cornerTwo = interior;
                            cornerTwo.x = 0;

                            Coord cornerTwoCoord = fromHere.GridPosition + cornerTwo;
                            Block insideTwo = GetInteriorBlockAt(cornerTwoCoord, board, deltaBlocks);

                            if (insideTwo != null)
                            {
                                CollectInteriorBlocks(insideTwo.OwnerId, cyclePath.Blocks, foundBlocks, board, deltaBlocks);
                            }
                        }
                    }
                }

                return foundBlocks;
            }
        }

        /// <summary>
        /// The board is checked first. The alternative list is only searched when that board cell
        /// is empty.
        /// </summary>
        private static Block GetInteriorBlockAt(Coord c, Board board, IEnumerable<Block> alternativeBlockList)
        {
            Block inside = board[c];

            if (inside == null)
            {
                foreach (var b in alternativeBlockList)
                {
                    if (b.GridPosition.Equals(c))
                    {
                        inside = b;
                        break;
                    }
                }
            }

            return inside;
        }

        /// <summary>
        /// Flood fill over grid adjacency, not over connections. It stops at cycle blocks and at
        /// blocks already collected. The recursion depth grows with the size of the interior area.
        /// </summary>
        private static void CollectInteriorBlocks(uint blockId, List<uint> cycleBlockIds, List<Block> interiorBlocks, Board board, IEnumerable<Block> alternativeBlockList)
        {
            if (cycleBlockIds.Contains(blockId))
            {
                return;
            }

            Block block = FromId(blockId);            

            if (block != null && !interiorBlocks.Contains(block))
            {
                interiorBlocks.Add(block);

                for (int i = 0; i < 4; i++)
                {
                    Coord dir = new Coord((Direction)i);
                    Coord neigh = block.GridPosition + dir;

                    Block nativeLevelNeigh = GetInteriorBlockAt(neigh, board, alternativeBlockList);
                    if (nativeLevelNeigh != null)
                    {
                        uint neighId = nativeLevelNeigh.OwnerId;
                        CollectInteriorBlocks(neighId, cycleBlockIds, interiorBlocks, board, alternativeBlockList);
                    }
                }                    
            }
        }

        /// <summary>
        /// Removes all connections of this block and ensures that any effected blocks are
        /// not falsely connected
        /// </summary>
        public void RemoveBecauseCycle(List<uint> cyclePath)
        {            
            for (int i = 0; i < 4; i++)
            {
                uint neighborBlockId = m_Neighbors[i];
                if (neighborBlockId != 0 && !cyclePath.Contains(neighborBlockId))
                {
                    Block neighborBlock = FromId(neighborBlockId);
                    BreakConnection(i, neighborBlock, new List<uint>(cyclePath), null);
                }
            }

            m_Path = null;
        }

        /// <summary>
        /// Removes all connections of this block and ensures that any effected blocks are
        /// not falsely connected
        /// </summary>
        public void Remove(Board board)
        {
            for (int i = 0; i < 4; i++)
            {
                BreakConnection(i, FromId(m_Neighbors[i]), new List<uint>(), board);
            }

            m_Path = null;
        }

        /// <summary>
        /// Gives every block reachable through connections a new shared path. The forbidden list
        /// stops revisits, so loops end. The depth cap of 121 throws instead of letting the
        /// recursion run on without limit.
        /// </summary>
        static void ReassignPath(Block block, Path newPath, Direction parentToMe, List<uint> forbiddenList, int recursiveDepth)
        {            
            if (forbiddenList.Contains(block.OwnerId))
            {
                return;
            }

            forbiddenList.Add(block.OwnerId);

            const int MaxRecursion = 121;
            if (recursiveDepth > MaxRecursion)
            {
                throw new InvalidOperationException("Infinite recursion suspected in ReassignPath!");
            }

            block.m_Path = newPath;
            newPath.Blocks.Add(block.OwnerId);

            for (int i = 0; i < 4; i++)
            {
                if (i != (int)Block.MirrorDirection(parentToMe))
                {
                    Entity candidate = Entity.Find(block.m_Neighbors[i]);
                    if (candidate != null)
                    {
                        Block neigh = candidate.Block;
                        if (neigh != null)
                        {
                            ReassignPath(neigh, newPath, (Direction)i, forbiddenList, recursiveDepth + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears both sides of the link and then rebuilds the neighbour's component as its own
        /// path, because it may no longer be joined to this block's path.
        /// </summary>
        void BreakConnection(int directionIndex, Block neighborBlock, List<uint> forbiddenList, Board board)
        {
            m_Neighbors[directionIndex] = 0;
            if (neighborBlock != null)
            {
                if (neighborBlock.m_Neighbors[(int)MirrorDirection((Direction)directionIndex)] != OwnerId)
                {
                    throw new Exception("Connection between blocks was not symmetric!");
                }

                neighborBlock.m_Neighbors[(int)MirrorDirection((Direction)directionIndex)] = 0;

                ReassignPath(neighborBlock, new Path(), (Direction)directionIndex, forbiddenList, 0);
            }
        }


        public static Direction MirrorDirection(Direction dir)
        {
            switch (dir)
            {
                case Direction.Right:
                    return Direction.Left;

                case Direction.Left:
                    return Direction.Right;

                case Direction.Up:
                    return Direction.Down;

                case Direction.Down:
                    return Direction.Up;
            }

            return Direction.NAD;
        }

        /// <summary>
        /// Initializes the lookup table based on edge type and orientation
        /// </summary>
        static Block()
        {
            connectionLookup = new bool[8,4,4];

            SetConn(EdgeType.None, Direction.Right, false);
            SetConn(EdgeType.None, Direction.Up, false);
            SetConn(EdgeType.None, Direction.Left, false);
            SetConn(EdgeType.None, Direction.Down, false);

            SetConn(EdgeType.Vertical, Direction.Right, false);
            SetConn(EdgeType.Vertical, Direction.Up, true);
            SetConn(EdgeType.Vertical, Direction.Left, false);
            SetConn(EdgeType.Vertical, Direction.Down, true);

            SetConn(EdgeType.OrthogonalTwo, Direction.Right, true);
            SetConn(EdgeType.OrthogonalTwo, Direction.Up, true);
            SetConn(EdgeType.OrthogonalTwo, Direction.Left, false);
            SetConn(EdgeType.OrthogonalTwo, Direction.Down, false);

            SetConn(EdgeType.OrthogonalThree, Direction.Right, true);
            SetConn(EdgeType.OrthogonalThree, Direction.Up, true);
            SetConn(EdgeType.OrthogonalThree, Direction.Left, false);
            SetConn(EdgeType.OrthogonalThree, Direction.Down, true);

            SetConn(EdgeType.OrthogonalFour, Direction.Right, true);
            SetConn(EdgeType.OrthogonalFour, Direction.Up, true);
            SetConn(EdgeType.OrthogonalFour, Direction.Left, true);
            SetConn(EdgeType.OrthogonalFour, Direction.Down, true);

            SetConnAs(EdgeType.DiagonalTwo, EdgeType.OrthogonalTwo);
            SetConnAs(EdgeType.DiagonalThree, EdgeType.OrthogonalThree);
            SetConnAs(EdgeType.DiagonalFour, EdgeType.OrthogonalFour);            
        }

        public override void Init()
        {
        }

        public override void ShutDown()
        {
        }

        static void SetConn(EdgeType type, Direction dir, bool openEdge)
        {
            for (int i = 0; i < 4; i++)
            {
                // In orientation i, the edge that was on side dir moves to side (dir+i)%4.
                // Example: Vertical's Up edge (1) in orientation Left (2) ends up on side 3, Down.
                connectionLookup[(int)type, i, ((int)dir + i) % 4] = openEdge;
            }
        }

        static void SetConnAs(EdgeType type, EdgeType existingType)
        {
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    connectionLookup[(int)type, i, j] = connectionLookup[(int)existingType, i, j];
                }
            }
        }

        public bool HasConn(Direction dir)
        {
            if (Direction.NAD == dir)
            {
                return false;
            }

            return HasConn((int)dir);
        }

        bool HasConn(int side)
        {
            return connectionLookup[(int)m_EdgeType, (int)m_Orient, side];
        }

        /// <summary>
        /// Debug walk that throws when a connected block is gone or is not on the given path. The
        /// walk never goes back through fromDir, but it has no visited set, so a loop in the
        /// connections would recurse without end.
        /// </summary>
        internal static void CheckConnectedBlocksOnPath(Path path, Block.Direction fromDir, uint blockId)
        {
            if (blockId != 0)
            {
                Block neigh = Block.FromId(blockId);
                if (neigh == null)
                {
                    throw new InvalidOperationException("Found a dead block among our connections!");
                }
                else if (!path.Blocks.Contains(blockId))
                {
                    throw new InvalidOperationException("Found a connected block NOT on the path!");
                }

                for (int i = 0; i < 4; i++)
                {
                    if (i != (int)fromDir)
                    {
                        CheckConnectedBlocksOnPath(path, MirrorDirection((Direction)i), neigh.m_Neighbors[i]);
                    }
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{{{0},{1}}}", m_GridPosition.x, m_GridPosition.y);
        }
    }
}
