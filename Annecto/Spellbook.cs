/*
 * Runs the spellbook screen as a game state. Init builds one Entry (icon, name text and
 * description image) for each spell definition and each curse, and shows "?" for any the save data
 * does not list. It then clears their just-unlocked flags, saves, and queues an intro on the
 * static s_TransitionActions queue that fades the shared background and the rows in, and sets
 * m_Active only at its end. Update moves the selection from keys, D-pad or the left stick with
 * hold-to-repeat, or forces the tutorial spell in tutorial mode, and crossfades icons and
 * descriptions on m_SelectionActions whenever the index changes. Each active frame it also cycles
 * the selected name's colour and pulses the glow of newly unlocked icons, and ShutDown aborts both
 * queues, queues an outro on a fresh transition queue and kills the entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using DaldeDex.Logic;
using Annecto.CursedBlocks;
using Action = DaldeDex.Action;

namespace Annecto
{
    public class Spellbook : GameState
    {
        /// <summary>
        /// Vertical spacing between rows in world units; row n of a list sits n * 0.65 below that
        /// list's origin.
        /// </summary>
        private const float LIST_ROW_HEIGHT = 0.65F;
        /// <summary>
        /// Top-left anchor of the spell rows; curse rows start at LIST_CURSES_ORIGIN, 3.9 units
        /// lower.
        /// </summary>
        private static readonly Vector2 LIST_SPELLS_ORIGIN = new Vector2(-3.625F, +2.4F);
        private static readonly Vector2 LIST_CURSES_ORIGIN = new Vector2(-3.625F, -1.5F);
        private static readonly Vector2 LIST_TEXT_SCALE = 0.75F * Vector2.One;
        private static readonly Vector2 LIST_ICON_SCALE = 0.75F * Vector2.One;
        private static readonly Vector2 LIST_HEADER_SCALE = 0.5F * Vector2.One;
        /// <summary>
        /// Evaluates to (-0.25, +0.25), which puts each bottom-left justified header a quarter unit
        /// left of and above the first row of its list.
        /// </summary>
        private static readonly Vector2 LIST_HEADER_OFFSET = 0.5F * new Vector2(-LIST_HEADER_SCALE.X, +LIST_HEADER_SCALE.Y);
        private static readonly Vector2 LIST_ROW_ICON_OFFSET = new Vector2(0.0F,  0.0F);
        private static readonly Vector2 LIST_ROW_TEXT_OFFSET = new Vector2(0.5F,  0.0F);
        /// <summary>
        /// Unselected icons fade to this tint, and its alpha of 64 also sets their intro opacity:
        /// 64/255 ≈ 0.25.
        /// </summary>
        private static readonly Color ICON_COLOR_NORMAL = new Color(245, 222, 179, 64);
        private static readonly Color ICON_COLOR_ACTIVE = Color.White;
        public static readonly Color TEXT_COLOR_NORMAL = Color.Lerp(Color.Black, Color.Brown, 0.15F);
        /// <summary>
        /// The three MAGIC colours are the stops Update cycles the selected row's name through.
        /// </summary>
        public static readonly Color TEXT_COLOR_MAGIC0 = new Color(0, 119, 33);
        public static readonly Color TEXT_COLOR_MAGIC1 = new Color(76, 0, 127);
        public static readonly Color TEXT_COLOR_MAGIC2 = new Color(124, 18, 0);

        /// <summary>
        /// All rows in display order: spells first in SpellManager.AllDefinitions order, then
        /// curses in s_AllCurses order; m_SelectedIndex and m_SpellCount index into this list.
        /// </summary>
        private List<Entry> m_Entries;

        /// <summary>
        /// Timings in seconds, passed to the action queues as delays and durations.
        /// </summary>
        private const double BG_FADE_TIME = 0.125;
        private const double BG_SLIDE_TIME = 0.25;
        private const double ENTRY_FADE_DELAY = 0.25;
        private const double ENTRY_FADE_DURATION = 0.25;
        private const double DESC_FADE_DELAY = 0.5;
        private const double DESC_FADE_DURATION = 0.25;
        private const double LABELS_FADE_DELAY = 0.25;
        private const double LABELS_FADE_DURATION = 0.125;
        private const double OUTRO_FADE_TIME = 0.25;
        private const double OUTRO_SLIDE_TIME = 0.5;

        /// <summary>
        /// The amount of time you need to hold the cursors upward or downward before they repeat.
        /// </summary>
        private const double CURSOR_REPEAT_DELAY = 0.5;

        /// <summary>
        /// The amount of time between subsequent repeats.
        /// </summary>
        private const double CURSOR_REPEAT_PERIOD = 0.125;

        /// <summary>
        /// Shared placeholder passed for every spell or curse the save data does not list, so those
        /// rows read "?" and, with JustUnlocked false, never glow.
        /// </summary>
        private static LocalData.Unlockable s_UndiscoveredEntry = new LocalData.Unlockable()
        {
            JustUnlocked = false,
            Name = "?",
        };

        /// <summary>
        /// Fixed curse rows; TypeName is the string compared against the Name of records in
        /// LocalData.Data.KnownCurses.
        /// </summary>
        private static CurseDef[] s_AllCurses = new CurseDef[]
        {
            new CurseDef()
            {
                DisplayName = "Frost",
                TypeName = typeof(FrostCurse).Name,
                IconTextureName = "Textures/Spells/frost",
                DescTextureName = "Textures/Spells/FrostSpellbook",
            },
            new CurseDef()
            {
                DisplayName = "Disease",
                TypeName = typeof(DiseaseCurse).Name,
                IconTextureName = "Textures/Spells/disease",
                DescTextureName = "Textures/Spells/DiseaseSpellBook",
            },
            new CurseDef()
            {
                DisplayName = "Doom",
                TypeName = typeof(DoomCurse).Name,
                IconTextureName = "Textures/Spells/doom",
                DescTextureName = "Textures/Spells/DoomSpellBook",
            },
        };

        /// <summary>
        /// Records the spell in LocalData.Data.KnownSpells by its Name through
        /// LocalData.FoundUnlockable and returns that call's result.
        /// </summary>
        internal static bool FoundSpell(Player player, SpellDefinition spell)
        {
            return LocalData.FoundUnlockable(
                ref LocalData.Data.KnownSpells, spell.Name);
        }

        /// <summary>
        /// Static, so a new Spellbook sees the previous one's background id and transition queue:
        /// it aborts that queue and reuses the background if it has not been killed yet.
        /// </summary>
        private static uint s_Background;
        private static ActionQueue s_TransitionActions;

        /// <summary>
        /// Stick hold timers: how long the stick has been outside the deadzone, and time since the
        /// last auto-repeat step; both go back to zero when the stick is centred.
        /// </summary>
        private TimeSpan m_CursorHeldTime;
        private TimeSpan m_CursorTimeSinceLastRepeat;
        /// <summary>
        /// Stick deflections of length 0.1 or less count as centred.
        /// </summary>
        private const float CURSOR_DEADZONE_RADIUS = 0.1F;
        private const float CURSOR_TAP_THRESHOLD = 0.1F;

        private int m_PlayerIndex;

        // If not null, we're presenting this spell in tutorial mode
        private SpellDefinition m_TutorialSpell;
        /// <summary>
        /// Set on the first active tutorial frame so the selection is forced to
        /// m_TutorialSpellIndex only once.
        /// </summary>
        private bool m_TutorialSpellSelected;
        /// <summary>
        /// Row of m_TutorialSpell within m_Entries, found in Init; it stays -1 if that spell is not
        /// among SpellManager.AllDefinitions.
        /// </summary>
        private int m_TutorialSpellIndex;
        private InGame m_InGameStateNeededForTutorial;

        /// <summary>
        /// Per-instance queue for selection crossfades; it is aborted and requeued on every
        /// selection change, so a quick run of presses keeps only the latest fades.
        /// </summary>
        private ActionQueue m_SelectionActions;
        private int m_SelectedIndex;
        /// <summary>
        /// Number of spell rows; indices from this value on are curses.
        /// </summary>
        private int m_SpellCount;
        /// <summary>
        /// False until the intro's last queued function runs, which keeps navigation and the
        /// per-frame colour work off while rows fade in.
        /// </summary>
        private bool m_Active;
        private uint m_LabelSpells;
        private uint m_LabelCurses;

        /// <summary>
        /// Normal constructor: with no tutorial spell InTutorialMode is false, so the player can
        /// navigate and close the book.
        /// </summary>
        public Spellbook(int playerIndex)
        {
            m_PlayerIndex = playerIndex;
            m_TutorialSpell = null;
            m_InGameStateNeededForTutorial = null;
            m_TutorialSpellSelected = false;
            m_TutorialSpellIndex = -1;
        }

        /// <summary>
        /// Tutorial constructor: the book shows tutorialSpell, runs inGameState.Tutorial each frame
        /// and uses inGameState.Players for the pause menu.
        /// </summary>
        internal Spellbook(int playerIndex,
            SpellDefinition tutorialSpell, InGame inGameState)
        {
            m_PlayerIndex = playerIndex;
            m_TutorialSpell = tutorialSpell;
            m_InGameStateNeededForTutorial = inGameState;
            m_TutorialSpellSelected = false;
            m_TutorialSpellIndex = -1;
        }

        internal bool InTutorialMode
        {
            get { return m_TutorialSpell != null; }
        }

        /// <summary>
        /// Steps run in this order: rows built and saved, then positioned, then their fades queued,
        /// then the labels, then the activation call.
        /// </summary>
        protected override void Init()
        {
            m_CursorHeldTime = new TimeSpan(0);
            m_CursorTimeSinceLastRepeat = new TimeSpan(0);

            m_SelectionActions = new ActionQueue();

            // A still-running intro or outro from a previous Spellbook is stopped, including its
            // pending background kill, so the background can be reused below.
            if (s_TransitionActions != null)
            {
                s_TransitionActions.Abort();
            }

            s_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(s_TransitionActions);

            // The background starts invisible and 5 units below centre; the intro fades it in and
            // slides it up to the origin.
            if (Entity.Find(s_Background) == null)
            {
                var background = Entity.Create();
                background.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                background.Drawable.DiffuseMapName = "Textures/UI/spellbook";
                background.Drawable.IsGlowMapped = true;
                background.Drawable.GlowMapName = "Textures/UI/spellbook";
                background.Drawable.GlowCoefficient = 0.0F;
                background.Drawable.IsNormalMapped = false;
                background.Drawable.Alpha = 0.0F;
                background.Drawable.EmitGodRays = true;
                background.Drawable.CrepuscularAttenuation = 0.0F;
                background.Scale = Gameplay.ComputeScaleFromTexelSize(800, 600);
                background.Position = -Vector2.UnitY * 5.0F;
                background.Drawable.ZOrder = 0.11F;

                s_Background = background.Id;
            }

            m_SelectedIndex = 0;
            m_Active = false;

            m_Entries = new List<Entry>(8);

            // Spells list
            foreach (var spellDef in SpellManager.AllDefinitions)
            {
                // Matching is by name, and a match is the save record itself, so clearing
                // JustUnlocked below changes the saved data.
                var spellInstance = LocalData.Data.KnownSpells.FirstOrDefault(
                    ds => ds.Name == spellDef.Name);

                if (spellInstance != null)
                {
                    m_Entries.Add(new Entry(m_Entries.Count,
                        spellDef.GameTextureName, spellDef.BookDescriptionTextureName,
                        spellInstance));
                    // Cleared after the Entry has read it, so the icon glows this time the book
                    // opens but not the next.
                    spellInstance.JustUnlocked = false;
                }
                else
                {
                    m_Entries.Add(new Entry(m_Entries.Count,
                        "Textures/Spells/unknown", "Textures/Spells/UnknownSpellbook",
                        s_UndiscoveredEntry));
                }

                // Checked after the Add so that Count - 1 is this spell's row.
                if (InTutorialMode && (spellDef == m_TutorialSpell))
                {
                    m_TutorialSpellIndex = m_Entries.Count - 1;
                }
            }

            // Curses list
            m_SpellCount = m_Entries.Count;
            foreach (var curseDef in s_AllCurses)
            {
                // Curses are matched by curse class name, not by display name.
                var curseInstance = LocalData.Data.KnownCurses.FirstOrDefault(
                    c => c.Name == curseDef.TypeName);

                if (curseInstance != null)
                {
                    m_Entries.Add(new Entry(m_Entries.Count,
                        curseDef.DisplayName, curseDef.IconTextureName, curseDef.DescTextureName, curseInstance));
                    curseInstance.JustUnlocked = false;
                }
                else
                {
                    m_Entries.Add(new Entry(m_Entries.Count,
                        "Textures/Spells/unknown", "Textures/Spells/UnknownSpellbook",
                        s_UndiscoveredEntry));
                }
            }

            // Persists the cleared JustUnlocked flags.
            LocalData.Save();

            // Do the transition actions.
            s_TransitionActions.QAction(s_Background, new FadeAlpha(1.0F), delay: null, duration: BG_FADE_TIME);
            s_TransitionActions.QAction(s_Background, new Translate(Vector2.Zero,
                controller: new SmoothStep()), delay: null, duration: BG_SLIDE_TIME);

            s_TransitionActions.QFunc(delegate
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/SpellBookOpen");
            }, 0); // 0 delay to collide w/ background animation

            // Lays out each row. Example: spell row 2 gets origin (-3.625, 2.4 - 2 * 0.65) =
            // (-3.625, 1.1), with its icon there and its text at (-3.125, 1.1); the first curse
            // row sits at (-3.625, -1.5).
            for (int i = 0; i < m_Entries.Count; i++)
            {
                Vector2 origin;
                int indexInCategory;
                if (i < m_SpellCount)
                {
                    origin = LIST_SPELLS_ORIGIN;
                    indexInCategory = i;
                }
                else
                {
                    origin = LIST_CURSES_ORIGIN;
                    indexInCategory = i - m_SpellCount;
                }
                var rowOrigin = origin - (indexInCategory * LIST_ROW_HEIGHT * Vector2.UnitY);

                var iconEntity = Entity.Find(m_Entries[i].IconId);
                if (iconEntity != null)
                {
                    iconEntity.Position = rowOrigin + LIST_ROW_ICON_OFFSET;
                }

                var textEntity = Entity.Find(m_Entries[i].TextId);
                if (textEntity != null)
                {
                    textEntity.Position = rowOrigin + LIST_ROW_TEXT_OFFSET;
                }

                // Row 0 starts selected, so its icon fades to full opacity and the others to
                // 64/255.
                var iconAlpha = (i == 0 ? ICON_COLOR_ACTIVE.A : ICON_COLOR_NORMAL.A) / 255.0F;

                s_TransitionActions.QAction(iconEntity, new FadeAlpha(iconAlpha),
                    ENTRY_FADE_DELAY, ENTRY_FADE_DURATION);

                s_TransitionActions.QAction(textEntity, new FadeText(1),
                    ENTRY_FADE_DELAY, ENTRY_FADE_DURATION);
            }

            // Only the first row's description appears on opening, matching m_SelectedIndex = 0.
            if (m_Entries.Count > 0)
            {
                foreach (var eid in m_Entries[0].DescriptionIds)
                {
                    s_TransitionActions.QAction(eid, new FadeAlpha(1.0F), DESC_FADE_DELAY, DESC_FADE_DURATION);
                }
            }

            var labelSpells = Entity.Create();
            m_LabelSpells = labelSpells.Id;
            labelSpells.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
            labelSpells.TextObject.FontName = "SpriteFonts/Pescadero";
            labelSpells.TextObject.Justification = TextObject.JustificationType.BottomLeft;
            labelSpells.TextObject.TextColor = TEXT_COLOR_NORMAL;
            labelSpells.TextObject.ZOrder = 0.4F;
            labelSpells.TextObject.Text = "Spells";
            labelSpells.TextObject.Alpha = 0;
            labelSpells.Position = LIST_SPELLS_ORIGIN + LIST_HEADER_OFFSET;
            labelSpells.Scale = LIST_HEADER_SCALE;

            s_TransitionActions.QAction(labelSpells, new FadeText(1),
                LABELS_FADE_DELAY, LABELS_FADE_DURATION);

            var labelCurses = Entity.Create();
            m_LabelCurses = labelCurses.Id;
            labelCurses.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
            labelCurses.TextObject.FontName = "SpriteFonts/Pescadero";
            labelCurses.TextObject.Justification = TextObject.JustificationType.BottomLeft;
            labelCurses.TextObject.TextColor = TEXT_COLOR_NORMAL;
            labelCurses.TextObject.ZOrder = 0.4F;
            labelCurses.TextObject.Text = "Curses";
            labelCurses.TextObject.Alpha = 0;
            labelCurses.Position = LIST_CURSES_ORIGIN + LIST_HEADER_OFFSET;
            labelCurses.Scale = LIST_HEADER_SCALE;

            s_TransitionActions.QAction(labelCurses, new FadeText(1),
                LABELS_FADE_DELAY, LABELS_FADE_DURATION);

            // Navigation stays off until this runs, queued with a delay of 0.125 + 0.25 + 0.125 =
            // 0.5 seconds.
            s_TransitionActions.QFunc(delegate { m_Active = true; },
                BG_FADE_TIME + BG_SLIDE_TIME + LABELS_FADE_DURATION);
        }

        protected override void Wake()
        {
            // Nothing to do here
            return;
        }

        /// <summary>
        /// Wraps from the first row to the last; both move methods assume m_Entries is not empty.
        /// </summary>
        private void MoveSelectionUp()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");
            --m_SelectedIndex;
            if (m_SelectedIndex < 0) m_SelectedIndex = m_Entries.Count - 1;
        }

        /// <summary>
        /// Wraps from the last row back to 0 through the modulo; for example, with 10 rows index 9
        /// becomes 10 % 10 = 0.
        /// </summary>
        private void MoveSelectionDown()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");
            ++m_SelectedIndex;
            m_SelectedIndex %= m_Entries.Count;
        }
       
        protected override void Update(GameTime gameTime)
        {
            // Closing is checked before the m_Active test, so the book can be closed during its
            // intro.
            if (!InTutorialMode)
            {
                if (Gameplay.IsTriggered(Keys.Escape)
                    || Gameplay.IsTriggered(m_PlayerIndex, Buttons.B)
                    || Gameplay.IsTriggered(m_PlayerIndex, Buttons.Back))
                {
                    Pop();
                }
            }

            if (!m_Active)
            {
                return;
            }

            // Kept so that the crossfade below runs only when this frame changed the selection,
            // whether by input or by the tutorial override.
            int previouslySelectedIndex = m_SelectedIndex;

            if (!InTutorialMode)
            {
                // Process keyboard here
                if (Gameplay.IsTriggered(Keys.Up)
                    || Gameplay.IsTriggered(m_PlayerIndex, Buttons.DPadUp))
                {
                    MoveSelectionUp();
                }
                if (Gameplay.IsTriggered(Keys.Down)
                    || Gameplay.IsTriggered(m_PlayerIndex, Buttons.DPadDown))
                {
                    MoveSelectionDown();
                }

                // Handle analog stick here
                var cursor = GamePad.GetState((PlayerIndex)m_PlayerIndex).ThumbSticks.Left;
                // The left stick gives one step on the frame it leaves the deadzone, then after
                // 0.5 s held repeats every 0.125 s; only the sign of Y matters, and a stick pushed
                // exactly sideways moves down.
                var length = cursor.Length();
                if (length > CURSOR_DEADZONE_RADIUS)
                {
                    // Zero held time means this is the first frame outside the deadzone.
                    if (m_CursorHeldTime.TotalSeconds == 0)
                    {
                        // Emulate a key down event based on the gamepad
                        var dir = cursor / length; // aww, mathematical notation in programming...
                        if (dir.Y > 0.0F)
                        {
                            MoveSelectionUp();
                        }
                        else
                        {
                            MoveSelectionDown();
                        }
                    }
                    else if (m_CursorHeldTime.TotalSeconds > CURSOR_REPEAT_DELAY)
                    {
                        // Past the delay, apply repeat logic
                        if (m_CursorTimeSinceLastRepeat.TotalSeconds == 0 ||
                            m_CursorTimeSinceLastRepeat.TotalSeconds > CURSOR_REPEAT_PERIOD)
                        {
                            // Reached for the first repeat as soon as the hold passes 0.5 s,
                            // because the repeat timer is still zero; after that, only once the
                            // timer exceeds 0.125 s, which at 60 frames per second is every 8
                            // frames (8 × 1/60 ≈ 0.133 s).
                            var dir = cursor / length; // aww, mathematical notation in programming...
                            if (dir.Y > 0.0F)
                            {
                                MoveSelectionUp();
                            }
                            else
                            {
                                MoveSelectionDown();
                            }
                            // Resetting here and then adding this frame's time below leaves the
                            // timer at one frame rather than zero, so the zero test above matches
                            // only the very first repeat.
                            if (m_CursorTimeSinceLastRepeat.TotalSeconds > 0.0)
                            {
                                m_CursorTimeSinceLastRepeat = new TimeSpan(0);
                            }
                        }
                        m_CursorTimeSinceLastRepeat += gameTime.ElapsedGameTime;
                    }
                    m_CursorHeldTime += gameTime.ElapsedGameTime;
                }
                else
                {
                    m_CursorHeldTime = new TimeSpan(0);
                    m_CursorTimeSinceLastRepeat = new TimeSpan(0);
                }
            }

            if (InTutorialMode)
            {
                // Disallow user selection
                m_InGameStateNeededForTutorial.Tutorial.Update(gameTime,
                    m_InGameStateNeededForTutorial);

                // Allow the player to close out of the spellbook during the tutorial
                if (Gameplay.IsTriggered(m_PlayerIndex, Buttons.Start) ||
                    Gameplay.IsTriggered(Keys.Enter) ||
                    Gameplay.IsTriggered(Keys.Escape))
                {
                    AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/QuitPause");
                    Push(new PauseMenu(m_PlayerIndex, m_InGameStateNeededForTutorial.Players));
                }

                // Runs on the first active frame; when the tutorial row is not row 0 the index
                // then differs from previouslySelectedIndex and the crossfade below runs.
                if (!m_TutorialSpellSelected)
                {
                    m_SelectedIndex = m_TutorialSpellIndex;
                    m_TutorialSpellSelected = true;
                }
            }

            // The intro queue is aborted too so its fades do not compete with these, and the same
            // m_SelectionActions object is queued again on Gameplay.UiActions after its abort.
            if (previouslySelectedIndex != m_SelectedIndex)
            {
                s_TransitionActions.Abort();
                m_SelectionActions.Abort();
                Gameplay.UiActions.QQ(m_SelectionActions);

                for (int i = 0; i < m_Entries.Count; ++i)
                {
                    if (i != m_SelectedIndex)
                    {
                        // Non-selected icons and descriptions fade out at once over 0.25 s, while
                        // the new description waits 0.5 s before fading in, so old and new
                        // descriptions do not overlap.
                        m_SelectionActions.QAction(m_Entries[i].IconId,
                            new FadeColor(ICON_COLOR_NORMAL), delay: null, duration: 0.25);
                        m_Entries[i].ApplyActionToDescriptionItems(m_SelectionActions,
                            new FadeAlpha(0), 0.0, 0.25);
                    }
                }

                m_SelectionActions.QAction(m_Entries[m_SelectedIndex].IconId, new FadeColor(ICON_COLOR_ACTIVE),
                    delay: null, duration: 0.25);
                m_Entries[m_SelectedIndex].ApplyActionToDescriptionItems(m_SelectionActions, new FadeAlpha(1), 0.5, 0.25);

                // The selected name's colour is overwritten every frame below, so the previous row
                // must be reset here or it keeps its last cycling colour.
                Entity.Find(m_Entries[previouslySelectedIndex].TextId).TextObject.TextColor = TEXT_COLOR_NORMAL;
            }

            // Colour cycle with a 4 s period: magic_s is the fractional part of time / 4, split
            // into thirds that go MAGIC1→2, then 2→0, then 0→1. Example at 10 s: magic_t is 2.5
            // and magic_s is 0.5, so the middle branch gives lerpAmt (0.5 - 0.333) * 3 ≈ 0.5,
            // halfway from MAGIC2 to MAGIC0.
            var magic_t = 0.25*gameTime.TotalGameTime.TotalSeconds;
            var magic_s = magic_t - Math.Floor(magic_t);

            Color magicColor;

            if (magic_s > 0.666)
            {
                // Do a color transition from 0 to 1
                var lerpAmt = (float) ((magic_s - 0.666)*3.0);
                magicColor = Color.Lerp(TEXT_COLOR_MAGIC0, TEXT_COLOR_MAGIC1, lerpAmt);
            }
            else if (magic_s < 0.333)
            {
                // Do a color transition from 1 to 2
                var lerpAmt = (float) (magic_s*3.0);
                magicColor = Color.Lerp(TEXT_COLOR_MAGIC1, TEXT_COLOR_MAGIC2, lerpAmt);
            }
            else
            {
                // Do a color transition from 2 to 0
                var lerpAmt = (float) ((magic_s - 0.333)*3.0);
                magicColor = Color.Lerp(TEXT_COLOR_MAGIC2, TEXT_COLOR_MAGIC0, lerpAmt);
            }

            Entity.Find(m_Entries[m_SelectedIndex].TextId).TextObject.TextColor = magicColor;

            // Make the glowie bits for spells glow pulse
            foreach (var entry in m_Entries)
            {
                // Only icons created with IsGlowMapped true, that is rows just unlocked when Init
                // ran, pulse. The target (sin(3t) + 1) / 4 + 0.5 swings between 0.5 and 1.0 about
                // every 2.1 s, and the coefficient eases 12.5% toward it each frame, starting from
                // 0.
                var entity = Entity.Find(entry.IconId);
                if (entity.Drawable.IsGlowMapped)
                {
                    entity.Drawable.GlowCoefficient = MathHelper.Lerp(entity.Drawable.GlowCoefficient,
                        ((float)Math.Sin(3.0*gameTime.TotalGameTime.TotalSeconds) + 1) / 4 + 0.5F, 0.125F);
                }
            }
        }

        protected override void Sleep()
        {
            // Nothing to do here
            return;
        }

        /// <summary>
        /// Outro: the labels and background fade out over 0.25 s while sliding 5 units down over
        /// 0.5 s on a new static queue, which Init of a later Spellbook may abort.
        /// </summary>
        protected override void ShutDown()
        {
            m_SelectionActions.Abort();

            s_TransitionActions.Abort();

            // A fresh queue is needed because the previous one was just aborted.
            s_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(s_TransitionActions);

            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/SpellBookClose");

            // The slide target, which returns the background to the same -5 Y it started from in
            // Init.
            var tslide = -Vector2.UnitY * 5.0F;
            s_TransitionActions.QAction(m_LabelCurses, new FadeText(0), delay: null,
                duration: OUTRO_FADE_TIME);
            s_TransitionActions.QAction(m_LabelCurses, new Translate(
                LIST_CURSES_ORIGIN + LIST_HEADER_OFFSET + tslide, new SmoothStep()),
                delay: null, duration: OUTRO_SLIDE_TIME);
            // The labels' kills go on the UI queue, which a Spellbook reopened meanwhile does not
            // abort along with this outro.
            Gameplay.UiActions.QKill(m_LabelCurses, delay: OUTRO_FADE_TIME);

            s_TransitionActions.QAction(m_LabelSpells, new FadeText(0), delay: null,
                duration: OUTRO_FADE_TIME);
            s_TransitionActions.QAction(m_LabelSpells, new Translate(
                LIST_SPELLS_ORIGIN + LIST_HEADER_OFFSET + tslide, new SmoothStep()),
                delay: null, duration: OUTRO_SLIDE_TIME);
            Gameplay.UiActions.QKill(m_LabelSpells, delay: OUTRO_FADE_TIME);

            s_TransitionActions.QAction(s_Background, new FadeAlpha(0), delay: null,
                duration: OUTRO_FADE_TIME);
            s_TransitionActions.QAction(s_Background, new Translate(tslide, new SmoothStep()),
                delay: null, duration: OUTRO_SLIDE_TIME);

            // Synchronize before deletion, or we end up deleting entities
            // before their animations finish.
            s_TransitionActions.QSync();

            // The background is killed only after the sync; if a new Init aborts this queue first,
            // the background survives and is reused.
            s_TransitionActions.QKill(s_Background, delay: null);

            // Rows are killed immediately, with no fade.
            foreach (var entry in m_Entries)
            {
                entry.ShutDown();
            }
        }

        public override string GetProfilingName()
        {
            return "Spellbook";
        }

        /// <summary>
        /// One list row. It owns an icon entity, a name text entity and a list of description
        /// entity ids, all created hidden (alpha 0) for Init to fade in and killed by ShutDown.
        /// </summary>
        private class Entry
        {
            /// <summary>
            /// Spell and placeholder rows use the save record's Name as display text, so
            /// undiscovered rows read "?".
            /// </summary>
            public Entry(int index, string iconTextureName, string descTextureName, LocalData.Unlockable discoveryInfo)
                : this(index, discoveryInfo.Name, iconTextureName, descTextureName, discoveryInfo)
            {
                // Nothing to do here
                return;
            }

            public Entry(int index, string displayName, string iconTextureName, string descTextureName, LocalData.Unlockable discoveryInfo)
            {
                Index = index;
                DescriptionIds = new List<uint>();

                // Icon
                var icon = Entity.Create();
                IconId = icon.Id;

                icon.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                icon.Drawable.IsDiffuseMapped = true;
                icon.Drawable.DiffuseMapName = iconTextureName;
                icon.Drawable.GlowCoefficient = 0.0F;
                icon.Drawable.GlowMapName = iconTextureName; // .i.e. not complete garbage
                // Glow is on only for rows whose save record is flagged just unlocked, and Update
                // pulses these.
                icon.Drawable.IsGlowMapped = discoveryInfo.JustUnlocked;
                icon.Drawable.IsLit = false;
                icon.Drawable.IsNormalMapped = false;
                icon.Drawable.ZOrder = 0.12F;
                icon.Drawable.EmitGodRays = false;
                icon.Drawable.ModulationColor = Color.White;
                icon.Scale = LIST_ICON_SCALE;

                // Text
                var text = Entity.Create();
                TextId = text.Id;

                text.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
                text.TextObject.FontName = "SpriteFonts/Pescadero";
                text.TextObject.Justification = TextObject.JustificationType.MiddleLeft;
                text.TextObject.Text = displayName;
                text.TextObject.ZOrder = 0.4F;
                text.Scale = LIST_TEXT_SCALE;

                // Row 0 starts as the selection, so it gets the active tint and the first magic
                // colour; after activation Update sets its colour every frame.
                if (index == 0)
                {
                    icon.Drawable.ModulationColor = ICON_COLOR_ACTIVE;

                    text.TextObject.TextColor = TEXT_COLOR_MAGIC0;
                }
                else
                {
                    icon.Drawable.ModulationColor = ICON_COLOR_NORMAL;

                    text.TextObject.TextColor = TEXT_COLOR_NORMAL;
                }

                text.TextObject.Alpha = 0.0F;
                icon.Drawable.Alpha = 0.0F;

                // Description
                var description = Entity.Create();
                DescriptionIds.Add(description.Id);

                description.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                description.Drawable.IsDiffuseMapped = true;
                description.Drawable.DiffuseMapName = descTextureName;
                description.Drawable.IsGlowMapped = false;
                description.Drawable.IsLit = false;
                description.Drawable.IsNormalMapped = false;
                description.Drawable.ZOrder = 0.12F;
                description.Drawable.EmitGodRays = false;
                description.Drawable.Alpha = 0.0F;
                // Every description shares this full-screen-sized placement, and the selection
                // fades keep all but the selected row's descriptions at alpha 0.
                description.Position = Gameplay.ComputeOurOffsetFromPixelOffset(-2.0F, 0);
                description.Scale = Gameplay.ComputeScaleFromTexelSize(800, 600);
            }

            /// <summary>
            /// Spreads one action over the descriptions: each gets duration / count and starts half
            /// a slot after the previous one. Example: two items with delay 0.5 and duration 0.25
            /// give 0.125 s slots starting at 0.5 and 0.5625; with one item the action simply runs
            /// with the given delay and duration.
            /// </summary>
            public void ApplyActionToDescriptionItems(ActionQueue aq,
                Action action, double delay, double duration)
            {
                var staggerDuration = duration / DescriptionIds.Count;

                // For no particular reason, the game technically only has one description,
                // but no worries if we change this in the future. This code should already be
                // able to animate switching out the description (if it ever needs to), staggering
                // appearing and disappearing in time.
                for (var index = 0; index < DescriptionIds.Count; ++index)
                {
                    aq.QAction(DescriptionIds[index], action,
                        delay: delay + (staggerDuration / 2.0) * index,
                        duration: staggerDuration);
                }
            }

            public uint IconId { get; private set; }
            public uint TextId { get; private set; }
            public List<uint> DescriptionIds { get; private set; }
            public int Index { get; private set; }

            /// <summary>
            /// Kills every entity this row created, which leaves its ids pointing at nothing.
            /// </summary>
            public void ShutDown()
            {
                Entity.Kill(IconId);
                Entity.Kill(TextId);
                foreach (var descriptionId in DescriptionIds)
                {
                    Entity.Kill(descriptionId);
                }
            }
        }

        /// <summary>
        /// Fixed data for one curse row, as listed in s_AllCurses.
        /// </summary>
        private struct CurseDef
        {
            public string DisplayName;
            public string TypeName;
            public string IconTextureName;
            public string DescTextureName;
        }
    }
}
