/*
 * Draws a rectangle outline from four entities, each a white 1x1 texture scaled into a bar and
 * tinted with the box colour. Position is the box centre and Scale its full width and height. Each
 * bar is centred on one edge. Callers construct the box, call Init to create the bars, and call
 * ShutDown to kill them. Every property setter re-applies all five settings to all four bars
 * through AdjustLines.
 */
using Microsoft.Xna.Framework;

using DaldeDex;
using DaldeDex.Graphics;

namespace Annecto
{
    internal class SquareBox
    {
        private Color m_Color;
        private Vector2 m_Position;
        private Vector2 m_Scale;
        private float m_LineWidth;
        private float m_ZOrder;
        /// <summary>
        /// Entity ids of the right, top, left and bottom bars, set by Init.
        /// </summary>
        private uint m_LineIdR, m_LineIdT, m_LineIdL, m_LineIdB;

        /// <summary>
        /// Each setter calls AdjustLines, which looks up the line entities, so it should be used
        /// only after Init and before ShutDown.
        /// </summary>
        public Color Color { get { return m_Color; } set { m_Color = value; AdjustLines (); } }
        public Vector2 Position { get { return m_Position; } set { m_Position = value; AdjustLines (); } }
        public Vector2 Scale { get { return m_Scale; } set { m_Scale = value; AdjustLines (); } }
        public float ZOrder { get { return m_ZOrder; } set { m_ZOrder = value; AdjustLines (); } }
        public float LineWidth { get { return m_LineWidth; } set { m_LineWidth = value; AdjustLines (); } }

        /// <summary>
        /// Only stores values; no entities exist until Init is called.
        /// </summary>
        public SquareBox (Color color, float lineWidth, Vector2 position, Vector2 scale)
        {
            m_Color = color;
            m_LineWidth = lineWidth;
            m_Position = position;
            m_Scale = scale;
        }

        private uint CreateLine ()
        {
            Entity line = Entity.Create ();
            line.Attach (new Drawable (Graphics.DrawLayerType.GameBoardLayer));
            line.Drawable.IsDiffuseMapped = true;
            line.Drawable.IsGlowMapped = false;
            line.Drawable.IsLit = false;
            line.Drawable.IsNormalMapped = false;
            line.Drawable.EmitGodRays = false;
            line.Drawable.DiffuseMapName = "Textures/Misc/White1x1";
            line.Drawable.ModulationColor = Color.White;

            // conveniently set the ZOrder here; AdjustLines() will use it later
            m_ZOrder = line.Drawable.ZOrder;
            return line.Id;
        }

        /// <summary>
        /// Each CreateLine call overwrites m_ZOrder with the drawable's default ZOrder, so a ZOrder
        /// set before Init is lost.
        /// </summary>
        public void Init ()
        {
            m_LineIdT = CreateLine ();
            m_LineIdR = CreateLine ();
            m_LineIdB = CreateLine ();
            m_LineIdL = CreateLine ();

            AdjustLines ();
        }

        public void ShutDown ()
        {
            Entity.Kill (m_LineIdT);
            Entity.Kill (m_LineIdR);
            Entity.Kill (m_LineIdB);
            Entity.Kill (m_LineIdL);
        }

        /// <summary>
        /// Example: position (0,0), scale (2,1), width 0.1. The top bar sits at (0,0.5) with scale
        /// (2.1,0.1), spanning x from -1.05 to 1.05. The right bar sits at (1,0) with scale
        /// (0.1,0.9), spanning y from -0.45 to 0.45, where the top bar begins.
        /// </summary>
        private void AdjustLines ()
        {
            var lt = Entity.Find (m_LineIdT);
            lt.Position = m_Position + 0.5f * m_Scale.Y * Vector2.UnitY;
            // The top and bottom lines are widened by the line width so they cover the corners;
            // the side lines are shortened by it so they stop where those begin.
            lt.Scale = new Vector2 (m_Scale.X + m_LineWidth, m_LineWidth);
            lt.Drawable.ModulationColor = m_Color;
            lt.Drawable.ZOrder = m_ZOrder;

            var lr = Entity.Find (m_LineIdR);
            lr.Position = m_Position + 0.5f * m_Scale.X * Vector2.UnitX;
            lr.Scale = new Vector2 (m_LineWidth, m_Scale.Y - m_LineWidth);
            lr.Drawable.ModulationColor = m_Color;
            lr.Drawable.ZOrder = m_ZOrder;

            var lb = Entity.Find (m_LineIdB);
            lb.Position = m_Position - 0.5f * m_Scale.Y * Vector2.UnitY;
            lb.Scale = new Vector2 (m_Scale.X + m_LineWidth, m_LineWidth);
            lb.Drawable.ModulationColor = m_Color;
            lb.Drawable.ZOrder = m_ZOrder;

            var ll = Entity.Find (m_LineIdL);
            ll.Position = m_Position - 0.5f * m_Scale.X * Vector2.UnitX;
            ll.Scale = new Vector2 (m_LineWidth, m_Scale.Y - m_LineWidth);
            ll.Drawable.ModulationColor = m_Color;
            ll.Drawable.ZOrder = m_ZOrder;
        }
    }
}
