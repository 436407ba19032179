/*
 * Runs a gamepad-driven editor for the colors returned by TweakableColor.GetAllSorted. Init builds
 * the HUD: three outlined boxes showing the selected color's R, G and B as numbers, six gradient
 * pickers for R, G, B, H, S and V, a swatch, a pointer arrow, a title and the selected color's
 * name. Every path that switches the variable or changes its value ends by calling OnColorChange,
 * which redraws all of these displays from that color. The selection indices are static, so they
 * carry over to the next instance of this state. ShutDown releases the entities and widgets that
 * were not parented to LifeLink.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using DaldeDex;
using DaldeDex.Graphics;

namespace Annecto
{
    class TweakState : GameState
    {
        /// <summary>
        /// Static, so the selected box, picker and variable survive when a new instance of this
        /// state is created. Each is wrapped into range by its Switch method.
        /// </summary>
        static int s_SelectedChannelBox = 0;
        static int s_SelectedPicker     = 0;

        static int s_SelectedIndex = 0;

        /// <summary>
        /// HUD layout units. Boxes step right from BOX_ORIGIN by BOX_SPACING, so channel 2 sits at
        /// (4, -2).
        /// </summary>
        static readonly Vector2 BOX_ORIGIN   = new Vector2( 2.0f, -2.0f );
        static readonly Vector2 BOX_SIZE     = new Vector2( 1.0f,  1.0f );
        const           float   BOX_SPACING =        1.0f;
        const           float   BOX_TEXT_SCALE =     1.0f;

        /// <summary>
        /// Entity Ids of the numbers inside the three channel boxes. Their text is also the current
        /// channel value that TweakCurChannelBox parses.
        /// </summary>
        uint[]                               m_ColorBoxTextIds;
        const           float                VARNAME_TEXT_SCALE = 1.0f;
        static readonly Vector2              VARNAME_ORIGIN     = new Vector2( -7.0f, 2.0f );
        
        const           float                TITLE_TEXT_SCALE   = 1.5f;
        static readonly Vector2              TITLE_ORIGIN       = new Vector2(  0.0f, 4.5f );

        static readonly Vector2              SWATCH_ORIGIN      = new Vector2(  3.0f, 0.5f );
        static readonly Vector2              SWATCH_SIZE        = new Vector2(  2.0f, 2.0f );

        /// <summary>
        /// Pickers stack downward from PICKER_ORIGIN by PICKER_SPACING, so picker 5 (V) sits at (0,
        /// -4).
        /// </summary>
        static readonly Vector2              PICKER_ORIGIN      = new Vector2( 0.0f, 1.0f );
        static readonly Vector2              PICKER_SIZE        = new Vector2( 2.0f, 0.75f );
        const           float                PICKER_SPACING     = 1.0f;

        uint                                 m_SwatchId;

        SquareBox[]                          m_ColorBoxOutlines;
        /// <summary>
        /// Index order is R, G, B, H, S, V. Update treats indices below 3 as byte channels and
        /// indices 3 to 5 as HSV components.
        /// </summary>
        LinearGradientPicker[]               m_LinearishPickers;
        String[]                             m_PickerLabels;

        static readonly Vector2              PICKER_ARROW_SIZE = new Vector2( 1.0f, 1.0f );
        uint                                 m_PickerArrowId;
        uint                                 m_CurVarNameTextId;
      
        /// <summary>
        /// Filled from TweakableColor.GetAllSorted in Init and indexed by s_SelectedIndex.
        /// </summary>
        TweakableColor[]                     m_Vars;

        FauxBoard                            m_FauxBoard;

        RepeatableButtonTrigger[]            m_RepeatableTriggers;

        /// <summary>
        /// Builds one outlined box with its label and value text. The label is added under
        /// LifeLink, while the value text is only tracked by Id and killed in ShutDown.
        /// </summary>
        void CreateChannelBox( int channel, String label )
        {
            SquareBox _box = new SquareBox(
                Color.Gray,
                0.05f,
                BOX_ORIGIN + ((float)channel * Vector2.UnitX) * BOX_SPACING,
                BOX_SIZE
            );
            m_ColorBoxOutlines[ channel ] = _box;
            _box.Init();

            Entity _label = Entity.Create();
            this.LifeLink.AddChild( _label );
            _label.Attach( new TextObject( Graphics.DrawLayerType.HUDLayer ) );
            _label.TextObject.Text = label;
            _label.TextObject.TextColor = Color.LightGray;
            _label.TextObject.Justification = TextObject.JustificationType.BottomCenter;
            // Placed at the box's top edge with bottom-center justification, so the label sits
            // just above the box.
            _label.Position = _box.Position + new Vector2( 0.0f, _box.Scale.Y * 0.5f );
            _label.Scale = Vector2.One * BOX_TEXT_SCALE * 0.5f;
            
            Entity _tweakValue = Entity.Create();
            m_ColorBoxTextIds[ channel ] = _tweakValue.Id;
            _tweakValue.Attach( new TextObject( Graphics.DrawLayerType.HUDLayer ) );
            // Starts as the label text and is replaced with the channel number by OnColorChange,
            // which TweakCurChannelBox relies on because it parses this text.
            _tweakValue.TextObject.Text = label;
            _tweakValue.TextObject.TextColor = Color.White;
            _tweakValue.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
            _tweakValue.Position = _box.Position;
            _tweakValue.Scale = Vector2.One * BOX_TEXT_SCALE;
        }

        /// <summary>
        /// Order matters here. The boxes, pickers, swatch, text entities and faux board must all
        /// exist before SwitchVar runs, because SwitchVar calls OnColorChange, which touches every
        /// one of them.
        /// </summary>
        protected override void Init()
        {
            m_ColorBoxOutlines  = new SquareBox[3];
            m_ColorBoxTextIds   = new uint[3];
            m_LinearishPickers  = new LinearGradientPicker[6];
            m_PickerLabels      = new String[6] {
                "R", "G", "B", "H", "S", "V"
            };

            for( int i = 0; i < 6; ++i )
            {
                m_LinearishPickers[ i ] = new LinearGradientPicker();
                m_LinearishPickers[ i ].Init();
                m_LinearishPickers[ i ].OutlineColor  = Color.Gray;
                m_LinearishPickers[ i ].Position      = PICKER_ORIGIN - (PICKER_SPACING * Vector2.UnitY) * i;
                m_LinearishPickers[ i ].Scale         = PICKER_SIZE;
                m_LinearishPickers[ i ].Left          = Color.Black;
                m_LinearishPickers[ i ].Right         = Color.White;

                Entity _pickerLabel = Entity.Create();
                this.LifeLink.AddChild( _pickerLabel );
                _pickerLabel.Attach( new TextObject( Graphics.DrawLayerType.HUDLayer ) );
                _pickerLabel.TextObject.Text = m_PickerLabels[ i ];
                _pickerLabel.TextObject.TextColor = Color.LightGray;
                _pickerLabel.TextObject.Justification = TextObject.JustificationType.MiddleRight;
                // Offset to the left by 0.55 of the picker width, a little more than half, so the
                // right-justified label ends just outside the bar.
                _pickerLabel.Position = m_LinearishPickers[ i ].Position - new Vector2( PICKER_SIZE.X * 0.55f, 0.0f );
                _pickerLabel.Scale = Vector2.One * BOX_TEXT_SCALE * 0.5f;
            }

            m_LinearishPickers[ 0 ].Right = new Color(255,   0,   0, 255 );
            m_LinearishPickers[ 1 ].Right = new Color(  0, 255,   0, 255 );
            m_LinearishPickers[ 2 ].Right = new Color(  0,   0, 255, 255 );
            // Highlights whichever picker was selected last time, since s_SelectedPicker is
            // static.
            m_LinearishPickers[ s_SelectedPicker ].OutlineColor = Color.Goldenrod;
            

            // These are the initial hue stops. OnColorChange clears and rebuilds this gradient
            // from the selected color.
            m_LinearishPickers[ 3 ].Left = m_LinearishPickers[ 3 ].Right = Color.Red;
            m_LinearishPickers[ 3 ].AddMidColor( new Color( 1, 1, 0, 1 ) );
            m_LinearishPickers[ 3 ].AddMidColor( new Color( 0, 1, 0, 1 ) );
            m_LinearishPickers[ 3 ].AddMidColor( new Color( 0, 1, 1, 1 ) );
            m_LinearishPickers[ 3 ].AddMidColor( new Color( 0, 0, 1, 1 ) );
            m_LinearishPickers[ 3 ].AddMidColor( new Color( 1, 0, 1, 1 ) );

            m_Vars = TweakableColor.GetAllSorted();

            CreateChannelBox( 0, "R" );
            CreateChannelBox( 1, "G" );
            CreateChannelBox( 2, "B" );

            Entity _swatch = Entity.Create();
            m_SwatchId = _swatch.Id;
            _swatch.Attach( new Drawable( Graphics.DrawLayerType.HUDLayer ) );
            _swatch.Drawable.IsDiffuseMapped = true;
            _swatch.Drawable.IsGlowMapped = false;
            _swatch.Drawable.IsLit = false;
            _swatch.Drawable.IsNormalMapped = false;
            _swatch.Drawable.EmitGodRays = false;
            _swatch.Drawable.DiffuseMapName = "Textures/Misc/white";
            // Starts with alpha 0. UpdateSwatch overwrites the modulation color with the selected
            // variable.
            _swatch.Drawable.ModulationColor = new Color( 1.0f, 1.0f, 1.0f, 0.0f );
            _swatch.Position = SWATCH_ORIGIN;
            _swatch.Scale = SWATCH_SIZE;

            {
                Entity _pickerArrow = Entity.Create();
                m_PickerArrowId = _pickerArrow.Id;
                _pickerArrow.Attach( new Drawable( Graphics.DrawLayerType.HUDLayer ) );
                _pickerArrow.Drawable.IsDiffuseMapped = true;
                _pickerArrow.Drawable.IsGlowMapped = false;
                _pickerArrow.Drawable.IsLit = false;
                _pickerArrow.Drawable.IsNormalMapped = false;
                _pickerArrow.Drawable.EmitGodRays = false;
                _pickerArrow.Drawable.DiffuseMapName = "Textures/Misc/arrow";
                _pickerArrow.Drawable.ModulationColor = Color.White;
                _pickerArrow.Drawable.ZOrder = 1.0f;
                _pickerArrow.Position = PICKER_ORIGIN + (Vector2.UnitY * PICKER_ARROW_SIZE.Y);
                _pickerArrow.Scale = PICKER_ARROW_SIZE;
                // Turned by a quarter turn. Update moves the arrow every frame so it sits above
                // the selected picker.
                _pickerArrow.Rotation = -(float)System.Math.PI * 0.5f;
            }

            {
                Entity _e = Entity.Create();
                this.LifeLink.AddChild( _e );
                _e.Attach( new TextObject( Graphics.DrawLayerType.HUDLayer ) );
                _e.TextObject.Text = "TWEAK MODE";
                _e.TextObject.TextColor = Color.White;
                _e.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
                _e.Position = TITLE_ORIGIN;
                _e.Scale = Vector2.One * TITLE_TEXT_SCALE;
            }


            {
                Entity _e = Entity.Create();
                m_CurVarNameTextId = _e.Id;
                _e.Attach( new TextObject( Graphics.DrawLayerType.HUDLayer ) );
                _e.TextObject.Text = "???";
                _e.TextObject.TextColor = Color.White;
                _e.TextObject.Justification = TextObject.JustificationType.TopLeft;
                _e.Position = VARNAME_ORIGIN;
                _e.Scale = Vector2.One * VARNAME_TEXT_SCALE;
            }

            {
                Entity _e = Entity.Create();
                this.LifeLink.AddChild( _e );
                _e.Attach( new TextObject( Graphics.DrawLayerType.HUDLayer ) );
                _e.TextObject.Text = "Color To Tweak:";
                _e.TextObject.TextColor = Color.LightGray;
                _e.TextObject.Justification = TextObject.JustificationType.BottomLeft;
                // Copies the name text's position and scale. The name hangs below that point
                // (top-left justification) and this caption sits above it (bottom-left), so the
                // two stack.
                _e.Position = Entity.Find( m_CurVarNameTextId ).Position;
                _e.Scale = Entity.Find( m_CurVarNameTextId ).Scale;
            }

            m_FauxBoard = new FauxBoard();
            m_FauxBoard.Init();

            // Passing the current value only sets the outline colors, which the SquareBox
            // constructor left gray.
            SwitchChannelBox( s_SelectedChannelBox );

            // With no tweakable colors the state pops itself. SwitchVar would otherwise index an
            // empty array.
            if( m_Vars.Length > 0 ) SwitchVar( s_SelectedIndex );
            else GameState.Pop();

            // D-pad up and down step through the variables, and the right stick nudges the
            // selected channel by one. The shoulders cycle the boxes and the pickers. The stick
            // nudges use shorter timings than the other buttons.
            m_RepeatableTriggers = new RepeatableButtonTrigger[]
            {
                new RepeatableButtonTrigger( Buttons.DPadUp,              () => { SwitchVar        ( s_SelectedIndex       - 1 ); }, TimeSpan.FromSeconds( 1.0f ), TimeSpan.FromSeconds( 0.5f ) ),
                new RepeatableButtonTrigger( Buttons.DPadDown,            () => { SwitchVar        ( s_SelectedIndex       + 1 ); }, TimeSpan.FromSeconds( 1.0f ), TimeSpan.FromSeconds( 0.5f ) ),
                new RepeatableButtonTrigger( Buttons.RightThumbstickDown, () => { TweakCurChannelBox ( -1 ); }, TimeSpan.FromSeconds( 0.5f ), TimeSpan.FromSeconds( 0.125f ) ),
                new RepeatableButtonTrigger( Buttons.RightThumbstickUp,   () => { TweakCurChannelBox (  1 ); }, TimeSpan.FromSeconds( 0.5f ), TimeSpan.FromSeconds( 0.125f ) ),
                new RepeatableButtonTrigger( Buttons.RightShoulder,       () => { SwitchChannelBox   ( s_SelectedChannelBox  + 1 ); }, TimeSpan.FromSeconds( 1.0f ), TimeSpan.FromSeconds( 1.0f ) ),
                new RepeatableButtonTrigger( Buttons.LeftShoulder,        () => { SwitchChannelPicker( s_SelectedPicker      + 1 ); }, TimeSpan.FromSeconds( 1.0f ), TimeSpan.FromSeconds( 1.0f ) )
            };
        }

        /// <summary>
        /// Wraps past either end, e.g. with 5 variables index -1 becomes 4 and index 5 becomes 0.
        /// It then redraws everything for the new variable.
        /// </summary>
        void SwitchVar( int index )
        {
            s_SelectedIndex = index;
            if     ( s_SelectedIndex < 0            ) s_SelectedIndex = m_Vars.Length - 1;
            if     ( s_SelectedIndex >= m_Vars.Length ) s_SelectedIndex = 0;
            Entity.Find( m_CurVarNameTextId ).TextObject.Text = m_Vars[ s_SelectedIndex ].Name;

            OnColorChange();
        }

        void SwitchChannelBox( int channel )
        {
            // Resets the old box's outline before moving, so only the new box stays gold.
            m_ColorBoxOutlines[ s_SelectedChannelBox ].Color = Color.Gray;
            s_SelectedChannelBox = channel;
            if     ( s_SelectedChannelBox < 0            ) s_SelectedChannelBox = 2;
            if     ( s_SelectedChannelBox > 2            ) s_SelectedChannelBox = 0;
            m_ColorBoxOutlines[ s_SelectedChannelBox ].Color = Color.Goldenrod;
        }

        /// <summary>
        /// Reads the value back from the box's text rather than from the color, adds delta and
        /// clamps to 0..255. For example, 255 + 1 stays 255.
        /// </summary>
        void TweakCurChannelBox( Int32 delta )
        {
            Int32 _true = Int32.Parse( Entity.Find( m_ColorBoxTextIds[ s_SelectedChannelBox ] ).TextObject.Text );
            _true += delta;

            if( _true < 0   ) _true = 0;
            if( _true > 255 ) _true = 255;

            // The box index is passed unchanged to Set. Update uses the same index for the R, G
            // and B pickers.
            m_Vars[ s_SelectedIndex ].Set( s_SelectedChannelBox, (Byte)_true );
            OnColorChange();
        }

        void SwitchChannelPicker( int channel )
        {
            // Same wrap as SwitchChannelBox, but over all six pickers. Only the shoulder calls
            // this, always with +1, so in practice it wraps from 5 to 0.
            m_LinearishPickers[ s_SelectedPicker ].OutlineColor = Color.Gray;
            s_SelectedPicker = channel;
            if     ( s_SelectedPicker < 0                       ) s_SelectedPicker = m_LinearishPickers.Length - 1;
            if     ( s_SelectedPicker >= m_LinearishPickers.Length ) s_SelectedPicker = 0;
            m_LinearishPickers[ s_SelectedPicker ].OutlineColor = Color.Goldenrod;
        }

        void UpdateSwatch()
        {
            Entity.Find( m_SwatchId ).Drawable.ModulationColor = m_Vars[ s_SelectedIndex ];
        }

        /// <summary>
        /// Redraws every display from the selected color: the three numbers, each picker's value,
        /// and each picker's gradient colors. It then rebuilds the faux board and the swatch.
        /// </summary>
        void OnColorChange()
        {
            Color _true = m_Vars[ s_SelectedIndex ];
            
            Entity.Find( m_ColorBoxTextIds[ 0 ] ).TextObject.Text = _true.R.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Entity.Find( m_ColorBoxTextIds[ 1 ] ).TextObject.Text = _true.G.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Entity.Find( m_ColorBoxTextIds[ 2 ] ).TextObject.Text = _true.B.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Byte channels are scaled to 0..1, e.g. R = 51 gives 0.2.
            m_LinearishPickers[ 0 ].Value = _true.R / 255.0f;
            m_LinearishPickers[ 1 ].Value = _true.G / 255.0f;
            m_LinearishPickers[ 2 ].Value = _true.B / 255.0f;

            // Hue, saturation and value are used here as 0..1 values, matching the picker range
            // and the hue stops below.
            Vector3 _hsv = Funcs.Color2Hsv( _true );

            m_LinearishPickers[ 3 ].Value = _hsv.X;
            m_LinearishPickers[ 4 ].Value = _hsv.Y;
            m_LinearishPickers[ 5 ].Value = _hsv.Z;

            // Each RGB bar runs from 0 to 255 in its own channel while the other channels keep the
            // current color's values, so every position on the bar previews its result.
            m_LinearishPickers[ 0 ].Left  = new Color( (byte)0,  _true.G, _true.B, _true.A );
            m_LinearishPickers[ 0 ].Right = new Color( (byte)255,  _true.G, _true.B, _true.A );
            m_LinearishPickers[ 1 ].Left  = new Color( _true.R, (byte)0,  _true.B, _true.A );
            m_LinearishPickers[ 1 ].Right = new Color( _true.R, (byte)255,  _true.B, _true.A );
            m_LinearishPickers[ 2 ].Left  = new Color( _true.R, _true.G, (byte)0,  _true.A );
            m_LinearishPickers[ 2 ].Right = new Color( _true.R, _true.G, (byte)255,  _true.A );


            // The hue bar spans hue 0 to 1 with a stop at each sixth, all at the current
            // saturation and value. Clearing first keeps the stop count at five.
            m_LinearishPickers[ 3 ].Left = Funcs.Hsv2Color( new Vector3( 0.0f, _hsv.Y, _hsv.Z ) );
            m_LinearishPickers[ 3 ].Right = Funcs.Hsv2Color( new Vector3( 1.0f, _hsv.Y, _hsv.Z ) );
            m_LinearishPickers[ 3 ].ClearMidColors();
            m_LinearishPickers[ 3 ].AddMidColor( Funcs.Hsv2Color( new Vector3( 1.0f / 6.0f, _hsv.Y, _hsv.Z ) ) );
            m_LinearishPickers[ 3 ].AddMidColor( Funcs.Hsv2Color( new Vector3( 2.0f / 6.0f, _hsv.Y, _hsv.Z ) ) );
            m_LinearishPickers[ 3 ].AddMidColor( Funcs.Hsv2Color( new Vector3( 3.0f / 6.0f, _hsv.Y, _hsv.Z ) ) );
            m_LinearishPickers[ 3 ].AddMidColor( Funcs.Hsv2Color( new Vector3( 4.0f / 6.0f, _hsv.Y, _hsv.Z ) ) );
            m_LinearishPickers[ 3 ].AddMidColor( Funcs.Hsv2Color( new Vector3( 5.0f / 6.0f, _hsv.Y, _hsv.Z ) ) );

            // The saturation and value bars likewise vary one component from 0 to 1 and keep the
            // other two.
            m_LinearishPickers[ 4 ].Left  = Funcs.Hsv2Color( new Vector3( _hsv.X,   0.0f,  _hsv.Z ) );
            m_LinearishPickers[ 4 ].Right = Funcs.Hsv2Color( new Vector3( _hsv.X,   1.0f,  _hsv.Z ) );

            m_LinearishPickers[ 5 ].Left  = Funcs.Hsv2Color( new Vector3( _hsv.X, _hsv.Y,   0.0f  ) );
            m_LinearishPickers[ 5 ].Right = Funcs.Hsv2Color( new Vector3( _hsv.X, _hsv.Y,   1.0f  ) );

            m_FauxBoard.Rebuild();

            UpdateSwatch();
        }

        protected override void Wake()
        {
        }

        

        protected override void Update(GameTime gameTime)
        {
            Int32 playerIndex = Gameplay.PrimaryPlayerIndex;

            // Back or B leaves the editor. The rest of this update still runs.
            if( Gameplay.IsTriggered( playerIndex, Buttons.Back ) || Gameplay.IsTriggered( playerIndex, Buttons.B ) )
            {
                GameState.Pop();
            }

            for( int i = 0; i < m_RepeatableTriggers.Length; ++i )
            {
                m_RepeatableTriggers[ i ].Update( gameTime );
            }

            {
                // Maps the left stick's X from -1..1 to 0..1 every frame, so a centered stick
                // gives 0.5.
                Single _scrollDistance = (GamePad.GetState( (PlayerIndex)Gameplay.PrimaryPlayerIndex).ThumbSticks.Left.X + 1.0f) * 0.5f;
                Vector2 _pickerPosition = m_LinearishPickers[ s_SelectedPicker ].Position;
                Vector2 _pickerArrowPosition = _pickerPosition;
                        // Spans the picker's full width. Stick X of -1 gives an offset of -1 (half
                        // the width of 2), and +1 gives +1.
                        _pickerArrowPosition += (_scrollDistance * 2.0f - 1.0f) * Vector2.UnitX * 0.5f * PICKER_SIZE.X;
                        // Raises the arrow by half the picker height plus half the arrow height,
                        // 0.875, so it rests on top of the bar.
                        _pickerArrowPosition += Vector2.UnitY * (PICKER_SIZE.Y + PICKER_ARROW_SIZE.Y) * 0.5f;
                Entity.Find( m_PickerArrowId ).Position = _pickerArrowPosition;

                if( Gameplay.IsTriggered( (Int32)Gameplay.PrimaryPlayerIndex, Buttons.A ) )
                {
                    // The new value is set relative to the current one. The left half of the stick
                    // lerps from 0 to the current value, the right half from the current value to
                    // 1, and a centered stick keeps it. With value 0.6 and stick X at -0.5, the
                    // scroll is 0.25 and the result is lerp(0, 0.6, 0.5) = 0.3.
                    Single _shift;
                    if( _scrollDistance < 0.5f )
                    {
                        Single _curValue = m_LinearishPickers[ s_SelectedPicker ].Value;
                        _shift = MathHelper.Lerp( 0.0f, _curValue, _scrollDistance * 2.0f );
                    }
                    else
                    {
                         Single _curValue = m_LinearishPickers[ s_SelectedPicker ].Value;
                        _shift = MathHelper.Lerp( _curValue, 1.0f, (_scrollDistance - 0.5f) * 2.0f );
                    }

                    if( s_SelectedPicker < 3 )
                    {
                        // Byte channels: the cast truncates, e.g. 0.5 becomes 127.
                        m_Vars[ s_SelectedIndex ].Set( s_SelectedPicker, (Byte)(_shift * 255) );
                    }
                    else
                    {
                        // HSV pickers replace one component of the current color's HSV and write
                        // back the converted color.
                        Vector3 _hsv = Funcs.Color2Hsv( m_Vars[ s_SelectedIndex ] );
                        switch( s_SelectedPicker )
                        {
                            case 3:
                                _hsv.X = _shift;
                                break;
                            case 4:
                                _hsv.Y = _shift;
                                break;
                            case 5:
                                _hsv.Z = _shift;
                                break;
                        }
                        m_Vars[ s_SelectedIndex ].Set( Funcs.Hsv2Color( _hsv ) );
                    }

                    OnColorChange();
                }
            }
        }

        protected override void Sleep()
        {
        }

        /// <summary>
        /// Releases only what Init did not parent to LifeLink: the faux board, the entities tracked
        /// by Id, and the box and picker widgets.
        /// </summary>
        protected override void ShutDown()
        {
            m_FauxBoard.ShutDown();
            Entity.Kill( m_SwatchId );
            Entity.Kill( m_PickerArrowId );
            Entity.Kill( m_CurVarNameTextId );
            for( Int32 i = 0; i < 3; ++i )
            {
                Entity.Kill( m_ColorBoxTextIds[ i ] );
                m_ColorBoxOutlines[ i ].ShutDown();
            }
            foreach( var w in m_LinearishPickers )
            {
                w.ShutDown();
            }
        }

        public override string GetProfilingName()
        {
            return "TweakState";
        }
    }
}
