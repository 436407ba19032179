using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace DaldeDex.Graphics
{
    public class TextLineManager
    {
        public Vector2 ScreenPosition { get { return m_ScreenPosition; } set { m_ScreenPosition = value; } }
        public Vector2 GlobalTextScale { get { return m_Scale; } set { m_Scale = value; } }

        public SpriteFont Font
        {
            get { return m_Font; }
            set
            {
                m_Font = value;

                // The height of this reference string is used as the line height for every line.
                String refStr = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

                // Recomputed here because row spacing depends on the active font.
                m_FontHeight = m_Font.MeasureString(refStr).Y;
            }
        } //Font to use. Uses the font (font of the screen) by default

        public Dictionary<UInt32, TextLine> TextLines { get { return m_TextLines; } }

        private Vector2 m_ScreenPosition;    //Position of counter on screen. Uses Vector2.zero by default
        private Vector2 m_Scale;

        private SpriteFont m_Font;

        //Constructor
        public TextLineManager(SpriteBatch sb, SpriteFont font)
        {
            m_TextBatch = sb;													//Batch to use
            m_Font = font;												//Font to use

            m_ScreenPosition = Vector2.Zero;				//Default pos : Vector.zero
            m_TextLines = new Dictionary<UInt32, TextLine>();			//Init text line dictionary

            String refStr = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

            m_FontHeight = m_Font.MeasureString(refStr).Y;

            m_Scale = Vector2.One;								//Scale of text. Uses Vector2.One by default			
        }


        public UInt32 AddTextLine(String label, TextLine.StringDelegate stringDelegate)
        {
            TextLine newLine = new TextLine(label, stringDelegate);
            try
            {
                // Add throws on a duplicate id, which is reported to the caller as id 0.
                m_TextLines.Add(newLine.Id, newLine);
            }
            catch (ArgumentException)
            {
                return 0;
            }

            return newLine.Id;
        }

        public void RemoveTextLine(UInt32 textLineID)
        {
            // Removing an unknown id does nothing.
            m_TextLines.Remove(textLineID);
        }

        // Drawing
        public void Draw()
        {
            m_TextBatch.Begin();

            Vector2 drawingOffset = Vector2.Zero;	//Offset for the next string (for multiline)

            // Lines are drawn in dictionary enumeration order, one per row.
            foreach(var kp in m_TextLines)
            {
                if (kp.Value.Hidden) continue;

                // draw the label
                m_TextBatch.DrawString(m_Font,
                    kp.Value.Label,
                    m_ScreenPosition + drawingOffset,
                    kp.Value.LabelColor,
                    0.0f,
                    Vector2.Zero,
                    kp.Value.Scale * m_Scale,
                    SpriteEffects.None, 0.5f);

                // Value text starts right after the label's scaled width.
                drawingOffset.X += m_Font.MeasureString(kp.Value.Label).X * kp.Value.Scale.X * m_Scale.X;

                // draw the text string
                m_TextBatch.DrawString(m_Font,
                    kp.Value.StringDelegateFunction(),
                    m_ScreenPosition + drawingOffset,
                    kp.Value.TextColor,
                    0.0f,
                    Vector2.Zero,
                    kp.Value.Scale * m_Scale,
                    SpriteEffects.None, 0.5f);

                // reset the offsets to produce a new line
                drawingOffset.X = 0;
                // Row height is the reference height scaled by the line and global Y scale, e.g.
                // 20 × 1 × 1.5 = 30.
                drawingOffset.Y += m_FontHeight * kp.Value.Scale.Y * m_Scale.Y;
            }

            m_TextBatch.End();
        }

        //Private stuff
        private float m_FontHeight;

        private SpriteBatch m_TextBatch;

        private Dictionary<UInt32, TextLine> m_TextLines;
    }
}
