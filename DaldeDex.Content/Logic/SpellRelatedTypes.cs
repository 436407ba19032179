namespace DaldeDex.Logic
{
    public enum SpellDirection
    {
        Right = 0,
        Up = 1,
        Left = 2,
        Down = 3,
        // A node that no step was found for.
        NoDirection = -1,
    }

    public enum SpellConnectionType
    {
        /// <summary>
        /// Values skip 0, 3 and 4, so only these five connection types can appear in a spell
        /// pattern.
        /// </summary>
        Invalid = -1,
        Vertical = 1,
        OrthogonalTwo = 2,
        DiagonalTwo = 5,
        DiagonalThree = 6,
        DiagonalFour = 7,
    }
}
