using System;
using DaldeDex;
using System.Collections.Generic;
using System.Linq;
using DaldeDex.Logic;
using System.Diagnostics;
using static DaldeDex.Profiler;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using System.Xml.Serialization;
namespace Annecto
{
    /// <summary>
    /// The single-player game. This is just a support class to help make this source more
    /// organized.
    /// </summary>
    public class Gameplay
    {
        public const int MAX_Y = Board.MAX_Y;
        public const int MIN_Y = Board.MIN_Y;
        public const int BOARD_DIM = Board.BOARD_DIM;
        public const float BLOCK_SCALE = 0.6923077f;    // Size of one board cell in worldspace
        public const float REGULAR_BLOCK_DRAW_SCALE = BLOCK_SCALE;
        public const float BLOCK_Z = 0.5f;              // Z-order of blocks in the board state                                                      
        // Note that a cell's block contains all of the information needed to draw that block, including
        // normal/diffuse/glow maps and all. Technically, we just need to store the `Block.EdgeType' in
        // here and map it to an array of textures here, and also the block's current position. Go with
        // this approach.
        // Current mode for this game
        public static Mode CurrentMode = Mode.NotPlaying;

        public static int PrimaryPlayerIndex = -1;

        // Texture names to load on start up for the different types of blocks
        private static string[] s_NormalMapNames = new string[] { "Textures/Blocks/none normal",
                                                                   "Textures/Blocks/vert normal",
                                                                   "Textures/Blocks/ortho2 normal",
                                                                   "Textures/Blocks/ortho3 normal",
                                                                   "Textures/Blocks/ortho4 normal",
                                                                   "Textures/Blocks/diag2 normal",
                                                                   "Textures/Blocks/diag3 normal",
                                                                   "Textures/Blocks/diag4 normal" };
        private static string[] s_DiffuseMapNames = new string[] { "Textures/Blocks/none diffuse",
                                                                   "Textures/Blocks/vert diffuse",
                                                                   "Textures/Blocks/ortho2 diffuse",
                                                                   "Textures/Blocks/ortho3 diffuse",
                                                                   "Textures/Blocks/ortho4 diffuse",
                                                                   "Textures/Blocks/diag2 diffuse",
                                                                   "Textures/Blocks/diag3 diffuse",
                                                                   "Textures/Blocks/diag4 diffuse" };
        private static string[] s_GlowMapNames = new string[]  { "Textures/Misc/White1x1",
                                                                   "Textures/Blocks/vert glow",
                                                                   "Textures/Blocks/ortho2 glow",
                                                                   "Textures/Blocks/ortho3 glow",
                                                                   "Textures/Blocks/ortho4 glow",
                                                                   "Textures/Blocks/diag2 glow",
                                                                   "Textures/Blocks/diag3 glow",
                                                                   "Textures/Blocks/diag4 glow" };
        // Textures for various blocks mapped into structures parallel to their name lists above.
        // We init them in Init. Since block textures will be used in numerous places (and textures
        // ultimately come back to here to be fetched from the graphics module), it's worth it to
        // just fetch them once.
        private static Texture2D[] s_NormalMaps, s_DiffuseMaps, s_GlowMaps;
        #region Caching Support for repeated calculations
        /// <summary>
        /// Generates a row's contents [sans initialization] for DiagonalEdgeWalkTable
        /// given the fromDir by which an edge was approached, and values which is an array
        /// of clockwise rotation types, starting to the immediate right of fromDir and wrapping
        /// around.
        /// </summary>
        /// <param name="fromDir">Direction we are heading to and adding new edges</param>
        /// <param name="values">Contains RotationType values starting counterclockwise from fromDir and hopping around.</param>
        private static void SetDiagonalEdgeWalkRow(int fromDir, Block.RotationType[] values)
        {
            // These values differ, but they are mostly logically uniform.
            for (int toDir = 0; toDir < 4; toDir++)
            {
                // These values differ wildly, they are used to wrap around.
                for (int rotationType = 0; rotationType < 4; rotationType++)
                {
                    // Each row is written once per orientation: rotating both the from and to
                    // directions by the same quarter turns gives the same rotation type, so row
                    // fromDir covers all four orientations. Rows written later overwrite any cell
                    // an earlier row also reached.
                    s_DiagonalEdgeWalkTable[(fromDir + rotationType) % 4, (toDir + rotationType) % 4, rotationType] = values[toDir];
                }
            }
        }
        public static Vector2[] GetBlockPolyline(Block block, uint fromId, uint toId)
        {
            Block fromBlock = Block.FromId(fromId);
            Block toBlock = Block.FromId(toId);

            if (block != null && fromBlock != null && toBlock != null)
            {
                Coord bp = block.GridPosition;
                // The neighbour's grid offset is cast to a direction. This assumes the from and to
                // blocks are adjacent cells; a farther offset has no matching direction.
                return GetBlockPolyline(block,
                    (Block.Direction)(fromBlock.GridPosition - bp),
                    (Block.Direction)(toBlock.GridPosition - bp)
                   );
            }
            return null;
        }
        private static Vector2 DirToVec(Block.Direction dir)
        {
            return (Vector2)new Coord(dir);
        }
        public static Vector2[] GetBlockPolyline(Block block, Block.Direction fromDir, Block.Direction toDir)
        {
            if (block != null && block.HasConn(fromDir) && block.HasConn(toDir))
            {
                Vector2[] points;

                // Edge types after OrthogonalFour are the diagonal ones. This relies on the enum order
                // matching the texture name lists, where diag2 to diag4 come last.
                if (block.Type > Block.EdgeType.OrthogonalFour)      // Diagonal blocks
                {
                    Block.RotationType rotationType = s_DiagonalEdgeWalkTable[
                       (int)fromDir, (int)toDir, (int)block.Orientation];

                    // None walks in increasing direction order and Right walks in decreasing
                    // order.
                    int dir = (rotationType == Block.RotationType.None) ? ( 1) : (-1);
                    List<Vector2> blockpoints = new List<Vector2>();

                    // Starting one step behind fromDir means the first pass of the loop lands
                    // exactly on fromDir, so the polyline begins at the entry edge.
                    Block.Direction iter = fromDir - dir;    // cancel out first cycle
                    do
                    {
                        
                        iter += dir;

                        // Wrap 0 and 3 if it goes out of bounds
                        if ((int)iter < 0)
                        {
                            iter = Block.Direction.Down;
                        }
                        else if ((int)iter > 3)
                        {
                            iter = Block.Direction.Right;
                        }
                        blockpoints.Add(DirToVec(iter));
                    } while (iter != toDir);

                    points = blockpoints.ToArray();
                }
                else                                            // Cardinal blocks
                {
                    // A cardinal block bends through its own center, so a segment is entry edge,
                    // center, then exit edge.
                    points = new Vector2[] { DirToVec(fromDir), Vector2.Zero, DirToVec(toDir) };
                }

                Vector2 gridBlockCenters = BlockToWorld(block.GridPosition);

                for (uint i = 0; i < points.Length; i++)
                {
                    // The direction vectors have unit components, so halving the cell size puts
                    // each point on the cell's edge. For example, (1,0) becomes (0.346, 0) from
                    // the block center.
                    points[i] *= BLOCK_SCALE / 2;           // .5 is the difference from block center to
                                                            // from block center to one of the edges, since block
                                                            // blocks have size 1
                    points[i] += gridBlockCenters; 
                }

                return points;
            }
            return null;
        }
        /// <summary>
        /// With a null block or an unknown id, the node comes back as Invalid with
        /// NoDirection.
        /// </summary>
        public static SpellPatternNode GetSpellPatternNode(Block block, uint fromId, uint toId)
        {
            SpellPatternNode result = new SpellPatternNode();
            result.StepToNextNode = SpellDirection.NoDirection;
            result.Type = SpellConnectionType.Invalid;

            Block fromBlock = Block.FromId(fromId);
            Block toBlock = Block.FromId(toId);

            if (block != null && fromBlock != null && toBlock != null)
            {
                Coord mp = block.GridPosition;
                Block.EdgeType edge = block.Type;
                Block.Direction orientation = block.Orientation;

                Block.Direction fromDir = (Block.Direction)(fromBlock.GridPosition - mp);
                Block.Direction toDir = (Block.Direction)(toBlock.GridPosition - mp);
                
                result.StepToNextNode = (SpellDirection)toDir;
                                
                if (edge > Block.EdgeType.OrthogonalFour)      // Diagonal blocks
                {
                    Block.RotationType rotationType = s_DiagonalEdgeWalkTable[
                       (int)fromDir, (int)toDir, (int)block.Orientation];

                    int dir = (rotationType == Block.RotationType.None) ? (1) : (-1);
                    int steps = 0;

                    // The step counting mirrors the walk in GetBlockPolyline. Steps counts every
                    // direction visited, including fromDir.
                    Block.Direction iter = fromDir - dir;    // cancel out first cycle
                    do
                    {

                        iter += dir;

                        // Wrap 0 and 3 if it goes out of bounds
                        if ((int)iter < 0)
                        {
                            iter = Block.Direction.Down;
                        }
                        else if ((int)iter > 3)
                        {
                            iter = Block.Direction.Right;
                        }
                        ++steps;
                    } while (iter != toDir);

                    // Two visited directions make a one-step turn, three pass across the block,
                    // and four go the long way round to the opposite diagonal.
                    switch (steps)
                    {
                        case 2:
                            result.Type = SpellConnectionType.DiagonalTwo;
                            break;
                        case 3:
                            result.Type = SpellConnectionType.DiagonalThree;
                            break;
                        case 4:
                            result.Type = SpellConnectionType.DiagonalFour;
                            break;
                        default:
                            System.Diagnostics.Debug.Fail("Invalid number of transitions in "
                                + "Board::GetSpellPatternNode, with diagonal. Either it is less "
                                + "than 2 or greater than 4 belowe. This should have been caught"
                                + " previously on a tougher path drawing, before we get here.");
                            result.Type = SpellConnectionType.Invalid;
                            break;
                    }
                }
                else                                            // Cardinal blocks-blocks
                {
                    // The exit faces the entry, so the path goes straight across the block.
                    if (fromDir == Block.MirrorDirection(toDir))
                    {
                        result.Type = SpellConnectionType.Vertical;
                    }
                    else
                    {
                        result.Type = SpellConnectionType.OrthogonalTwo;
                    }
                }
            }

            return result;
        }
        #endregion
        #region Static and Utility Functions
        /// <summary>
        /// The root must wait for this to go to false to get started prepping.
        /// </summary>
        private static bool s_InTransit = false;
        /// <summary>
        /// Converts a board position to world coordinates (sometimes also
        /// called world space).
        /// </summary>
        /// <param name="c">Block position as found on the Board</param>
        /// <returns>Floating point position in world space relative to the board</returns>
        static public Vector2 BlockToWorld(Coord c)
        {
            // Cell (5,-5) maps to about (3.46, -3.46). The board is centred on the world origin.
            return (Vector2)c * BLOCK_SCALE;
        }
        /// <summary>
        /// Converts world coordinates (sometimes also called world space)
        /// to a board position.
        /// </summary>
        /// <param name="p">Floating point position in world space relative to the board</param>
        /// <returns>Block position as found on the Board</returns>
        static public Coord WorldToBlock(Vector2 p)
        {
            // Conversion back to a cell depends on how Coord turns a float vector into whole
            // numbers.
            return new Coord(p / BLOCK_SCALE);
        }
        static public CardinalDirection SnapToDirection(Vector2 v)
        {
            Vector2 BottomRightEdge = new Vector2(1, -1); // S = <1, -1>
            // The two dot products split the plane along the diagonals y = -x and y = x, so each
            // vector snaps to the nearest axis. For example, (0.2, 0.9) gives a P-dot of 1.1 (> 0)
            // and an S-dot of -0.7, which is Up. Vectors exactly on a diagonal fall to the side
            // where the test is not > 0.
            bool upperRight = Vector2.Dot(v, Vector2.One/*P = <1, 1>*/) > 0;
            bool lowerRight = Vector2.Dot(v, BottomRightEdge) > 0;
            CardinalDirection comp;
            if (upperRight)
            {
                if (lowerRight)
                {
                    comp = CardinalDirection.Right;
                }
                else
                {
                    comp = CardinalDirection.Up;
                }
            }
            else
            {
                if (lowerRight)
                {
                    comp = CardinalDirection.Down;
                }
                else
                {
                    comp = CardinalDirection.Left;
                }
            }
            return comp;
        }
        /// <summary>
        /// Updates a block's Drawable traits from its properties, notably from
        /// block.Orientation. 
        /// </summary>
        /// <param name="blockEntity">An Entity instance with 'Block' and 'Drawable' components.</param>
        static public void SetDrawableBlockProperties(Entity blockEntity)
        {
            using (new TimedBlock("Gameplay.SetDrawableBlockProperties"))
            {
                blockEntity.Scale = Vector2.One * BLOCK_SCALE;
                blockEntity.Attach(new Drawable());
                // The block Type indexes straight into the cached arrays, so Init must run first
                // and the EdgeType order must match the name lists.
                blockEntity.Drawable.NormalMap = s_NormalMaps[(int)blockEntity.Block.Type];
                blockEntity.Drawable.ZOrder = Gameplay.BLOCK_Z;
                blockEntity.Drawable.DiffuseMap = s_DiffuseMaps[(int)blockEntity.Block.Type];
                blockEntity.Drawable.IsDiffuseMapped = true;
                blockEntity.Drawable.IsGlowMapped = false;
                blockEntity.Drawable.GlowCoefficient = 1.0f;
                blockEntity.Drawable.GlowColor = Color.Cyan;
                blockEntity.Drawable.EmitGodRays = false;
                // Each orientation step is a quarter turn in radians.
                blockEntity.Rotation = (int)blockEntity.Block.Orientation * ((float)Math.PI / 2);
            }
        }
        static public bool OnBoard(Coord c)
        {
            // Both axes use the MIN_Y..MAX_Y range, giving -5..5, which is the 11 cells of
            // BOARD_DIM.
            return c.x <= MAX_Y && c.x >= MIN_Y && c.y <= MAX_Y && c.y >= MIN_Y;
        }
        static public uint CreateCursor(Color color)
        {
            var handle = Entity.Create();
            handle.Attach(new Drawable());
            handle.Drawable.DiffuseMapName = "Textures/Cursor";
            handle.Drawable.ModulationColor = color;
            handle.Drawable.IsGlowMapped = false;
            // The cursor draws at 0.55, just above blocks at BLOCK_Z 0.5.
            handle.Drawable.ZOrder = 0.55f;
            handle.Drawable.IsNormalMapped = false;
            handle.Scale = Vector2.One * BLOCK_SCALE;
            return handle.Id;
        }
        static public uint CreateGlowyLineSegment(Vector2 p0, Vector2 p1, float z, Color color,
            float width, float glow = 0f, float crep = 0f)
        {
            uint h = Entity.Create().Id;

            CreateGlowyLineSegment(h, p0, p1, z, color, width, glow, crep);

            return h;
        }
        static public void CreateGlowyLineSegment(uint entityId, Vector2 p0, Vector2 p1, float z, Color color,
            float width, float glow, float crep)
        {
            var handle = Entity.Find(entityId);

            if (handle != null)
            {
                handle.Attach(new Drawable());
                handle.Drawable.DiffuseMapName = "Textures/Misc/line_hard";
                handle.Drawable.ModulationColor = color;
                handle.Drawable.GlowMapName = "Textures/Misc/line_hard";
                handle.Drawable.GlowColor = color;
                handle.Drawable.GlowCoefficient = glow;
                handle.Drawable.CrepuscularMapName = "Textures/Misc/line_hard";
                handle.Drawable.CrepuscularColor = color;
                handle.Drawable.CrepuscularAttenuation = crep;
                handle.Drawable.ZOrder = z;
                handle.Drawable.IsNormalMapped = false;
                handle.Drawable.IsDiffuseMapped = false;
                handle.Drawable.IsGlowMapped = true;
                handle.Drawable.EmitGodRays = true;
                handle.Drawable.Alpha = .45f;

                float rot;
                float dy = p1.Y - p0.Y;
                float dx = p1.X - p0.X;

                // A vertical segment is forced to a quarter-turn rotation rather than sent through
                // Atan2.
                if (Math.Abs(dx) < 1e-8)
                {
                    rot = (float)Math.PI / 2;
                }
                else
                {
                    rot = (float)Math.Atan2(dy, dx);
                }

                float dist = (p1 - p0).Length();  // distance from p0 to p1
                Vector2 cen = (p1 + p0) / 2;      // center point of line
                // The texture is stretched to the full segment length along its own x axis, then
                // rotated and centred between the endpoints.
                handle.Scale = new Vector2(dist, width);
                handle.Rotation = rot;
                handle.Position = cen;
            }
        }
        static public bool IsTriggered(Keys key)
        {
            // True only on the frame the key goes from up to down, so holding a key fires once.
            return s_LastFrameKeyboard.IsKeyUp(key) && s_ThisFrameKeyboard.IsKeyDown(key);
        }
        static public bool IsTriggered(int playerIndex, Buttons button)
        {
            // playerIndex must be 0..3, the size of the pad state arrays.
            return s_LastFrameGamePad[playerIndex].IsButtonUp(button) && s_ThisFrameGamePad[playerIndex].IsButtonDown(button);
        }
        static public bool IsButtonDown(int playerIndex, Buttons button)
        {
            return s_ThisFrameGamePad[playerIndex].IsButtonDown(button);
        }
        /// <summary>
        /// Gets the gamer instance that corresponds to player i. The instance of
        /// gamer contains a gamertag, avatar data, and the like.
        /// </summary>
        /// <param name="playerIndex">0-3 (inc.)</param>
        /// <returns></returns>
        static public SignedInGamer GamerForPlayerIndex(int playerIndex)
        {
            // Returns null when no signed-in gamer holds that index.
            foreach (var g in Gamer.SignedInGamers)
                if (g.PlayerIndex == (PlayerIndex)playerIndex)
                    return g;
            return null;
        }
        #endregion
        #region Debug
        private static string FramerateString()
        {
            if (s_GameTime != null)
            {
                var f = s_GameTime.ElapsedGameTime;
                if (f.TotalSeconds > 0)
                {
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0}", 1.0/s_GameTime.ElapsedGameTime.TotalSeconds);
                }
                else
                {
                    return "infinite";
                }
            }
            return "?";
        }
        #endregion
        #region Initialization

