/*
 * Lists the block and curse kinds a level can spawn, and the settings for each level: cycles
 * needed, a time limit and a list of spawn entries.
 */
using System.Collections.Generic;


namespace DaldeDex.Logic
{

    public enum SpawnType
    {
        /// <summary>
        /// The values from None to DiagonalFour count up from 0 to 7, the same numbers
        /// BoardDescription.EdgeType gives these kinds explicitly.
        /// </summary>
        None,
        Vertical,
        OrthogonalTwo,
        OrthogonalThree,
        OrthogonalFour,
        DiagonalTwo,
        DiagonalThree,
        DiagonalFour,
        CurseFrost,
        CurseDisease,
        CurseDoom,
        CurseSpite,

        // Where the curses start, after the plain blocks.
        STANDARD_MAX = CurseFrost,
    }

    public class LevelConfiguration
    {
        public int CyclesNeeded;
        public int TimeLimitInSeconds;
        public List<SpawnEntry> SpawnEntries;

        public LevelConfiguration()
        {
            // A new configuration starts with an empty entry list, so entries can be added right
            // away.
            SpawnEntries = new List<SpawnEntry>();
        }

        public struct SpawnEntry
        {
            public int Percent;
            public SpawnType SpawnType;

            public SpawnEntry(int percent, SpawnType type)
            {
                Percent = percent;
                SpawnType = type;
            }
        }
    }
}
