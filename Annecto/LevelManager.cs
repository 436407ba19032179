/*
 * Tracks level progression and picks which block type spawns next. Load fills the regular and
 * endgame level lists from content, and it must run before JumpTo, because JumpTo indexes or
 * divides by the endgame list's count when the index is past the regular levels. JumpTo selects a
 * configuration, resets the per-level counters, rebuilds a 100-slot spawn table from the level's
 * percentages and raises OnLevelChange. IncrementCyclesCompleted counts cycles and calls Next once
 * the level's quota is reached. SpawnBlock draws a type from the table through SelectSpawnType,
 * builds and attaches the block, and hands back an onLand callback that applies any curse when the
 * block lands.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using DaldeDex;
using DaldeDex.Logic;
using Action = System.Action;
using Microsoft.Xna.Framework.Content;
using Block = DaldeDex.Logic.Block;

#endregion

namespace Annecto
{
    internal static class LevelManager
    {
        public const int LEVELED_AREA_RADIUS = Board.MAX_Y;
        public delegate void LevelCompleteDelegate(int newLevelIndex);
        
        /// <summary>
        /// Starts as an empty lambda so JumpTo can invoke it without a null check when nobody has
        /// subscribed.
        /// </summary>
        public static LevelCompleteDelegate OnLevelChange = (int l) => {};
        private static List<LevelConfiguration> s_Levels;
        /// <summary>
        /// Each slot stands for one percent of spawn probability, and SelectSpawnType picks one
        /// slot uniformly at random.
        /// </summary>
        private static SpawnType[] s_SpawnTable;
        /// <summary>
        /// -1 means no level has been entered yet, and IsEndgameLevel counts that value as endgame.
        /// </summary>
        private static int s_CurrentLevelIndex = -1;

        private static List<LevelConfiguration> s_EndgameLevels;
        /// <summary>
        /// Cycles through the endgame list once the regular levels run out; with 10 regular and 4
        /// endgame levels, index 15 gives (15 - 10) % 4 = 1.
        /// </summary>
        private static int EndGameLevelIndex
        {
            get
            {
                return (s_CurrentLevelIndex - s_Levels.Count) % s_EndgameLevels.Count;
            }
        }

        /// <summary>
        /// Cycles finished on the current level; JumpTo resets it to zero, so each level starts its
        /// count from zero.
        /// </summary>
        private static int s_CombinedCompletedCycleCount = 0;
        /// <summary>
        /// Doom curse blocks that have spawned but not yet landed, so SelectSpawnType can refuse a
        /// second one before the first shows up in Curse.AllCursedBlocks.
        /// </summary>
        private static int s_PendingDoomCurseCount = 0;

        static LevelManager()
        {
            // Empty lists so the fields are never null; Load replaces them with the content data.
            s_Levels = new List<LevelConfiguration>();
            s_EndgameLevels = new List<LevelConfiguration>();
            s_SpawnTable = new SpawnType[100];
        }


        public static void Next()
        {
            // Also reached from IncrementCyclesCompleted when the cycle quota is met.
            JumpTo(s_CurrentLevelIndex + 1);
        }

        public static void Reset()
        {
            JumpTo(0);
        }

        public static void JumpTo(int levelIndex)
        {
            s_CurrentLevelIndex = levelIndex;
            s_CombinedCompletedCycleCount = 0;
            s_PendingDoomCurseCount = 0;

            LevelConfiguration level;

            // Indices past the regular list, or negative ones, fall through to the endgame list,
            // which repeats cyclically.
            if (levelIndex >= 0 && levelIndex < s_Levels.Count)
            {
                level = s_Levels[levelIndex];
            }
            else
            {
                level = s_EndgameLevels[EndGameLevelIndex];
            }

            // Reset spawn table
            int entriesFilled = 0;
            // Each entry fills as many consecutive slots as its Percent; entries of 70 and 30 fill
            // slots 0 to 69 with the first type and 70 to 99 with the second, so a uniform draw
            // gives a 70 percent chance to the first.
            foreach (var entry in level.SpawnEntries)
            {
                for (int i = 0; i < entry.Percent; i++)
                {
                    if (entriesFilled < 100)
                    {
                        s_SpawnTable[entriesFilled++] = entry.SpawnType;
                    }
                    else
                    {
                        throw new Exception("Spawning probabilities for this level added up to more than 100 percent!");
                    }
                }
            }
            // A total under 100 would leave slots from an earlier level in the table, so both
            // shortfall and excess are rejected.
            if (entriesFilled != 100)
            {
                throw new Exception("Spawning probabilities for this level did not add up to 100 percent!");
            }

            OnLevelChange(s_CurrentLevelIndex);
        }

        /// <summary>
        /// Every full pass through the endgame list maps to one step past the regular count. With
        /// 10 regular and 4 endgame levels, indices 10 to 13 give 10 * 10^1.1 ≈ 125 cycles, and
        /// indices 14 to 17 give 10 * 11^1.1 ≈ 139.
        /// </summary>
        private static int EndgameCyclesNeeded(int levelIndex)
        {
            // Rebase this number so that we always start calculating from the first endgame level
            levelIndex = (levelIndex - s_Levels.Count) / s_EndgameLevels.Count + s_Levels.Count;
            return (int)(10.0 * Math.Pow(levelIndex, 1.1));
        }

        public static int CurrentCyclesNeeded
        {
            get
            {
                return IsEndgameLevel ? EndgameCyclesNeeded(s_CurrentLevelIndex) : s_Levels[s_CurrentLevelIndex].CyclesNeeded;
            }
        }

        public static int CurrentCyclesCompleted
        {
            get
            {
                return s_CombinedCompletedCycleCount;
            }
        }

        public static float AdvancementProgress
        {
            get
            {
                // Fraction of the quota done; 3 of 12 cycles gives 0.25.
                return (float)CurrentCyclesCompleted / (float)CurrentCyclesNeeded;
            }
        }

        public static void IncrementCyclesCompleted()
        {
            s_CombinedCompletedCycleCount++;

            // Equality suffices because Next calls JumpTo, which resets the count to zero as soon
            // as the quota is hit.
            if (CurrentCyclesCompleted == CurrentCyclesNeeded)
                Next();
        }

        public static TimeSpan CurrentTimeLimit
        {
            get
            {
                // The configured limit is whole seconds, passed as the seconds field of a
                // TimeSpan.
                return new TimeSpan(0, 0, IsEndgameLevel ? s_EndgameLevels[EndGameLevelIndex].TimeLimitInSeconds : s_Levels[s_CurrentLevelIndex].TimeLimitInSeconds);
            }
        }

        public static int LevelNumber
        {
            get
            {
                return s_CurrentLevelIndex + 1;
            }
        }

        public static bool IsEndgameLevel
        {
            get
            {
                return s_CurrentLevelIndex >= s_Levels.Count ||
                    s_CurrentLevelIndex == -1;
            }
        }

        /// <summary>
        /// Rejection sampling: draws from the spawn table until the result passes the filters, so a
        /// rejected type is simply redrawn.
        /// </summary>
        public static SpawnType SelectSpawnType(Coord projectedLandingCoord, Board board, bool curseAllowed)
        {
            using (new Profiler.TimedBlock("LevelManager.SelectSpawnType"))
            {
                bool validSpawn;
                SpawnType result;
                do
                {
                    validSpawn = true;
                    result = s_SpawnTable[Gameplay.Rand.Next(100)];

                    // Filtering
                    if (result == SpawnType.CurseDoom)
                    {
                        // Don't allow too many DoomCurse blocks on the board
                        // NOTE: our timing isn't perfect, so we account for the pending doom curse blocks
                        if (Curse.AllCursedBlocks.Count(c => c.Value as CursedBlocks.DoomCurse != null) >= 1 || s_PendingDoomCurseCount >= 1)
                            validSpawn = false;

                        // Don't allow doom blocks to spawn in the outside columns
                        if (Math.Abs(projectedLandingCoord.x) >= 4)
                            validSpawn = false;

                        // Don't let them drop right on the floor
                        if (projectedLandingCoord.y <= -4)
                            validSpawn = false;
                    }

                    // With curses disallowed, only standard types can come out of the loop.
                    if (!curseAllowed)
                    {
                        // Filter out all curse types
                        if (result == SpawnType.CurseDoom ||
                            result == SpawnType.CurseDisease ||
                            result == SpawnType.CurseFrost)
                        {
                            validSpawn = false;
                        }
                    }
                }
                while (!validSpawn);

                return result;
            }
        }

        /// <summary>
        /// The caller must invoke onLand when the block lands, because for curse types that is when
        /// the curse is applied; for standard types onLand is null.
        /// </summary>
        public static void SpawnBlock(Entity spawnedEntity, Coord spawnCoord, Coord projectedLandingCoord, Board board, bool curseAllowed, out Action onLand)
        {
            using (new Profiler.TimedBlock("LevelManager.SpawnBlock"))
            {
                spawnedEntity.Position = Gameplay.BlockToWorld(spawnCoord);
                SpawnType spawnType = LevelManager.SelectSpawnType(projectedLandingCoord, board, curseAllowed);

                Block.EdgeType edgeType = Block.EdgeType.DiagonalFour;
                // Standard spawn types are cast straight to EdgeType, so their numeric values must
                // match the corresponding edge types.
                if ((int)spawnType < (int)SpawnType.STANDARD_MAX)
                {
                    edgeType = (Block.EdgeType)spawnType;
                }
                else
                {
                    switch (spawnType)
                    {
                        case SpawnType.CurseFrost:
                        case SpawnType.CurseDisease:
                            edgeType = Block.EdgeType.OrthogonalFour;
                            break;
                        case SpawnType.CurseDoom:
                            edgeType = Block.EdgeType.DiagonalFour;
                            break;
                    }
                }

                using (new Profiler.TimedBlock("LevelManager.SpawnBlock: create and attach"))
                {
                    Block spawnedBlock;
                    using (new Profiler.TimedBlock("LevelManager.SpawnBlock: create"))
                    {
                        // The block gets a random facing from the four directions 0 to 3.
                        spawnedBlock = new Block(edgeType, (Block.Direction)Gameplay.Rand.Next(4));
                    }
                    using (new Profiler.TimedBlock("LevelManager.SpawnBlock: attach"))
                    {
                        spawnedEntity.Attach(spawnedBlock);
                    }
                    spawnedBlock.GridPosition = spawnCoord;
                }

                switch (spawnType)
                {
                    case SpawnType.CurseFrost:
                        onLand = () => Curse.Add(spawnedEntity.Id, new CursedBlocks.FrostCurse(spawnedEntity.Id), board, Curse.AddFlags.PlaySound);
                        break;
                    case SpawnType.CurseDisease:
                        onLand = () => Curse.Add(spawnedEntity.Id, new CursedBlocks.DiseaseCurse(spawnedEntity.Id), board, Curse.AddFlags.PlaySound);
                        break;
                    case SpawnType.CurseDoom:
                        // Counted when spawned and released only when the block lands, unless a
                        // JumpTo has cleared the count since. If onLand is never invoked, further
                        // doom spawns stay blocked until the next JumpTo.
                        s_PendingDoomCurseCount++;
                        // Captured so that a landing after a level change does not decrement a
                        // count that JumpTo already zeroed, which would push it below zero.
                        int spawnLevelIndex = s_CurrentLevelIndex;
                        onLand = () =>
                        {
                            if (spawnLevelIndex == s_CurrentLevelIndex)
                                s_PendingDoomCurseCount--;
                            Curse.Add(spawnedEntity.Id, new CursedBlocks.DoomCurse(spawnedEntity.Id), board, Curse.AddFlags.PlaySound);
                        };
                        break;
                    default:
                        onLand = null;
                        break;
                }
            }
        }

        public static void Load()
        {
            // Loaded through the XNA content pipeline under the asset names "Levels" and
            // "EndGameLevels".
            s_Levels = AnnectoGame.TheGame.Content.Load<List<LevelConfiguration>>("Levels");
            s_EndgameLevels = AnnectoGame.TheGame.Content.Load<List<LevelConfiguration>>("EndGameLevels");
        }
    }
}
