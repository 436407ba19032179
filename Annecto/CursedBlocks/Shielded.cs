/*
 * A curse that marks a block as shielded: its overlay fades in after a delay given at construction
 * and is held at zero rotation on every frame. Advance has no per-turn effect. The static
 * IntersectLineSegment tests a line segment against a square box around each shielded block and
 * reports whether any box lies on it.
 */
using System.Linq;
using System.Collections.Generic;

using DaldeDex;
using DaldeDex.Logic;
using DaldeDex.Control;
using Microsoft.Xna.Framework;

using Color = Microsoft.Xna.Framework.Color;

namespace Annecto.CursedBlocks
{
    /// <summary>
    /// A 'shielded' curse: blocks the cycle path.
    /// </summary>
    internal class Shielded : Curse
    {
        private double m_FadeInDelay;

        public Shielded(uint blockId, double fadeInDelay)
            : base(blockId)
        {
            m_FadeInDelay = fadeInDelay;
        }

        protected override string OverlayTextureDiffuse => "Textures/Blocks/shield";
        protected override string OverlayTextureGlow => "Textures/Blocks/shield";

        public override bool SuspendBlockFromBoard => false;

        public static bool IntersectLineSegment(Vector2 v0, Vector2 v1)
        {
            // Entries whose block entity is null are skipped, because their position is needed for
            // the box.
            IEnumerable<Entity> shieldEntities =
                Curse.AllCursedBlocks
                .Where(kvPair => (kvPair.Value as Shielded) != null && kvPair.Value.BlockEntity != null)
                .Select(kvPair => kvPair.Value.BlockEntity);

            // The direction is normalised so that the ray's hit distance is in the same units as
            // edgeLength.
            Vector2 v = v1 - v0;
            float edgeLength = v.Length();
            v /= edgeLength;
            Ray ray = new Ray(new Vector3(v0, 0f), new Vector3(v, 0f));

            // Each box is a unit cell of ±0.5 in x and y, converted by ToAnnectoUnits, and ±1 in
            // z, so the z = 0 ray lies inside its depth.
            Vector3 boundingDelta = new Vector3(-0.5f, -0.5f, -1).ToAnnectoUnits();
            Vector3 otherBoundingDelta = -1 * boundingDelta;

            foreach (Entity shield in shieldEntities)
            {
                Vector3 shieldCenter = new Vector3(shield.Position, 0);
                BoundingBox shieldBounds = new BoundingBox(
                    min: shieldCenter + boundingDelta, max: shieldCenter + otherBoundingDelta);
                // Intersects gives the distance along the ray to the box, or null on a miss; it
                // gives 0 when v0 is already inside the box.
                float? intersects = shieldBounds.Intersects(ray);

                // This limits the infinite ray to the segment. For a segment from (0,0) to (3,0),
                // a box starting at x = 2 hits at 2 ≤ 3, but a box starting at x = 5 gives 5 > 3
                // and does not count.
                if (intersects != null
                    && intersects.Value <= edgeLength)
                {
                    return true;
                }
            }

            return false;
        }

        public override void Init()
        {
            base.Init();

            OverlayDrawable.Alpha = 0.0f;
            // Alpha rises to 0.2 over 0.125 s after the delay, and the glow starts just as the
            // alpha fade ends.
            Actions.QAction(OverlayEntity, new FadeAlpha(0.2f), delay: m_FadeInDelay, duration: 0.125d);
            Actions.QAction(OverlayEntity, new FadeGlow(0.5f), delay: m_FadeInDelay + 0.125, duration: 0.125d);
            OverlayEntity.Rotation = 0.0f;
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            // The rotation is reset after the base update on every frame, so the shield always
            // draws unrotated.
            OverlayEntity.Rotation = 0.0f;
        }

        public override void Advance(
            InGame inGameState,
            Board board,
            KeyValuePair<Coord, uint>[] boardBlocks)
        {
        }
    }
}
