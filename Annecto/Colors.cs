/*
 * Defines colours that can be changed while the game runs, plus a gamepad button helper that fires
 * once on press and then repeats while the button is held. Each TweakableColor adds itself by name
 * to a static registry when it is constructed. So every named colour declared as a static field of
 * Colors is listed by GetAllSorted once those fields have been initialized.
 * Colors.UpdateExceptAlpha copies a tweakable colour onto a text entity without touching that
 * text's current alpha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Annecto
{
    /// <summary>
    /// Update is called once per frame; it reads the primary player's button and calls the action
    /// on the frame the press starts, then again at slow and later fast rates while the button
    /// stays down.
    /// </summary>
    internal class RepeatableButtonTrigger
    {
        Microsoft.Xna.Framework.Input.Buttons m_Button;
        bool m_Down;
        Action m_OnTrigger;
        TimeSpan m_SlowInterval;
        TimeSpan m_FastInterval;
        TimeSpan m_StartDownTime;
        TimeSpan m_LastTriggerTime;
        /// <summary>
        /// How long the button must be held, measured from the press, before slow repeating starts.
        /// </summary>
        TimeSpan m_TimeUntilSlowRepeat;
        /// <summary>
        /// Added on top of the slow delay, not measured from the press: fast repeating starts once
        /// the hold exceeds slowDelay + fastDelay.
        /// </summary>
        TimeSpan m_TimeUntilFastRepeat;

        public RepeatableButtonTrigger (Microsoft.Xna.Framework.Input.Buttons btn, Action onTrigger,
                                        TimeSpan slowInterval, TimeSpan fastInterval,
            TimeSpan slowDelay, TimeSpan fastDelay)
        {
            m_Down = false;
            m_LastTriggerTime = new TimeSpan (0);
            m_Button = btn;
            m_OnTrigger = onTrigger;
            m_SlowInterval = slowInterval;
            m_FastInterval = fastInterval;
            m_TimeUntilSlowRepeat = slowDelay;
            m_TimeUntilFastRepeat = fastDelay;
        }

        /// <summary>
        /// With these defaults, slow repeats begin after 1 second of holding and fast repeats after
        /// 3 seconds in total.
        /// </summary>
        public RepeatableButtonTrigger (Microsoft.Xna.Framework.Input.Buttons btn, Action onTrigger,
                                        TimeSpan slowInterval, TimeSpan fastInterval)
            : this(btn, onTrigger, slowInterval, fastInterval,
                   TimeSpan.FromSeconds (1.0), TimeSpan.FromSeconds (2.0))
        {
        }

        private void Trigger (GameTime gameTime)
        {
            m_OnTrigger ();
            // Every repeat interval is measured from this time, so the first repeat waits for both
            // the start delay and the interval since the press.
            m_LastTriggerTime = gameTime.TotalGameTime;
        }

        public void Update (GameTime gameTime)
        {
            // Only edges and elapsed times are tracked, so a press and release that both fall
            // between two Update calls are never seen.
            if (Gameplay.IsButtonDown (Gameplay.PrimaryPlayerIndex, m_Button)) {
                if (m_Down == false) {
                    Trigger (gameTime);
                    // Recorded after Trigger, which uses the same frame time, so the press time
                    // and the last trigger time match.
                    m_StartDownTime = gameTime.TotalGameTime;
                    m_Down = true;
                } else {
                    var totalDown = gameTime.TotalGameTime - m_StartDownTime;
                    var totalSinceLastTrigger = gameTime.TotalGameTime - m_LastTriggerTime;
                    // Example with slowInterval 0.25s and the default delays: press at 0s fires;
                    // at the first frame after 1s, 1s has passed since the last trigger, so it
                    // fires; then it fires whenever more than 0.25s has passed. After 3s the fast
                    // interval applies. Both tests are strict, so a frame landing exactly on a
                    // boundary waits one more frame.
                    if (totalDown > m_TimeUntilSlowRepeat + m_TimeUntilFastRepeat) {
                        if (totalSinceLastTrigger > m_FastInterval) {
                            Trigger (gameTime);
                        }
                    } else if (totalDown > m_TimeUntilSlowRepeat) {
                        if (totalSinceLastTrigger > m_SlowInterval) {
                            Trigger (gameTime);
                        }
                    }
                }
            } else {
                // Releasing re-arms the trigger, so the next press fires at once and restarts the
                // delays.
                m_Down = false;
            }
        }
    }

    /// <summary>
    /// A named Color that can be mutated in place; code that reads it through the implicit
    /// conversion gets whatever value it holds at that moment.
    /// </summary>
    internal class TweakableColor
    {
        private Color m_Value;
        private string m_Name;

        public TweakableColor (string name, Color color)
        {
            m_Value = color;
            m_Name = name;

            // Dictionary.Add throws ArgumentException on a duplicate name, so each name can be
            // constructed only once; entries are never removed.
            s_All.Add (name, this);
        }

        /// <summary>
        /// Color is a struct, so this returns a copy; later changes to the TweakableColor do not
        /// affect colours already converted. A null argument throws NullReferenceException.
        /// </summary>
        public static implicit operator Color(TweakableColor tweakableColor)
        { 
            return tweakableColor.m_Value; 
        }

        /// <summary>
        /// These setters change one channel of the m_Value field in place, leaving the other
        /// channels as they were.
        /// </summary>
        public byte R { get { return m_Value.R; } set { m_Value.R = value; } }
        public byte G { get { return m_Value.G; } set { m_Value.G = value; } }
        public byte B { get { return m_Value.B; } set { m_Value.B = value; } }
        public byte A { get { return m_Value.A; } set { m_Value.A = value; } }

        /// <summary>
        /// Indexes 0, 1 and 2 select R, G and B. Any other index, including 3, throws, so alpha can
        /// only be changed through A or Set(Color).
        /// </summary>
        public void Set (int whichComponent, byte val)
        {
            switch (whichComponent) {
            case 0: 
                R = val;
                break;
            case 1: 
                G = val;
                break;
            case 2: 
                B = val;
                break;
            default:
                throw new InvalidOperationException ("you broke it!");
            }
        }

        public void Set (Color color)
        {
            m_Value = color;
        }

        public string Name { get { return m_Name; } }

        static Dictionary<string, TweakableColor> s_All = new Dictionary<string, TweakableColor> ();

        /// <summary>
        /// Returns a new array of every registered colour, ordered by name, so callers can list the
        /// colours in a stable order.
        /// </summary>
        public static TweakableColor[] GetAllSorted ()
        {
            var colors = from kv in s_All
                         select kv.Value;

            return colors.OrderBy (kv => kv.m_Name).ToArray ();
        }
    }

    public static class Colors
    {
        /// <summary>
        /// Does nothing if the entity no longer exists or has no TextObject.
        /// </summary>
        internal static void UpdateExceptAlpha (uint textEntityId, TweakableColor tweakableColor)
        {
            var textEntity = DaldeDex.Entity.Find (textEntityId);
            if (textEntity != null) {
                var textObject = textEntity.TextObject;
                if (textObject != null) {
                    var c = textObject.TextColor;
                    Color tc = tweakableColor;
                    // Keeping the text's current alpha leaves any alpha already set on the text,
                    // for example by a fade, unchanged.
                    tc.A = c.A;
                    textObject.TextColor = tc;
                }
            }
        }

        /// <summary>
        /// Colours 15% of the way from black toward brown.
        /// </summary>
        internal static readonly TweakableColor MenuChoiceNormal = new TweakableColor ("MenuChoiceNormal", Color.Lerp (Color.Black, Color.Brown, 0.15f));
        internal static readonly TweakableColor MenuChoiceMagic0 = new TweakableColor ("MenuChoiceMagic0", new Color (0, 119, 33));
        internal static readonly TweakableColor MenuChoiceMagic1 = new TweakableColor ("MenuChoiceMagic1", new Color (76, 0, 127));
        internal static readonly TweakableColor MenuChoiceMagic2 = new TweakableColor ("MenuChoiceMagic2", new Color (124, 18, 0));
        internal static readonly TweakableColor NewHighScoreText = new TweakableColor ("NewHighScoreText", new Color (255, 255, 255));
        internal static readonly TweakableColor Player1 = new TweakableColor ("Player1", new Color (219, 63, 0));
        internal static readonly TweakableColor Player2 = new TweakableColor ("Player2", new Color (255, 255, 0));
        internal static readonly TweakableColor Player3 = new TweakableColor ("Player3", new Color (64, 206, 255));
        internal static readonly TweakableColor Player4 = new TweakableColor ("Player4", new Color (52, 255, 128));
        internal static readonly TweakableColor Light0 = new TweakableColor ("Light0", new Color (255, 255, 255));
        internal static readonly TweakableColor Light1 = new TweakableColor ("Light1", new Color (255, 255, 255));
        internal static readonly TweakableColor Light2 = new TweakableColor ("Light2", new Color (255, 255, 255));
        internal static readonly TweakableColor Light3 = new TweakableColor ("Light3", new Color (255, 255, 255));
        internal static readonly TweakableColor StatusTextNormal = new TweakableColor ("StatusTextNormal", new Color (255, 255, 255));
        internal static readonly TweakableColor StatusTextShadow = new TweakableColor ("StatusTextShadow", new Color (0, 0, 0));
        internal static readonly TweakableColor StatusTextBurnt = new TweakableColor ("StatusTextBurnt", new Color (255, 255, 255));
        internal static readonly TweakableColor CycleSparks = new TweakableColor ("CycleSparks", Color.Purple);
    }
}
