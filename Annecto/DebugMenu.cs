/*
 * Debug game state that turns a sequence of label and callback pairs into a vertical text menu.
 * Init builds one MenuChoice per pair, then calls Wake. Wake recreates the dimming backdrop and
 * any missing text entities and recolors them to show the selection. Each frame, Update reads the
 * keyboard, gamepad buttons and left stick. It moves a wrapping selection, pops the state on back,
 * and runs the selected callback on confirm. Sleep kills every entity but keeps the choice list
 * and selected index, so a later Wake restores the same menu. ShutDown is simply Sleep.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Microsoft.Xna.Framework;
using Action = System.Action;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using DaldeDex;
using DaldeDex.Graphics;

namespace Annecto
{
    /// <summary>
    /// This is a debug GameState that renders a simple menu of
    /// debug-related functionality.
    /// </summary>
    class DebugMenu : GameState
    {
        /// <summary>
        /// Ties one label and its callback to the text entity that displays it; the index decides
        /// its vertical slot.
        /// </summary>
        private class MenuChoice
        {
            /// <summary>
            /// Choices are stacked down from this top-left point, 0.5 apart: index 3 lands at y =
            /// 4.1 - 1.5 = 2.6.
            /// </summary>
            public static readonly Vector2 ORIGIN = new Vector2( -7.9f, 4.1f );
            public const float SCALE = 0.5f;
            public const float VERT_SPACE = 0.5f;

            public string Label { get; private set; }
            public uint EntityId { get; private set; }
            private int m_Index;
            public Action OnChoose;

            public MenuChoice( string label, int index, Action onChoose )
            {
                m_Index = index;

                Label = label;
                OnChoose = onChoose;

                CreateEntity();
            }

            /// <summary>
            /// Alive only while the entity can still be found, which lets Wake tell whether Sleep
            /// has killed it.
            /// </summary>
            public bool IsAlive { get{ return ( DaldeDex.Entity.Find( EntityId ) != null ); } }
            /// <summary>
            /// Each call makes a new entity and overwrites EntityId, so only the newest entity is
            /// tracked.
            /// </summary>
            public void CreateEntity()
            {
                var e = DaldeDex.Entity.Create();

                e.Position = ORIGIN - ( Vector2.UnitY * VERT_SPACE * m_Index );
                e.Scale    = SCALE * Vector2.One;

                e.Attach( new DaldeDex.Graphics.TextObject( Graphics.DrawLayerType.HUDLayer ) );
                e.TextObject.Justification = DaldeDex.Graphics.TextObject.JustificationType.TopLeft;
                e.TextObject.ZOrder        = 1.0f;
                e.TextObject.FontName      = "SpriteFonts/Pescadero";
                e.TextObject.Alpha         = 1.0f;
                e.TextObject.Text          = Label;

                EntityId = e.Id;
            }
        }

        private const double CHOICE_FADE_DURATION   = 0.125;
        /// <summary>
        /// While the stick is held, the first move happens immediately, auto-repeat starts after
        /// 0.5 s held, and repeats then follow roughly every 0.125 s.
        /// </summary>
        private const double CURSOR_REPEAT_DELAY    = 0.5;
        private const double CURSOR_REPEAT_PERIOD   = 0.125;
        /// <summary>
        /// The stick only counts once its deflection length exceeds 0.1.
        /// </summary>
        private const float CURSOR_DEADZONE_RADIUS  = 0.1f;
        private const float CURSOR_TAP_THRESHOLD    = 0.1f;

        public static readonly Vector2 BRACKET_OFFSET = ( -Vector2.UnitX * 2.0f * 0.0125f );

        private List<MenuChoice> m_Choices;
        /// <summary>
        /// Starts at 0 and is not reset by Sleep or Wake, so the highlight survives a round trip.
        /// </summary>
        private int m_SelectedIndex;

        private uint m_Background;

        /// <summary>
        /// Both timers drive the stick auto-repeat, and both return to zero whenever the stick is
        /// back inside the dead zone.
        /// </summary>
        private TimeSpan m_CursorHeldTime;
        private TimeSpan m_CursorTimeSinceLastRepeat;

        // An enumerable of key-value pairs mapping menu item names to callbacks.
        // The user just hands us this shit and we create the menu; simple.
        private IEnumerable<KeyValuePair<string, Action>> m_Config;

        /// <summary>
        /// The config is only enumerated in Init, and its order becomes the top-to-bottom order of
        /// the items.
        /// </summary>
        public DebugMenu( IEnumerable<KeyValuePair<string, Action>> config )
        {
            m_Config = config;
        }

        protected override void Init()
        {
            m_CursorHeldTime          = new TimeSpan(0);
            m_CursorTimeSinceLastRepeat = new TimeSpan(0);

            m_Choices = new List<MenuChoice>();
            foreach( var p in m_Config )
            {
                // The index passed is the count before adding, so the choices get 0, 1, 2 and so
                // on in config order.
                m_Choices.Add( new MenuChoice( p.Key, m_Choices.Count, p.Value ) );
            }

            // Init goes through Wake so that first-time setup and re-entry share a single path for
            // creating entities and coloring them.
            Wake();
        }

        protected override void Wake()
        {
            // The backdrop is rebuilt only when its id no longer resolves, which is the case after
            // Sleep.
            if( DaldeDex.Entity.Find( m_Background ) == null )
            {
                var e = DaldeDex.Entity.Create();
                e.Attach( new DaldeDex.Graphics.Drawable( Graphics.DrawLayerType.HUDLayer ) );

                e.Drawable.DiffuseMapName       = "Textures/Misc/White1x1";
                e.Drawable.ModulationColor      = Color.Black;

                e.Drawable.IsGlowMapped         = true;
                e.Drawable.GlowMapName          = "Textures/Misc/White1x1";
                e.Drawable.GlowCoefficient      = 0.0f;

                e.Drawable.IsNormalMapped       = false;
                // A white texture modulated to black at alpha 0.9 dims whatever lies behind the
                // menu; the 16 by 9 scale is centered on the origin.
                e.Drawable.Alpha                = 0.9f;

                e.Drawable.EmitGodRays          = true;
                e.Drawable.CrepuscularAttenuation = 0.0f;

                e.Scale                         = new Vector2( 16, 9 );
                e.Position                      = Vector2.Zero;
                e.Drawable.ZOrder               = 1.0f;
                
                m_Background = e.Id;
            }


            // Recreates the text entities that Sleep killed and keeps any that still exist.
            foreach (var c in m_Choices)
            {
                if (!c.IsAlive)
                {
                    c.CreateEntity();
                }
             }

             // Runs after the loop because OnSelectionChanged looks up every choice's entity, and
             // Entity.Find would return null for a killed one.
             OnSelectionChanged();
        }

        /// <summary>
        /// Plays the back sound and leaves the menu.
        /// </summary>
        private void DoBack()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuBack");
            GameState.Pop();
        }
        private void MoveSelectionUp()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");
            // Wraps from the top item to the last one: with 3 items, index 0 becomes 2.
            m_SelectedIndex--;
            if (m_SelectedIndex < 0) m_SelectedIndex = m_Choices.Count - 1;
            OnSelectionChanged();
        }
        private void MoveSelectionDown()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");
            m_SelectedIndex++;
            // Wraps from the last item to the first: with 3 items, index 2 becomes 3 % 3 = 0.
            m_SelectedIndex %= m_Choices.Count;
            OnSelectionChanged();
        }
        private void OnSelectionChanged()
        {
            // Repaints every item: the selected one turns white and all others turn dark gray.
            for( int i = m_Choices.Count - 1; i >= 0; i-- )
            {
                Color c = Color.DarkGray;
                if( i == m_SelectedIndex )
                    c = Color.White;

                Entity.Find(m_Choices[i].EntityId).TextObject.TextColor = c;
            }

        }

        protected override void Update(GameTime gameTime)
        {
            // Popping does not return early, so the rest of this Update still runs in the same
            // frame.
            if (Gameplay.IsTriggered(Keys.Escape) || Gameplay.IsTriggered(Gameplay.PrimaryPlayerIndex, Buttons.B) || Gameplay.IsTriggered(Gameplay.PrimaryPlayerIndex, Buttons.Back))
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuBack");
                GameState.Pop();
            }

            if (Gameplay.IsTriggered(Keys.Up) || Gameplay.IsTriggered(Gameplay.PrimaryPlayerIndex, Buttons.DPadUp))
            {
                MoveSelectionUp();
            }
            if (Gameplay.IsTriggered(Keys.Down) || Gameplay.IsTriggered(Gameplay.PrimaryPlayerIndex, Buttons.DPadDown))
            {
                MoveSelectionDown();
            }

            //
            // Deal with the distressing (but necessary) reality that analog sticks are stupid.
            //

            Vector2 leftStick = GamePad.GetState((PlayerIndex)Gameplay.PrimaryPlayerIndex).ThumbSticks.Left;
            float deflection = leftStick.Length();
            {
                if (deflection > CURSOR_DEADZONE_RADIUS)
                {
                    // A held time of zero means the stick left the dead zone on this frame, so the
                    // cursor moves once right away.
                    var elapsedMaybeZero = m_CursorHeldTime.TotalSeconds;
                    if (elapsedMaybeZero == 0)
                    {
                        Vector2 leftStickNormal = leftStick / deflection;
                        // Only the sign of Y matters here: up when Y > 0, down otherwise, so a
                        // purely sideways push (Y = 0) moves down.
                        if( leftStickNormal.Y > 0 )
                        {
                            MoveSelectionUp();
                        }
                        else
                        {
                            MoveSelectionDown();
                        }
                    }
                    else
                    {
                        if (elapsedMaybeZero > CURSOR_REPEAT_DELAY)
                        {
                            var repeatTractionMaybeZero = m_CursorTimeSinceLastRepeat.TotalSeconds;
                            // The first repeat fires while the since-last-repeat timer is still
                            // zero; later repeats wait until it exceeds 0.125 s.
                            if (repeatTractionMaybeZero == 0 || repeatTractionMaybeZero > CURSOR_REPEAT_PERIOD)
                            {
                                Vector2 leftStickNormal = leftStick / deflection;

                                if( leftStickNormal.Y > 0 )
                                {
                                    MoveSelectionUp();
                                }
                                else
                                {
                                    MoveSelectionDown();
                                }

                                // The timer is not reset on the first repeat, because it is
                                // already zero; the reset applies to later repeats before the next
                                // frame's time is added.
                                if (repeatTractionMaybeZero > 0)
                                {
                                    m_CursorTimeSinceLastRepeat = new TimeSpan(0);
                                }
                            }
                            m_CursorTimeSinceLastRepeat += gameTime.ElapsedGameTime;
                        }
                    }
                    // Held time is added after the checks, so the frame that crosses the dead zone
                    // still sees zero and moves immediately.
                    m_CursorHeldTime += gameTime.ElapsedGameTime;
                }
                else
                {
                    // Releasing the stick clears both timers, so the next push moves at once and
                    // restarts the 0.5 s delay.
                    m_CursorHeldTime = new TimeSpan(0);
                    m_CursorTimeSinceLastRepeat = new TimeSpan(0);
                }
            }

            if (Gameplay.IsTriggered(Keys.Enter) || Gameplay.IsTriggered(Gameplay.PrimaryPlayerIndex, Buttons.A))
            {
                // Runs the chosen item's callback directly; the callback may push or pop game
                // states.
                m_Choices[m_SelectedIndex].OnChoose();
            }
        }
        /// <summary>
        /// Only the entities are destroyed; m_Choices keeps its labels and callbacks, so Wake can
        /// rebuild them.
        /// </summary>
        protected override void Sleep()
        {
            DaldeDex.Entity.Kill( m_Background );
            for( int i = m_Choices.Count - 1; i >= 0; i-- )
            {
                DaldeDex.Entity.Kill( m_Choices[i].EntityId );
            }
        }
        protected override void ShutDown()
        {
            Sleep();
        }

        public override string GetProfilingName()
        {
            return "DebugMenu";
        }
        public override bool RecordProfilingSpikes()
        {
            return false; // Menus are not performance-critical
        }
    }
}
