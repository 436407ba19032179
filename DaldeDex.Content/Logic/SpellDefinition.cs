/*
 * Holds spell data (a name, a colour as four RGBA floats, texture names and a pattern of
 * connection steps), plus a board layout made of positioned, oriented blocks.
 */
using System;

namespace DaldeDex.Logic
{
    public struct SpellPatternNode: IEquatable<SpellPatternNode>
    {
        public SpellConnectionType Type;
        public SpellDirection StepToNextNode;

        public bool Equals(SpellPatternNode other)
        {
            // Equal only when both the connection type and the step to the next node match.
            return Type == other.Type && StepToNextNode == other.StepToNextNode;
        }
    }

    public class SpellDefinition
    {
        public string Name;
        public float R;
        public float G;
        public float B;
        public float A;
        public string GameTextureName;
        public string BookDescriptionTextureName;
        public SpellPatternNode[] Pattern;
    }

    public class BoardDescription
    {
        /// <summary>
        /// These numbers match SpellConnectionType wherever both define a kind, for example
        /// DiagonalTwo is 5 in each, and Unassigned takes -1 as Invalid does.
        /// </summary>
        public enum EdgeType
        {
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

        /// <summary>
        /// Same numbers as SpellDirection, with NAD at -1 where SpellDirection has NoDirection.
        /// </summary>
        public enum Direction
        {
            NAD = -1,
            Right = 0,
            Up = 1,
            Left = 2,
            Down = 3,
        }

        public struct Block
        {
            public int X;
            public int Y;
            public EdgeType Type;
            public Direction Orient;
        }

        public Block[] Blocks;

    }
}
