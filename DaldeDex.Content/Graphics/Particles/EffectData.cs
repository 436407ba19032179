/*
 * Describes a particle effect as a named list of emitter settings and works out how long the whole
 * effect runs from them.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Content;


namespace DaldeDex.Graphics.Particles
{
    public sealed class EffectData
    {
        public string Name { get; set; }
        public List<EmitterData> Emitters;

        public double TotalDuration { 
            get { 
                if (Emitters.Count > 0) {
                    // Each emitter ends after its delay, its emission time and one particle
                    // lifetime, so delay 0.5, duration 2 and lifetime 1 ends at 3.5. Max throws on
                    // an empty sequence, so the guard above returns 0.
                    return Emitters.Max(emitter => emitter.StartDelay + emitter.Duration + emitter.Lifetime);
                }
                return 0.0;
            } 
        }
    }
}