        public static Vector2 ComputeScaleFromTexelSize(int width, int height)
        {
            // This maps a 1280x720 back buffer to a 16x9 unit view. For example, a 640x360 texture
            // scales to (8, 4.5).
            return new Vector2((float)width / 1280 * 16, (float)height / 720 * 9);
        }
        public static Vector2 ComputeScaleFromTexelSize(Vector2 textureExtents)
        {
            return new Vector2((float)textureExtents.X / 1280 * 16, (float)textureExtents.Y / 720 * 9);
        }
        public static float PixelsToOurUnits(float backBufferPixels)
        {
            // 80 pixels make one unit, since 1280 / 16 = 80.
            return backBufferPixels * (1f/80f);
        }
        /// <summary>
        /// Converts an offset given in back buffer pixels (1280 pixels across 16 units)
        /// into world units.
        /// </summary>
        /// <param name="x">Horizontal offset in pixels</param>
        /// <param name="y">Vertical offset in pixels</param>
        /// <returns></returns>
        public static Vector2 ComputeOurOffsetFromPixelOffset(float x, float y)
        {
            return new Vector2(PixelsToOurUnits(x), PixelsToOurUnits(y));
        }
        public static void Init()
        {
            Graphics g = AnnectoGame.TheGame.Graphics;
            g.DebugTextWriter.ScreenPosition = Vector2.One * 10;
            g.DebugTextWriter.GlobalTextScale = Vector2.One * 0.4f;
            
            // The texture arrays must be filled before any block drawable is set up.
            CacheBlockTextures(g, s_DiffuseMapNames, out s_DiffuseMaps);
            CacheBlockTextures(g, s_NormalMapNames,  out s_NormalMaps);
            CacheBlockTextures(g, s_GlowMapNames,    out s_GlowMaps);

            // The four lights sit at the board's diagonal corners, all at the same height.
            g.GlobalLights[0].Position = new Vector3(2.5f, 2.5f, .75f);
            g.GlobalLights[0].Color = Color.Azure;
            g.GlobalLights[0].Attenuation = 1.0f;
            g.GlobalLights[1].Position = new Vector3(-2.5f,  2.5f, .75f);
            g.GlobalLights[1].Color = Color.MintCream;
            g.GlobalLights[1].Attenuation = 1.0f;
            g.GlobalLights[2].Position = new Vector3(2.5f, -2.5f, .75f); 
            g.GlobalLights[2].Color = Color.Ivory;
            g.GlobalLights[2].Attenuation = 1.0f;
            g.GlobalLights[3].Position = new Vector3(-2.5f,  -2.5f, .75f); 
            g.GlobalLights[3].Color = Color.MediumSlateBlue;
            g.GlobalLights[3].Attenuation = 1.0f;

            GameState.OnTransition += SyncUiTransitions;
        }
        // Fire this at the beginning and end of the grand transition game transition
        private static void SyncUiTransitions(GameState next, GameState prev, bool pushNotPop)
        {
            // Every transition first syncs the UI queue. Only an entry with no transition running
            // then queues a 1/8 s wait before clearing s_InTransit.
            s_UiActions.QSync();

            if (!s_InTransit && next != null)
            {
                // Entering for first time
                s_InTransit = true;

                s_UiActions.QWait(null, 1.0 / 8);
                s_UiActions.QFunc(() => { s_InTransit = false; });
            }
        }
        public static RestrictedActionQueueProxy UiActions { get { return new RestrictedActionQueueProxy(s_UiActions); } }
        private static ActionQueue s_UiActions = new ActionQueue();

