/*
 * Draws a string through a SpriteBatch at its owner's position, scaled so the font's full line
 * height becomes one world unit. The font is fetched by name through a caller-supplied delegate.
 * Setting the text, font, justification or scale mode recomputes a pre-scale and a pixel origin in
 * CalculateDimensions. Draw forwards to whichever of two draw routines the scale mode selected.
 * Order matters: Init (run when attached), then getFontDelegate, then FontName, all before Text,
 * Justification or AutoScaleLength, since those read the font and Init supplies the empty text
 * that FontName refilters.
 */
namespace DaldeDex.Graphics
{
    using System;
    using System.Text;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using static DaldeDex.Graphics.Graphics;

    /// <summary>
    /// Text drawn so its height is one world unit before owner scaling, with the origin set by
    /// justification.
    /// </summary>
    public class TextObject : Component<TextObject>
    {
        /// <summary>
        /// Measured as a whole to get a line height that does not vary with the current text.
        /// </summary>
        public const string ALL_CHARACTERS =
            " !\"#$%&'()*+,-/0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~";

        /// <summary>
        /// Each value picks the point of the measured text box, in font pixels, that is placed at
        /// the owner's position.
        /// </summary>
        public enum JustificationType
        {
            TopLeft = 0,
            TopCenter,
            TopRight,
            MiddleLeft,
            MiddleCenter,
            MiddleRight,
            BottomLeft,
            BottomCenter,
            BottomRight
        }

        /// <summary>
        /// Maps a font name to a SpriteFont; the FontName setter is its only caller here.
        /// </summary>
        public delegate SpriteFont GetFontDelegate(string n);

        /// <summary>
        /// Target size in world units. The measured line height is divided into it, and so is the
        /// text width when auto-scaling is off.
        /// </summary>
        public const float DEFAULT_TEXT_DIMENSION = 1.0f;

        private DrawLayerType m_DrawLayer;
        public DrawLayerType DrawLayer { get { return m_DrawLayer; } }

        private JustificationType m_Justification;

        public JustificationType Justification
        {
            get { return m_Justification; }
            set { m_Justification = value; CalculateDimensions(); }
        }

        /// <summary>
        /// True gives the uniform pre-scale and AutoScaleDraw; false stretches each axis and uses
        /// UserScaleDraw.
        /// </summary>
        private bool m_AutoScaleLength;

        public bool AutoScaleLength
        {
            get { return m_AutoScaleLength; }
            // Both setters recompute dimensions and need a font already set.
            set
            {
                m_AutoScaleLength = value;
                if (m_AutoScaleLength)
                {
                    m_CurrentDrawDelegate = AutoScaleDraw;
                }
                else
                {
                    m_CurrentDrawDelegate = UserScaleDraw;
                }
                CalculateDimensions();
            }
        }

        private string m_Text;
        /// <summary>
        /// Characters the font lacks become spaces so drawing cannot throw on them. Requires a
        /// font.
        /// </summary>
        public string Text { get { return m_Text; }
            set {
                var b = new StringBuilder();
                foreach (char c in value)
                {
                    // Each character is checked on its own, so any character missing from the font
                    // becomes one space and the text keeps its length.
                    if (m_Font.Characters.Contains(c))
                    {
                        b.Append(c);
                    }
                    else
                    {
                        b.Append(' ');
                    }
                }
                m_Text = b.ToString();
                CalculateDimensions();
            }
        }

        private Color m_TextColor;
        public Color TextColor { get { return m_TextColor; } set { m_TextColor = value; } }
        /// <summary>
        /// Alpha 0.5 stores byte 127; values outside 0..1 are clamped.
        /// </summary>
        public float Alpha { get { return m_TextColor.A / 255.0f; } set{ m_TextColor.A = (byte)(MathHelper.Clamp(value, 0, 1) * 255); } }
        private SpriteFont m_Font;

        /// <summary>
        /// Must be assigned before FontName is set, since that setter calls it directly.
        /// </summary>
        public GetFontDelegate getFontDelegate = null;

        public SpriteFont Font { get { return m_Font; } }

        private string m_FontName;
        public string FontName { get { return m_FontName; }
            set {
                // The font delegate must be assigned first. Reassigning Text refilters it against
                // the new font's characters.
                m_Font = getFontDelegate(value);
                m_FontName = value;
                Text = Text;
                CalculateDimensions();
            }
        }

        private SpriteEffects m_SpriteEffects;

        public SpriteEffects SpriteEffect { get { return m_SpriteEffects; } set { m_SpriteEffects = value; } }

        private float m_ZOrder;
        /// <summary>
        /// Kept within 0..1, the SpriteBatch layer depth range; 1.5 is stored as 1.
        /// </summary>
        public float ZOrder { get { return m_ZOrder; } set { m_ZOrder = MathHelper.Clamp(value, 0.0f, 1.0f); } }

        /// <summary>
        /// Font-pixel to world-unit factor from CalculateDimensions; the owner's scale multiplies
        /// it at draw time.
        /// </summary>
        private Vector2 m_PreScale;

        public Vector2 PreScale { get { return m_PreScale; } }

        /// <summary>
        /// Kept in unscaled font pixels, because DrawString applies the origin before scaling, so
        /// justification works at any scale.
        /// </summary>
        private Vector2 m_Origin;

