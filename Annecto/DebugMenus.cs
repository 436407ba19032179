/*
 * Builds the root debug menu as label and action pairs and pushes it as a new game state. One
 * entry opens the color-tweaking state; the other only shows the highest particle count the
 * particle system has recorded.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using DaldeDex;
using DaldeDex.Graphics;
using DaldeDex.Graphics.Particles;

using Action = System.Action;
using ContentManager = Microsoft.Xna.Framework.Content.ContentManager;

#endregion

namespace Annecto
{
    /// <summary>
    /// Defines menu hierarchy for debug purposes.
    /// </summary>
    static class DebugMenus
    {
        /// <summary>
        /// First menu to push.
        /// </summary>
        public static void PushRoot()
        {
            var items = new List<KeyValuePair<string, Action>>();

            items.Add(new KeyValuePair<string, Action>("Tweak Colors", () =>
            {
                GameState.Push<TweakState>();
            }));

            // The label is turned into text once, when the menu is built, so it shows the count at
            // that moment and does nothing when chosen.
            items.Add(new KeyValuePair<string, Action>(ParticleSystem.HighestNumberOfParticlesForAnySystem.ToString(), () =>
            {
                //NOTE: No action.
            }));

            GameState.Push(new DebugMenu(items));
        }
    }
}