        #region Graphics Cache Support
        private static void CacheBlockTextures(Graphics g, string[] names, out Texture2D[] textures)
        {
            textures = new Texture2D[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                textures[i] = g.GetTextureByName(names[i]);
            }
        }
        #endregion
        /// <summary>
        /// Handles all the random numbers
        /// </summary>
        static public Random Rand = new Random();
        #endregion
        #region Update and shut down

        public static void Update(GameTime gameTime)
        {
            using (new TimedBlock("Gameplay.Update"))
            {
                s_GameTime = gameTime;
                // The last keyboard state starts at its default value, so a key held at the first
                // update counts as triggered.
                s_LastFrameKeyboard = s_ThisFrameKeyboard;
                s_ThisFrameKeyboard = Keyboard.GetState();

                // Ping-pong these for perf
                var tmp = s_LastFrameGamePad;
                s_LastFrameGamePad = s_ThisFrameGamePad;
                s_ThisFrameGamePad = tmp;

                for (int i = 0; i < 4; i++)
                {
                    s_ThisFrameGamePad[i] = GamePad.GetState((PlayerIndex)i);
                }

                // Update things like action sequences, etc...
                s_UiActions.Update(gameTime);
            }
        }

        private static KeyboardState s_LastFrameKeyboard, s_ThisFrameKeyboard;
        private static GamePadState[] s_LastFrameGamePad = new GamePadState[4], s_ThisFrameGamePad = new GamePadState[4] {
            new GamePadState(), new GamePadState(), new GamePadState(), new GamePadState() };
        private static GameTime s_GameTime;

