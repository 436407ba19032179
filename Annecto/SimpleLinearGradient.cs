/*
 * Draws a two-colour horizontal blend from two quads that share one layer, position and scale. The
 * back quad shows a plain white texture tinted with the left colour. The front quad is sorted just
 * above it and shows a gradient texture tinted with the right colour. The constructor only stores
 * settings, Init creates both entities, the property setters push changes onto them, and ShutDown
 * kills them.
 */
using Microsoft.Xna.Framework;

using DaldeDex;
using DaldeDex.Graphics;

namespace Annecto
{
    /// <summary>
    /// A simple horizontal gradient without any animations or modifications.
    /// </summary>
    internal class SimpleLinearGradient
    {
        /// <summary>
        /// No entities exist yet. The position starts at the origin and the scale at one, which are
        /// the values a first Init gives both quads.
        /// </summary>
        public SimpleLinearGradient (Graphics.DrawLayerType whichLayer, Color leftColor, Color rightColor)
        {
            m_DrawLayer = whichLayer;
            m_LeftColor = leftColor;
            m_RightColor = rightColor;
            m_Scale = Vector2.One;
        }

        /// <summary>
        /// Left, Right, Position and Scale all reach the entities, so they may be set only between
        /// Init and ShutDown.
        /// </summary>
        public Color Left
        {
            get { return m_LeftColor; }
            set {
                m_LeftColor = value;
                // Only the back quad takes the left colour; the front quad is left as it was.
                Entity.Find( m_BackId ).Drawable.ModulationColor = m_LeftColor;
            }
        }

        public Color Right
        {
            get { return m_RightColor; }
            set
            {
                m_RightColor = value;
                // Only the front quad takes the right colour, and its gradient texture lies over
                // the back one.
                Entity.Find( m_ForeId ).Drawable.ModulationColor = m_RightColor;
            }
        }

        public Vector2 Position
        {
            get { return m_Position; }
            set
            {
                m_Position = value;
                // Both quads get the same position, and the same scale below, so they keep
                // overlapping exactly.
                Entity.Find( m_ForeId ).Position = m_Position;
                Entity.Find( m_BackId ).Position = m_Position;
            }
        }

        public Vector2 Scale
        {
            get { return m_Scale; }
            set
            {
                m_Scale = value;
                Entity.Find( m_ForeId ).Scale = m_Scale;
                Entity.Find( m_BackId ).Scale = m_Scale;
            }
        }

        public void Init()
        {
            var entBck = Entity.Create();
            m_BackId = entBck.Id;
            entBck.Attach( new Drawable( m_DrawLayer ) );
            entBck.Drawable.IsDiffuseMapped = true;
            entBck.Drawable.IsGlowMapped = false;
            entBck.Drawable.IsLit = false;
            entBck.Drawable.IsNormalMapped = false;
            entBck.Drawable.EmitGodRays = false;
            entBck.Drawable.ModulationColor = m_LeftColor;
            entBck.Drawable.DiffuseMapName = "Textures/Misc/White1x1";
            entBck.Position = Position;
            entBck.Scale = Scale;

            var entFore = Entity.Create();
            m_ForeId = entFore.Id;
            entFore.Attach( new Drawable( m_DrawLayer ) );
            entFore.Drawable.IsDiffuseMapped = true;
            entFore.Drawable.IsGlowMapped = false;
            entFore.Drawable.IsLit = false;
            entFore.Drawable.IsNormalMapped = false;
            entFore.Drawable.EmitGodRays = false;
            entFore.Drawable.ModulationColor = m_RightColor;
            entFore.Drawable.DiffuseMapName = "Textures/Misc/OpacityGradient";
            // The fore quad must sort above the back one for its gradient to show over it.
            entFore.Drawable.ZOrder = entBck.Drawable.ZOrder + 0.0625f; // min limit to avoid z-fighting
            entFore.Position = Position;
            entFore.Scale = Scale;
        }

        public void ShutDown()
        {
            // Only the entities are removed; the stored colours, position and scale remain, so a
            // later Init rebuilds the quads with them.
            Entity.Kill( m_BackId );
            Entity.Kill( m_ForeId );
        }

        Graphics.DrawLayerType m_DrawLayer;
        /// <summary>
        /// Set by Init; the setters and ShutDown find the quads through these ids.
        /// </summary>
        uint m_BackId;
        Color m_LeftColor, m_RightColor;
        Vector2 m_Position, m_Scale;
        uint m_ForeId;
    }
}
