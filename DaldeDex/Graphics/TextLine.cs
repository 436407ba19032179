/*
 * Describes one line of display text: a label, a delegate that produces the value text on demand,
 * two colors, a hidden flag and a per-line scale. Each instance takes the next number from a
 * static counter as its id, so ids start at 1 within a run.
 */
using System;

using Microsoft.Xna.Framework;

namespace DaldeDex.Graphics
{
    public class TextLine
    {
        public delegate String StringDelegate();

        private String m_Label;   // what is the string in front of the value (name of the counter) : "Counter: 34"
        private StringDelegate m_StringDelegateFunction;    // function that should be called to produce the actual string that the user wants to display

        private Color m_LabelColor;
        private Color m_TextColor;

        private bool m_Hidden;
        private Vector2 m_Scale;

        /// <summary>
        /// This counter is shared by every instance and incremented on each construction. Because
        /// it is a uint, it wraps to 0 after 4294967295.
        /// </summary>
        private static UInt32 ID_GEN = 1;
        private UInt32 m_UniqueID;

        public string Label
        {
            get { return m_Label; }
            set { m_Label = value; }
        }

        public StringDelegate StringDelegateFunction
        {
            get { return m_StringDelegateFunction; }
            set { m_StringDelegateFunction = value; }
        }

        public Color LabelColor
        {
            get { return m_LabelColor; }
            set { m_LabelColor = value; }
        }

        public Color TextColor
        {
            get { return m_TextColor; }
            set { m_TextColor = value; }
        }

        public bool Hidden
        {
            get { return m_Hidden; }
            set { m_Hidden = value; }
        }

        public Vector2 Scale
        {
            get { return m_Scale; }
            set { m_Scale = value; }
        }

        public UInt32 Id
        {
            get { return m_UniqueID; }
        }

        public TextLine(String label, StringDelegate textDelegate)
        {
            m_Label = label;
            // Builds a new StringDelegate that calls the passed delegate.
            m_StringDelegateFunction = new StringDelegate(textDelegate);
            m_UniqueID = ID_GEN++;
            // By default, both label and value are gray, the line is visible, and it is drawn at
            // unit scale.
            m_LabelColor = Color.Gray;
            m_TextColor = Color.Gray;
            m_Hidden = false;
            m_Scale = Vector2.One;
        }
    }
}