        /// <summary>
        /// A matrix that is indexed by X and Y from 0-3, where each is a Block::BlockDirection (with value 0-3) from which an agent has arrived at the current position, 
        /// and where it wants to travel to from there. The value at [X][Y] (where X=Y is ignored, and where these are a reflectional due to requiriment of different entry and exit directions)
        /// describes what kind of edge you need to travel across to get from X to Y, as represented by the Block.RotationType enum type. A value of Block.RotationType.None
        /// walks round the block's sides counterclockwise (Right, Up, Left, Down), and Block.RotationType.Right walks them clockwise.
        /// </summary>
        private static Block.RotationType[,,] s_DiagonalEdgeWalkTable = new Block.RotationType[4, 4, 4];

        static Gameplay()
        {
            // Quick doc on indexing this
            // dir -> dir -> clockwise offset of dir that it applies to [so it's valid for two different dirs too]
            // Whichever one is the others, counterclockwise offset we know.
            // Section x is the from direction x. At the axes of x, y is the direction of travel
            // the two Y pairs.... i.e. [2, Y] and [ Y, 2] we know things about it. Notice that
            // the [2, 2] case seems wierd, but that's because we are in a loop calculation in the
            // next phase, and so we don't reference that state.
            SetDiagonalEdgeWalkRow(0, new Block.RotationType[]
            {
                    Block.RotationType.Right,
                    Block.RotationType.None,
                    Block.RotationType.Right,
                    Block.RotationType.Right
            });
            SetDiagonalEdgeWalkRow(1, new Block.RotationType[]
            {
                    Block.RotationType.Right,
                    Block.RotationType.Right,
                    Block.RotationType.Right,
                    Block.RotationType.Right
            });
            SetDiagonalEdgeWalkRow(2, new Block.RotationType[]
            {
                    Block.RotationType.None,
                    Block.RotationType.None,
                    Block.RotationType.Right,
                    Block.RotationType.None
            });
            SetDiagonalEdgeWalkRow(3, new Block.RotationType[]
            {
                    Block.RotationType.None,
                    Block.RotationType.None,
                    Block.RotationType.Right,
                    Block.RotationType.Right
            });
        }

