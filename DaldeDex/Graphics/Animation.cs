using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeDex.Graphics
{
    public class Animation
    {
        public enum LoopStyle
        {
            Forever,
            Finish
        }
        public enum PlayDirection
        {
            Forward,
            Reverse
        }

        /// <summary>
        /// Texture object this animation extrapolates from
        /// </summary>
        public Texture2D Texture { get { return m_Texture; } }
        /// <summary>
        /// Engine assigned unique identifier
        /// </summary>
        public uint Id { get { return m_UniqueID; } }
        /// <summary>
        /// Is the animation currently playing or stopped?
        /// </summary>
        public bool Paused { get { return m_Paused; } set { m_Paused = value; } } 
        /// <summary>
        /// How will the animation loop?
        /// </summary>
        public LoopStyle Looping { get; set; }
        /// <summary>
        /// Which way will the animation play?
        /// </summary>
        public PlayDirection Direction { get; set; }
        /// <summary>
        /// Duration of the animation playback
        /// </summary>
        public double PlayDuration { get { return (m_SecondsPerCell * m_TotalCells); } set { m_SecondsPerCell = value / m_TotalCells; } }
        /// <summary>
        /// Index of the currently displayed cell in the cell array
        /// </summary>
        public int CurrentCellIndex { get { return m_CurrentCellIndex; } }
        /// <summary>
        /// Rectangle describing the bounds within the texture currently being displayed for the animation
        /// </summary>
        public Rectangle CurrentCell { get { return m_AnimationCells[m_CurrentCellIndex]; } }
        /// <summary>
        /// Valid only when cells were generated and their count matches the total; the default
        /// constructor leaves this false.
        /// </summary>
        public bool IsValid { get { return (m_AnimationCells.Count > 0 && m_TotalCells > 0 && m_AnimationCells.Count == m_TotalCells); } }
        /// <summary>
        /// Default constructor, sets bare-bone default values, no cell information.  The animation is not yet valid.
        /// </summary>
        public Animation()
        {
            m_TotalCells = 0;
            m_SecondsPerCell = 0;
            m_SecondsSinceUpdate = 0;
            m_Paused = false;
            m_AnimationCells = new List<Rectangle>();
            m_CurrentCellIndex = 0;
            Looping = LoopStyle.Forever;
            Direction = PlayDirection.Forward;
            // Ids come from a shared static counter that starts at 1 and increments per instance
            // without any locking.
            m_UniqueID = ID_GEN++;
        }
        /// <summary>
        /// Constructor to generate an animation sheet from a tiled spritesheet
        /// </summary>
        /// <param name="tex">Source Texture object containing tiled animation cells</param>
        /// <param name="rows">Number of rows of cells contained within the texture</param>
        /// <param name="cols">Number of columns of cells in the texture</param>
        /// <param name="cells">Total number of animation cells contained in the spritesheet</param>
        /// <param name="runTime">Duration to play the animation through.</param>
        public Animation(Texture2D tex, int rows, int cols, int cells, double runTime)
        {
            m_Texture = tex;
            m_Paused = false;

            // A cells value of zero, or one larger than the grid holds, falls back to rows * cols,
            // so a 4x4 sheet with cells = 20 yields 16 cells.
            m_TotalCells = (cells != 0 && cells <= (rows * cols) ? cells : (rows * cols));
            // Seconds per cell is the run time split evenly, e.g. 2.0 seconds over 16 cells gives
            // 0.125 seconds per cell.
            m_SecondsPerCell = (runTime / m_TotalCells);
            m_SecondsSinceUpdate = 0;
            // Cell sizes are computed as floats and truncated per rectangle, so a 100 pixel wide
            // sheet with 3 columns gives cells 33 wide at x = 0, 33 and 66.
            float w = (float)m_Texture.Width / cols;
            float h = (float)m_Texture.Height / rows;
            m_AnimationCells = new List<Rectangle>(m_TotalCells);
            int currentRow = -1;
            for (int i = 0; i < m_TotalCells; ++i)
            {
                float x = (i % cols) * w;
                // The row counter starts at -1 and advances whenever the column wraps to zero, so
                // cell 0 already lands on row 0.
                if ((i % cols) == 0) currentRow++;
                float y = currentRow * h;
                m_AnimationCells.Add(new Rectangle((int)x, (int)y, (int)w, (int)h));
            }
            Looping = LoopStyle.Forever;
            Direction = PlayDirection.Forward;
            m_UniqueID = ID_GEN++;
        }


        public void Update(GameTime gt)
        {
            if (m_Paused) return;
            m_SecondsSinceUpdate += gt.ElapsedGameTime.TotalSeconds;
            // Several cells may be stepped in one frame when the elapsed time spans more than one
            // cell, keeping playback speed independent of frame rate. The leftover time carries
            // into the next update. A run time of zero leaves the animation on its cell.
            while (m_SecondsPerCell > 0 && m_SecondsSinceUpdate > m_SecondsPerCell)
            {
                m_SecondsSinceUpdate -= m_SecondsPerCell;
                Step();
            }
        }

        /// <summary>
        /// Advances exactly one cell regardless of elapsed time or the paused flag. Forever wraps
        /// around in either direction, Finish holds on the last cell going forward or on cell 0
        /// going in reverse.
        /// </summary>
        public void Step()
        {
            
            switch (Looping)
            {
                case LoopStyle.Forever:
                    switch (Direction)
                    {
                        case PlayDirection.Forward:
                            // Modulo by the total cell count wraps back to cell 0 after the last
                            // one, and throws when the total is zero.
                            m_CurrentCellIndex = (m_CurrentCellIndex + 1) % m_TotalCells;
                            break;
                        case PlayDirection.Reverse:
                            m_CurrentCellIndex--;
                            if (m_CurrentCellIndex < 0) m_CurrentCellIndex = m_TotalCells-1;
                            break;
                    }
                    break;
                case LoopStyle.Finish:
                    switch (Direction)
                    {
                        case PlayDirection.Forward:
                            if (m_CurrentCellIndex < m_TotalCells - 1) m_CurrentCellIndex++;
                            break;
                        case PlayDirection.Reverse:
                            if (m_CurrentCellIndex > 0) m_CurrentCellIndex--;
                            break;
                    }
                    break;
            }
        }

        private Texture2D m_Texture;

        private static uint ID_GEN= 1;
        private uint m_UniqueID;
        private bool m_Paused;
        private int m_CurrentCellIndex;
        private List<Rectangle> m_AnimationCells;
        private double m_SecondsPerCell;
        private double m_SecondsSinceUpdate;
        private int m_TotalCells;
    }
}
