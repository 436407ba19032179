/*
 * Builds a static 5 by 5 board of blocks, four coloured cursors and sixteen outline lines, and
 * keeps every created entity id so the whole set can be killed later. Init creates everything and
 * must run first, since it is the only place the id list is made. Each cursor is snapped to an
 * edge, corner or middle of the board. Each colour outlines one quarter of the board. ShutDown
 * kills every stored id, and Rebuild runs ShutDown and then Init.
 */
using DaldeDex;
using DaldeDex.Logic;
using Microsoft.Xna.Framework;

namespace Annecto
{
    /// <summary>
    /// Bounds: (-4, -5), (-8, -1)
    /// </summary>
    class FauxBoard
    {
        /// <summary>
        /// The bounds are inclusive, so x runs -8..-4 and y runs -5..-1. Integer division puts the
        /// middle column at -6 and the middle row at -3.
        /// </summary>
        private const int BOUNDS_X_LO = -8;
        private const int BOUNDS_X_HI = -4;
        private const int BOUNDS_Y_LO = -5;
        private const int BOUNDS_Y_HI = -1;
        /// <summary>
        /// Holds the 25 blocks, 4 cursors and 16 line ids that Init creates, in that order. It is
        /// null until Init runs.
        /// </summary>
        private System.Collections.Generic.List<uint> m_Ents;
        public void Init()
        {
            m_Ents = new System.Collections.Generic.List<uint>();
            // Both loops include their upper bound, so they create 5 × 5 = 25 block entities.
            for (int x = BOUNDS_X_LO; x <= BOUNDS_X_HI; ++x)
            {
                for (int y = BOUNDS_Y_LO; y <= BOUNDS_Y_HI; ++y)
                {
                    Coord c = new Coord(x, y);
                    Entity ent = Entity.Create();
                    ent.Attach(new Block(Block.EdgeType.Vertical, Block.Direction.Up));
                    Gameplay.SetDrawableBlockProperties(ent);
                    ent.Block.GridPosition = c;
                    ent.Position = Gameplay.BlockToWorld(c);
                    m_Ents.Add(ent.Id);
                }
            }
            Color[] colors = new Color[] { Colors.Player1, Colors.Player2, Colors.Player3, Colors.Player4 };
            for (int i = 0; i < 4; ++i)
            {
                // Each nonzero component of the direction's Coord is snapped to the matching edge,
                // and a zero component goes to the middle. For example, x > 0 with y == 0 gives
                // (-4, -3).
                Coord playerStart = new Coord((Block.Direction)i);
                if (playerStart.x > 0)
                {
                    playerStart.x = BOUNDS_X_HI;
                }
                else if (playerStart.x < 0)
                {
                    playerStart.x = BOUNDS_X_LO;
                }
                else
                {
                    playerStart.x = (BOUNDS_X_HI + BOUNDS_X_LO) / 2;
                }
                if (playerStart.y > 0)
                {
                    playerStart.y = BOUNDS_Y_HI;
                }
                else if (playerStart.y < 0)
                {
                    playerStart.y = BOUNDS_Y_LO;
                }
                else
                {
                    playerStart.y = (BOUNDS_Y_HI + BOUNDS_Y_LO) / 2;
                }

                // Cursor i uses colors[i]. Its id goes into the same list as the blocks, so
                // ShutDown removes it too.
                uint cursor = Gameplay.CreateCursor(colors[i]);
                Entity.Find(cursor).Position = Gameplay.BlockToWorld(playerStart);
                
                m_Ents.Add(cursor);
            }

            // Each row holds the four corners of one quarter of the board, and all four quarters
            // share the centre (-6, -3). Row 0 is (-6,-3), (-6,-1), (-8,-1), (-8,-3), the low-x
            // high-y quarter. Rows 1 to 3 cover low-x low-y, high-x high-y and high-x low-y.
            Vector2[,] linePoints = new Vector2[4, 4];
            linePoints[0, 0] = Gameplay.BlockToWorld(new Coord((BOUNDS_X_LO + BOUNDS_X_HI) / 2, (BOUNDS_Y_LO + BOUNDS_Y_HI) / 2));
            linePoints[0, 1] = Gameplay.BlockToWorld(new Coord((BOUNDS_X_LO + BOUNDS_X_HI) / 2, BOUNDS_Y_HI));
            linePoints[0, 2] = Gameplay.BlockToWorld(new Coord(BOUNDS_X_LO, BOUNDS_Y_HI));
            linePoints[0, 3] = Gameplay.BlockToWorld(new Coord(BOUNDS_X_LO, (BOUNDS_Y_LO + BOUNDS_Y_HI) / 2));

            linePoints[1, 0] = Gameplay.BlockToWorld(new Coord((BOUNDS_X_LO + BOUNDS_X_HI) / 2, BOUNDS_Y_LO));
            linePoints[1, 1] = Gameplay.BlockToWorld(new Coord((BOUNDS_X_LO + BOUNDS_X_HI) / 2, (BOUNDS_Y_LO + BOUNDS_Y_HI) / 2));
            linePoints[1, 2] = Gameplay.BlockToWorld(new Coord(BOUNDS_X_LO, (BOUNDS_Y_LO + BOUNDS_Y_HI) / 2));
            linePoints[1, 3] = Gameplay.BlockToWorld(new Coord(BOUNDS_X_LO, BOUNDS_Y_LO));

            linePoints[2, 0] = Gameplay.BlockToWorld(new Coord(BOUNDS_X_HI, (BOUNDS_Y_LO + BOUNDS_Y_HI) / 2));
            linePoints[2, 1] = Gameplay.BlockToWorld(new Coord(BOUNDS_X_HI, BOUNDS_Y_HI));
            linePoints[2, 2] = Gameplay.BlockToWorld(new Coord((BOUNDS_X_LO + BOUNDS_X_HI) / 2, BOUNDS_Y_HI));
            linePoints[2, 3] = Gameplay.BlockToWorld(new Coord((BOUNDS_X_LO + BOUNDS_X_HI) / 2, (BOUNDS_Y_LO + BOUNDS_Y_HI) / 2));

            linePoints[3, 0] = Gameplay.BlockToWorld(new Coord(BOUNDS_X_HI, BOUNDS_Y_LO));
            linePoints[3, 1] = Gameplay.BlockToWorld(new Coord(BOUNDS_X_HI, (BOUNDS_Y_LO + BOUNDS_Y_HI) / 2));
            linePoints[3, 2] = Gameplay.BlockToWorld(new Coord((BOUNDS_X_LO + BOUNDS_X_HI) / 2, (BOUNDS_Y_LO + BOUNDS_Y_HI) / 2));
            linePoints[3, 3] = Gameplay.BlockToWorld(new Coord((BOUNDS_X_LO + BOUNDS_X_HI) / 2, BOUNDS_Y_LO));

            for (int side = 0; side < 4; ++side)
            {
                for (int point = 0; point < 4; ++point)
                {
                    Vector2 endpointA = linePoints[side, point];
                    // The wrap from point 3 back to point 0 closes each quarter into four edges.
                    // The quarter in row i takes the same colour as cursor i.
                    Vector2 endpointB = linePoints[side, (point + 1) % 4];
                    InGame.CycleHighlightLine p = new InGame.CycleHighlightLine(endpointA, endpointB, Vector2.Zero, colors[side], 0.7f, 1f);
                    p.Init();
                    // Each line is updated once with 1 right after Init. After that only its
                    // LineId is kept.
                    p.Update(1);
                    m_Ents.Add(p.LineId);
                }
            }
        }
        public void ShutDown()
        {
            foreach (uint ent in m_Ents)
            {
                Entity.Kill(ent);
            }
            // Clearing the list means a second ShutDown kills nothing twice.
            m_Ents.Clear();
        }
        public void Rebuild()
        {
            // The order matters: the old entities are killed before Init replaces the list with
            // new ones.
            ShutDown();
            Init();
        }
    }
}
