/*
 * Draws a horizontal bar of colour stops split into SimpleLinearGradient pieces, with the selected
 * Value always placed at the bar's centre. The left half stretches the colour range from 0 to
 * Value, and the right half stretches the range from Value to 1, so the two halves usually have
 * different scales. Every setter that affects the layout stores its input and then calls
 * RecreateGradients, which destroys and rebuilds all pieces. Init must run before any other
 * member, because it creates the lists and the outline.
 */
using System.Collections.Generic;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Annecto
{
    class LinearGradientPicker
    {
        private SquareBox m_Outline;
        /// <summary>
        /// The ordered stops are Left, any mid colours, then Right. After Init there are always at
        /// least two. The Left and Right setters and ClearMidColors keep the first and last entries
        /// matching m_LeftColor and m_RightColor.
        /// </summary>
        private List<Color> m_Colors;
        /// <summary>
        /// Holds the pieces currently drawn. Every rebuild shuts them all down before creating new
        /// ones.
        /// </summary>
        private List<SimpleLinearGradient> m_Gradients;
        private float m_Value;
        private Color m_LeftColor;
        private Color m_RightColor;
        private Vector2 m_Position;
        private Vector2 m_Scale;
        public void ClearMidColors()
        {
            m_Colors.Clear();
            m_Colors.Add(m_LeftColor);
            m_Colors.Add(m_RightColor);
            RecreateGradients();
        }
        /// <summary>
        /// Inserting at Count - 1 places the colour just before Right, so mid colours appear left
        /// to right in the order they were added.
        /// </summary>
        public void AddMidColor(Color color)
        {
            m_Colors.Insert(m_Colors.Count - 1, color);
            RecreateGradients();
        }
        private void RecreateGradients()
        {
            foreach (SimpleLinearGradient grad in m_Gradients)
            {
                grad.ShutDown();
            }
            m_Gradients.Clear();
            int count = m_Colors.Count - 1;
            // With count stops-minus-one segments, each segment covers 1/count of the value range.
            // Three colours give two segments of 0.5 each.
            float segmentLength = 1f / count;
            // At m_Value 1 this equals count, so it is pulled back to the last segment.
            // segmentFraction then becomes 1 and the middle is the right colour.
            int colorIndex = (int)(m_Value * count);
            if (colorIndex >= count)
            {
                colorIndex = count - 1;
            }
            // For example, with three colours and Value 0.75, colorIndex is 1 and the fraction is
            // 0.5. The middle colour is then halfway between the mid colour and Right.
            float segmentFraction = m_Value * count - colorIndex;
            Color middle = Color.Lerp(m_Colors[colorIndex], m_Colors[colorIndex + 1], segmentFraction);
            // This branch is skipped at Value 0, which also avoids dividing by zero. In that case
            // the other branch fills the left half with solid Left.
            if (m_Value > 0)
            {
                float scaleFactor = m_Scale.X * 0.5f / m_Value;
                float segmentWidth = segmentLength * scaleFactor;
                // This piece runs from the start of segment colorIndex up to Value and ends
                // exactly at the centre. The full segments plus this piece add up to scaleFactor ×
                // Value, which is half the width. At 0.75 with three colours, that is Scale.X/3 +
                // Scale.X/6 = Scale.X/2.
                float partialWidth = m_Value - colorIndex * segmentLength;
                float partialScreenWidth = partialWidth * scaleFactor;
                SimpleLinearGradient gradient = new SimpleLinearGradient(Graphics.DrawLayerType.HUDLayer, m_Colors[colorIndex], middle);
                gradient.Init();
                gradient.Position = m_Position - new Vector2(partialScreenWidth * 0.5f, 0);
                gradient.Scale = new Vector2(partialScreenWidth, m_Scale.Y);
                m_Gradients.Add(gradient);
                // Value is clamped, so this means exactly 1. The middle colour is then Right, and
                // because the right-half branch is skipped, a solid Right piece covers the area
                // from the centre to the right edge.
                if (m_Value >= 1f)
                {
                    SimpleLinearGradient gradient2 = new SimpleLinearGradient(Graphics.DrawLayerType.HUDLayer, m_RightColor, m_RightColor);
                    gradient2.Init();
                    float start = gradient.Position.X + gradient.Scale.X * 0.5f;
                    float end = m_Position.X + m_Scale.X * 0.5f;
                    gradient2.Position = new Vector2((start + end) * 0.5f, m_Position.Y);
                    gradient2.Scale = new Vector2(end - start, m_Scale.Y);
                    m_Gradients.Add(gradient2);
                }
                for (int i = 0; i < colorIndex; ++i)
                {
                    // The full segments before the partial one are laid from the bar's left edge,
                    // each segmentWidth wide.
                    float leftPoint = m_Position.X - m_Scale.X * 0.5f + i * segmentWidth;
                    float rightPoint = leftPoint + segmentWidth;
                    SimpleLinearGradient grad = new SimpleLinearGradient(Graphics.DrawLayerType.HUDLayer, m_Colors[i], m_Colors[i + 1]);
                    grad.Init();
                    grad.Position = new Vector2((leftPoint + rightPoint) * 0.5f, m_Position.Y);
                    grad.Scale = new Vector2(segmentWidth, m_Scale.Y);
                    m_Gradients.Add(grad);
                }
            }
            // This branch is skipped at Value 1, which avoids dividing by zero in 1 - m_Value.
            if (m_Value < 1)
            {
                float scaleFactor = m_Scale.X * 0.5f / (1f - m_Value);

                float segmentWidth = segmentLength * scaleFactor;
                // This piece runs from Value to the end of its segment and starts at the centre.
                // At 0.75 with three colours it is 0.25 × 2·Scale.X = Scale.X/2, which fills the
                // right half alone.
                float partialWidth = (colorIndex + 1) * segmentLength - m_Value;

                float partialScreenWidth = partialWidth * scaleFactor;

                SimpleLinearGradient gradient = new SimpleLinearGradient(Graphics.DrawLayerType.HUDLayer, middle, m_Colors[colorIndex + 1]);
                gradient.Init();
                gradient.Position = m_Position + new Vector2(partialScreenWidth * 0.5f, 0);
                gradient.Scale = new Vector2(partialScreenWidth, m_Scale.Y);
                m_Gradients.Add(gradient);

                // At Value 0, colorIndex is 0 and the middle colour equals Left. A solid Left
                // piece covers the area from the left edge to the centre.
                if (m_Value <= 0)
                {
                    SimpleLinearGradient gradient2 = new SimpleLinearGradient(Graphics.DrawLayerType.HUDLayer, m_LeftColor, m_LeftColor);
                    gradient2.Init();
                    float start = m_Position.X - m_Scale.X * 0.5f;
                    float end = gradient.Position.X - gradient.Scale.X * 0.5f;
                    gradient2.Position = new Vector2((start + end) * 0.5f, m_Position.Y);
                    gradient2.Scale = new Vector2(end - start, m_Scale.Y);
                    m_Gradients.Add(gradient2);
                }

                // The remaining full segments follow the partial piece, ending exactly at the
                // bar's right edge.
                for (int i = colorIndex + 1; i < count; ++i)
                {
                    float leftPoint = m_Position.X + partialScreenWidth + (i - colorIndex - 1) * segmentWidth;
                    float rightPoint = leftPoint + segmentWidth;
                    SimpleLinearGradient grad = new SimpleLinearGradient(Graphics.DrawLayerType.HUDLayer, m_Colors[i], m_Colors[i + 1]);
                    grad.Init();
                    grad.Position = new Vector2((leftPoint + rightPoint) * 0.5f, m_Position.Y);
                    grad.Scale = new Vector2(segmentWidth, m_Scale.Y);
                    m_Gradients.Add(grad);
                }
            }
        }
        public float Value
        {
            get { return m_Value; }
            set
            {
                // Clamping keeps colorIndex within the list and makes the 0 and 1 guards the only
                // cases where a division could hit zero.
                m_Value = MathHelper.Clamp(value, 0, 1);
                RecreateGradients();
            }
        }
        public Color Left
        {
            get { return m_LeftColor; }
            set
            {
                m_LeftColor = value;
                // Both the field and the list's first entry must change, otherwise ClearMidColors
                // would restore the old colour.
                m_Colors[0] = value;
                RecreateGradients();
            }
        }
        public Color Right
        {
            get { return m_RightColor; }
            set
            {
                m_RightColor = value;
                m_Colors[m_Colors.Count - 1] = value;
                RecreateGradients();
            }
        }
        public Vector2 Position
        {
            get { return m_Position; }
            set
            {
                m_Position = value;
                // Segment placement is derived from m_Position and m_Scale, so moving or resizing
                // the bar rebuilds every piece along with the outline.
                m_Outline.Position = m_Position;
                RecreateGradients();
            }
        }
        public Vector2 Scale
        {
            get { return m_Scale; }
            set
            {
                m_Scale = value;
                m_Outline.Scale = m_Scale;
                RecreateGradients();
            }
        }
        public Color OutlineColor
        {
            get { return m_Outline.Color; }
            set
            {
                m_Outline.Color = value;
            }
        }
        public void Init()
        {
            // With the defaults of white, black and 0.5 there is one segment. The pieces become
            // white-to-grey on the left half and grey-to-black on the right half.
            m_Value = 0.5f;
            m_LeftColor = Color.White;
            m_RightColor = Color.Black;
            m_Scale = Vector2.One;
            m_Position = Vector2.Zero;
            m_Gradients = new List<SimpleLinearGradient>();
            m_Colors = new List<Color>();

            m_Colors.Add(m_LeftColor);
            m_Colors.Add(m_RightColor);

            m_Outline = new SquareBox(Color.Gray, 0.05f, m_Position, m_Scale);
            m_Outline.Init();
            m_Outline.ZOrder += 0.25f;

            RecreateGradients();
        }
        /// <summary>
        /// Releases the outline and every piece currently drawn.
        /// </summary>
        public void ShutDown()
        {
            m_Outline.ShutDown();
            foreach (SimpleLinearGradient grad in m_Gradients)
            {
                grad.ShutDown();
            }
        }
    }
}