        public static void ShutDown()
        {
        }
        #endregion
        #region GameplayData type -- the reason for the class
        /// <summary>
        /// This is the payload for building up the CompletedCycle
        /// struct. When the complete cycle is discovered, we fill out
        /// this struct, and it gets event broadcasted. Only the FoundCompletedCycle
        /// hook supplies this argument.
        /// </summary>
        public struct CompletedCycle
        {
            #region Exposed members
            /// <summary>
            /// The list of blocks forming the cycle, in up to four distinct path segments,
            /// along with the directional object that started the cycle
            /// </summary>
            public Path CyclePath;
            /// <summary>
            /// The blocks for which an entity will need to be created to clear
            /// those blocks.
            /// </summary>
            public List<Block> InteriorBlocks;
            #endregion
            #region Hidden members become exposed
            int m_PlayerIndex;
            int m_ComboLevel;
            Vector2 m_CenterPt;
            Vector2 m_HalfExt;
            Block.CycleWinding m_Winding;
            #endregion
            public CompletedCycle(Path cycle, List<Block> interior, int playerIndex,
                                  int comboLevel, Block.CycleWinding winding)
            {
                // Hold on to these for the payload
                CyclePath = cycle;
                InteriorBlocks = interior;

                // Compute a little more info
                Vector2 minPt, maxPt;
                // The min and max start at opposite extremes, so the first found block sets both.
                minPt = Vector2.One * float.MaxValue;
                maxPt = Vector2.One * float.MinValue;
                m_CenterPt = Vector2.Zero;
                foreach (var b in cycle.Blocks)
                {
                    Entity e = Entity.Find(b);
                    if (e != null)
                    {
                        m_CenterPt += e.Position;
                        // Each block adds half a cell on every side, so the extents cover whole
                        // cells, not just block centers.
                        minPt = Vector2.Min(minPt, e.Position - Vector2.One * (Gameplay.BLOCK_SCALE) * .5f);
                        maxPt = Vector2.Max(maxPt, e.Position + Vector2.One * (Gameplay.BLOCK_SCALE) * .5f);
                    }
                }
                // Divides by every block in the path, including ones whose entity was not found,
                // so missing entities pull the center toward the origin. An empty path divides by
                // zero.
                m_CenterPt /= cycle.Blocks.Count;
                m_HalfExt = (maxPt - minPt) * .5f;

                // Fill out needed members
                m_PlayerIndex = playerIndex;
                m_ComboLevel = comboLevel;
                m_Winding = winding;

                // Unused ATM
                SpellPattern = null;
                SpellFound = false;
            }
            #region Accessors for hidden members
            public int ScoringPlayerIndex { get { return m_PlayerIndex; } }
            public int ComboLevel { get { return m_ComboLevel; } }
            public Vector2 Center { get { return m_CenterPt; } }
            public Vector2 HalfExtents { get { return m_HalfExt; } }
            public Block.CycleWinding Winding { get { return m_Winding; } }
            #endregion
            /// <summary>
            /// The Word that was spelled out in a spell
            /// </summary>
            public SpellPatternNode[] SpellPattern;
            /// <summary>
            /// Word was found, if there were no spells then we don't have a word -- also we use this flag
            /// to deactivate when we don't find spells.
            /// </summary>
            public bool SpellFound;
        }
        #endregion

        #region Enums
        /// <summary>
        /// Cardinal directions.
        /// </summary>
        public enum CardinalDirection { Left = 0, Up, Right, Down };

        public enum Mode { NotPlaying, SinglePlayer, Multiplayer };

        #endregion
    }
}
