/*
 * Loads the spell definitions from content and matches a completed block cycle against them. Load
 * builds a name-to-index lookup and, for each definition, four versions of its node pattern whose
 * step directions are turned by 0 to 3 quarter turns. Find and GetSpellFromCycle read these
 * tables, so Load must run before either. A cycle matches a spell when, for some rotation and some
 * start node, walking the cycle in its winding direction gives the pattern node by node.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

using DaldeDex.Logic;
using DaldeDex;

namespace Annecto
{
    static class SpellManager
    {
        /// <summary>
        /// Indexed by [definition, rotation]. Rotation j holds the definition's pattern with every
        /// step direction advanced by j modulo 4.
        /// </summary>
        private static SpellPatternNode[,][] s_SpellPatterns;
        private static SpellDefinition[] s_SpellDefinitions;

        /// <summary>
        /// Maps a spell name to its index in s_SpellDefinitions and in the first dimension of
        /// s_SpellPatterns.
        /// </summary>
        private static Dictionary<string, int> s_SpellDefLookup;

        static SpellManager()
        {
            s_SpellDefLookup = new Dictionary<string, int>();
        }

        public static void Load()
        {
            s_SpellDefinitions = AnnectoGame.TheGame.Content.Load<SpellDefinition[]>("Spells");

            // rotate spell node directions
            s_SpellPatterns = new SpellPatternNode[s_SpellDefinitions.Length, 4][];
            for (int i = 0; i < s_SpellDefinitions.Length; ++i)
            {
                SpellDefinition def = s_SpellDefinitions[i];
                // Dictionary.Add throws if two definitions share a name.
                s_SpellDefLookup.Add(def.Name, i);
                for (int j = 0; j < 4; ++j)
                {
                    SpellPatternNode[] nodes = new SpellPatternNode[def.Pattern.Length];
                    for (int k = 0; k < def.Pattern.Length; ++k)
                    {
                        nodes[k] = def.Pattern[k];
                        // Adds j quarter turns and wraps, e.g. a step of 3 with j = 2 becomes (3 +
                        // 2) % 4 = 1.
                        nodes[k].StepToNextNode = (SpellDirection)(((int)def.Pattern[k].StepToNextNode + j) % 4);
                    }
                    s_SpellPatterns[i, j] = nodes;
                }
            }
        }

        public static IEnumerable<SpellDefinition> AllDefinitions
        {
            get
            {
                return s_SpellDefinitions;
            }
        }

        /// <summary>
        /// Returns null for a name that is not in the loaded set.
        /// </summary>
        public static SpellDefinition Find( String spellName )
        {
            if( s_SpellDefLookup.ContainsKey( spellName ) )
            {
                return s_SpellDefinitions[ s_SpellDefLookup[ spellName ] ];
            }

            return null;
        }

        /// <summary>
        /// Returns the first definition, in load order, whose pattern matches the cycle, or null if
        /// none does.
        /// </summary>
        public static SpellDefinition GetSpellFromCycle(Gameplay.CompletedCycle completeCycle)
        {
            List<uint> cycle = completeCycle.CyclePath.Blocks;
            for (int i = 0; i < s_SpellDefinitions.Length; ++i)
            {
                // Only patterns of the same length are tried, which lets the walk below wrap on
                // the pattern length.
                if (cycle.Count == s_SpellDefinitions[i].Pattern.Length)
                {
                    for (int dir = 0; dir < 4; ++dir)
                    {
                        var spellPattern = s_SpellPatterns[i, dir];
                        for (int j = 0; j < cycle.Count; ++j)
                        {
                            // Each cycle node equal to the rotated pattern's first node is a
                            // candidate start.
                            if (completeCycle.SpellPattern[j].Equals(spellPattern[0]))
                            {
                                int cycleIndex = j;
                                // Clockwise cycles are walked forward and all others backward.
                                int delta = completeCycle.Winding == Block.CycleWinding.Clockwise ? 1 : -1;

                                bool matches = true;
                                for (int k = 0; k < spellPattern.Length; ++k)
                                {
                                    if (!spellPattern[k].Equals(completeCycle.SpellPattern[cycleIndex]))
                                    {
                                        matches = false;
                                        break;
                                    }

                                    cycleIndex += delta;
                                    // Wraps both ways. With length 4, walking backward from 0
                                    // turns -1 into 3 and reads 0, 3, 2, 1. Walking forward from
                                    // 2, the modulo turns 4 into 0 and reads 2, 3, 0, 1.
                                    if (cycleIndex < 0)
                                    {
                                        cycleIndex = spellPattern.Length - 1;
                                    }
                                    cycleIndex %= spellPattern.Length;
                                }

                                if (matches)
                                {
                                    return s_SpellDefinitions[i];
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