        private delegate void DrawDelegate(SpriteBatch s);

        private DrawDelegate m_AutoScaleDrawDelegate = null;
        private DrawDelegate m_UserScaleDrawDelegate = null;

        /// <summary>
        /// Draw calls this. It stays null until Init runs, so Draw before Init throws.
        /// </summary>
        private DrawDelegate m_CurrentDrawDelegate = null;

        /// <summary>
        /// Without an explicit layer the text goes on the game board layer.
        /// </summary>
        public TextObject()
        {
            m_DrawLayer = DrawLayerType.GameBoardLayer;
        }

        public TextObject(DrawLayerType drawLayer)
        {
            m_DrawLayer = drawLayer;
        }

        /// <summary>
        /// Justification starts at TopLeft because the enum default is 0.
        /// </summary>
        public override void Init()
        {
            m_AutoScaleDrawDelegate = AutoScaleDraw;
            m_UserScaleDrawDelegate = UserScaleDraw;
            m_CurrentDrawDelegate = m_AutoScaleDrawDelegate;
            // Set on the field rather than through the setter, because the setter would recompute
            // dimensions before any font exists.
            m_AutoScaleLength = true;
            // Gives the FontName setter a non-null text to refilter the first time a font is
            // assigned.
            m_Text = "";
        }

        public override void ShutDown()
        {
            // Do nothing.
        }

        /// <summary>
        /// Must run between SpriteBatch Begin and End and after a font is set.
        /// </summary>
        public void Draw(SpriteBatch sb)
        {
            m_CurrentDrawDelegate(sb);
        }

        private void CalculateDimensions()
        {
            // Height comes from the full character set and width from the current text. If the set
            // measures 900 by 32 and the text "Hi" is 20 wide, the result is (20, 32).
            Vector2 unitDimensions = m_Font.MeasureString(TextObject.ALL_CHARACTERS);
            unitDimensions.X = m_Font.MeasureString(m_Text).X;
            if (m_AutoScaleLength)
            {
                // Uniform scale keeps aspect; a 32 pixel line height gives 1/32 per axis. The
                // other branch stretches width to one unit as well.
                m_PreScale = Vector2.One * (DEFAULT_TEXT_DIMENSION / unitDimensions.Y);
            }
            else
            {
                // With (20, 32) this gives (1/20, 1/32), so the text fills one unit on each axis
                // before owner scaling.
                m_PreScale = new Vector2(DEFAULT_TEXT_DIMENSION / unitDimensions.X, DEFAULT_TEXT_DIMENSION / unitDimensions.Y);
            }
            // With (20, 32), MiddleCenter gives an origin of (10, 16), centring the text on the
            // owner. No case matches a value outside the enum, so the previous origin is kept.
            switch (m_Justification)
            {
                case JustificationType.TopLeft:
                    {
                        m_Origin = new Vector2(0, 0);
                        break;
                    }
                case JustificationType.TopCenter:
                    {
                        m_Origin = new Vector2(unitDimensions.X * 0.5f, 0);
                        break;
                    }
                case JustificationType.TopRight:
                    {
                        m_Origin = new Vector2(unitDimensions.X, 0);
                        break;
                    }
                case JustificationType.MiddleLeft:
                    {
                        m_Origin = new Vector2(0, unitDimensions.Y * 0.5f);
                        break;
                    }
                case JustificationType.MiddleCenter:
                    {
                        m_Origin = new Vector2(unitDimensions.X * 0.5f, unitDimensions.Y * 0.5f);
                        break;
                    }
                case JustificationType.MiddleRight:
                    {
                        m_Origin = new Vector2(unitDimensions.X, unitDimensions.Y * 0.5f);
                        break;
                    }
                case JustificationType.BottomLeft:
                    {
                        m_Origin = new Vector2(0, unitDimensions.Y);
                        break;
                    }
                case JustificationType.BottomCenter:
                    {
                        m_Origin = new Vector2(unitDimensions.X * 0.5f, unitDimensions.Y);
                        break;
                    }
                case JustificationType.BottomRight:
                    {
                        m_Origin = new Vector2(unitDimensions.X, unitDimensions.Y);
                        break;
                    }
            }
        }

        private void AutoScaleDraw(SpriteBatch sb)
        {
            // Y is negated because world Y points up while screen Y points down. Only the owner's
            // Y scale is used here.
            sb.DrawString(m_Font, m_Text, new Vector2(Owner.Position.X, -Owner.Position.Y), m_TextColor, 0, m_Origin, m_PreScale * Owner.Scale.Y, m_SpriteEffects, m_ZOrder);
        }

        private void UserScaleDraw(SpriteBatch sb)
        {
            // Each axis is multiplied by the owner's matching scale. Rotation is passed as 0, so
            // the owner's Rotation never turns the text in either draw routine.
            sb.DrawString(m_Font, m_Text, new Vector2(Owner.Position.X, -Owner.Position.Y), m_TextColor, 0, m_Origin, new Vector2(m_PreScale.X * Owner.Scale.X, m_PreScale.Y * Owner.Scale.Y), m_SpriteEffects, m_ZOrder);
        }
    }
}
