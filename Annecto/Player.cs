/*
 * Keeps one player's side of a match: the score, the grid cursor, the held spell, and an on-screen
 * status panel made of entities referenced by uint id. Init builds the panel, cursor and spell
 * table and queues their entrance animations. Update then runs each frame: it counts the shown
 * score toward the real one, routes input to UpdateNormal or UpdateWish according to m_State, and
 * ticks the three ActionQueues. A cast looks up SpellSlot.Name in m_SpellMethods and empties the
 * slot when that method returns true. ShutDown kills the entities and clears the tables, so a
 * second Init must follow it, as Reset does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using DaldeDex;
using DaldeDex.Graphics;
using DaldeDex.Control;
using DaldeDex.Graphics.Particles;
using DaldeDex.Logic;

using Annecto.CursedBlocks;
using Microsoft.Xna.Framework.GamerServices;

namespace Annecto
{
    class Player
    {
        /// <summary>
        /// One UI pixel left and one pixel down, (-0.0125, -0.0125). AddShadowText places every
        /// text shadow at its foreground position plus this offset. PIXEL is a const, so reading it
        /// here before its declaration is fine.
        /// </summary>
        static readonly Vector2 SHADOW_OFFSET = new Vector2(-PIXEL, -PIXEL);

        static readonly Vector2 GAMER_PIC_OFFSET = new Vector2(0.13211538f, 0.26f);
        /// <summary>
        /// Scale for the 64 by 64 texel gamer picture. Init also uses half its Y to lift the gamer
        /// tag above the picture.
        /// </summary>
        static readonly Vector2 GAMER_PIC_SCALE = Gameplay.ComputeScaleFromTexelSize(64, 64);

        /// <summary>
        /// Spell picture centre relative to the status panel centre. StatusPanelSpellPicCenter and
        /// the SpellSlot setter add it to m_StatusPanelCenter, and the control and text offsets
        /// below are built from it.
        /// </summary>
        static readonly Vector2 SPELL_PIC_OFFSET = new Vector2(-0.40288463f, -0.8625f);
        static readonly Vector2 SPELL_PIC_SCALE = Gameplay.ComputeScaleFromTexelSize(94, 94);

        /// <summary>
        /// Static readonly fields are initialised in textual order, so SPELL_PIC_OFFSET must stay
        /// above this declaration or it would be read as zero. The control sits a 100 by -26 pixel
        /// step from the spell picture, converted to world units by the Gameplay helper.
        /// </summary>
        static readonly Vector2 SPELL_CONTROL_OFFSET = SPELL_PIC_OFFSET + Gameplay.ComputeOurOffsetFromPixelOffset(100.0f, -26.0f);
        static readonly Vector2 SPELL_CONTROL_SCALE = Gameplay.ComputeScaleFromTexelSize(100, 51);

        /// <summary>
        /// Adds half the picture width to the picture centre, so MiddleLeft text starts at the
        /// picture's right edge. FlipPanelElement mirrors both the point and the justification for
        /// right-hand panels.
        /// </summary>
        static readonly Vector2 SPELL_TEXT_OFFSET = SPELL_PIC_OFFSET + Vector2.UnitX * SPELL_PIC_SCALE.X / 2.0f;
        static readonly Vector2 SPELL_TEXT_SCALE = new Vector2(1.0f, 0.4f);
        static readonly TextObject.JustificationType SPELL_TEXT_ALIGN = TextObject.JustificationType.MiddleLeft;

        /// <summary>
        /// Spider position for left-hand panels. For mirrored panels Init switches to
        /// SPIDER_FLIPPED_OFFSET instead of running the spider through FlipPanelElement.
        /// </summary>
        static readonly Vector2 SPIDER_NORMAL_OFFSET = new Vector2(1.75f, -1.3375f);
        static readonly Vector2 SPIDER_FLIPPED_OFFSET = new Vector2(-0.975f, -1.3375f);
        static readonly Vector2 SPIDER_SCALE = Vector2.One;

        /// <summary>
        /// UpdateScore adds elapsed seconds times this, truncated to int, to the shown score. A
        /// 1/60 s frame adds 33, so a 1000 point gain takes about half a second to count up.
        /// </summary>
        const int SCORE_INC_PER_SECOND = 2000;

        /// <summary>
        /// One tick sound per 1/15 s, about 0.067 s, while the shown score climbs.
        /// </summary>
        const double SCORE_SOUND_FREQUENCY = 15; // times per second

        const float PIXEL = 0.0125f; // world-space size of 1 pixel in UI.png

        /// <summary>
        /// Multiplies the foreground scale, so each shadow matches its text's size.
        /// </summary>
        const float SHADOW_RELATIVE_SCALE = 1.0f;

        /// <summary>
        /// The stick must stay past the dead zone longer than this many seconds before continuous
        /// analog cursor motion starts; until then only the first push moves one cell.
        /// </summary>
        const double CURSOR_REPEAT_DELAY = 0.5f;
        /// <summary>
        /// Stick lengths at or below this count as released. The same value is the per-axis cut-off
        /// on the normalised stick for the first one-cell push.
        /// </summary>
        const float CURSOR_DEADZONE_RADIUS = 0.1f;
        const float CURSOR_TAP_THRESHOLD = 0.1f;
        /// <summary>
        /// CURSOR_MIN_SPEED is declared below this line but is a const, so the compiler folds it in
        /// regardless of order. The result is 10 * BLOCK_SCALE, about 6.92 world units per second.
        /// </summary>
        const float CURSOR_MAX_SPEED = 10.0f * CURSOR_MIN_SPEED;
        /// <summary>
        /// One cursor step in world units. The d-pad and the first stick push move by exactly this,
        /// and held analog motion runs between this and CURSOR_MAX_SPEED per second. It must stay a
        /// const because CURSOR_MAX_SPEED is computed from it.
        /// </summary>
        const float CURSOR_MIN_SPEED = Gameplay.BLOCK_SCALE;

        public delegate void ScoreChangeCallback(Player scoringPlayer, int deltaScore);

        /// <summary>
        /// NormalPlay sends Update to UpdateNormal. CastWish enters MakingWish, which sends Update
        /// to UpdateWish until a block is replaced or B cancels.
        /// </summary>
        enum State
        {
            NormalPlay,
            MakingWish
        }

        /// <summary>
        /// None (-1) means nothing is highlighted yet, and confirming with it plays the reject
        /// sound. UpdateWish maps the other four to block edge types.
        /// </summary>
        enum WishSelection
        {
            None = -1,
            Left,
            Up,
            Right,
            Down
        }

        /// <summary>
        /// Set only by the constructor, CastWish and UpdateWish. ShutDown leaves it untouched, so a
        /// Reset during a wish keeps MakingWish.
        /// </summary>
        State m_State;
        WishSelection m_WishSelection;
        /// <summary>
        /// Ids of the wish overlay and its glow layer, 0 whenever no wish is in progress.
        /// ChangeWishSelection and UpdateWish dereference the glow entity, so they may only run
        /// while MakingWish.
        /// </summary>
        uint m_WishPanelId;
        uint m_WishPanelGlowId;


        public Int32 Index
        {
            get { return m_Index; }
        }

        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// Every change to Score is also applied to LevelScore as a delta: going from 100 to 150
        /// adds 50, and going to 80 subtracts 20. Init writes m_Score directly, so the reset there
        /// leaves LevelScore alone.
        /// </summary>
        public Int32 Score
        {
            get { return m_Score; }
            set
            {
                int deltaScore = value - m_Score;
                m_Score = value;
                LevelScore += deltaScore;
            }
        }
        public Int32 LevelScore
        {
            set;
            get;
        }
        public Int32 LevelCycles
        {
            set;
            get;
        }
        public Int32 LevelLargestCycle
        {
            set;
            get;
        }

        /// <summary>
        /// Looked up from m_LifeLinkId on every access. Init creates the link entity, and ShutDown
        /// kills it and sets the id to 0. Effect and shadow entities are attached to it as
        /// children.
        /// </summary>
        public LifeLink LifeLink
        {
            get { return LifeLink.FromId(m_LifeLinkId); }
        }

        public Vector2 StatusPanelCenter
        {
            get { return m_StatusPanelCenter; }
        }

        /// <summary>
        /// World position of the held-spell picture on an unmirrored panel. On right-hand panels
        /// the SpellSlot setter mirrors the picture afterwards, which this getter does not.
        /// </summary>
        public Vector2 StatusPanelSpellPicCenter
        {
            get { return StatusPanelCenter + SPELL_PIC_OFFSET; }
        }

        public Int32 StatusPanelSignX
        {
            get { return m_StatusPanelSignX; }
        }

        public Int32 DisplayScore
        {
            get { return m_DisplayScore; }
        }

        public Color Color
        {
            get { return m_Color; }
        }

        public Entity CursorEntity
        {
            get { return Entity.Find(m_CursorEntityId); }
        }

        /// <summary>
        /// Setting a different cell aborts any cursor tween still running and starts a 0.05 s
        /// SineDown move to the cell's world position. Setting the same cell does nothing, so
        /// per-frame writes of an unchanged value do not restart the tween.
        /// </summary>
        public Coord CursorTarget
        {
            get { return m_CursorTarget; }
            set
            {
                if (!value.Equals(m_CursorTarget))
                {
                    m_CursorTarget = value;
                    m_CursorMotion.Abort();
                    m_CursorMotion.QAction(
                        m_CursorEntityId,
                        new Translate(Gameplay.BlockToWorld(m_CursorTarget), new SineDown()),
                        null,
                        0.05);
                }
            }
        }

        /// <summary>
        /// Cursor tweens started by the CursorTarget setter.
        /// </summary>
        private ActionQueue m_CursorMotion;
        /// <summary>
        /// Swaps of the spell picture and name, plus the wish overlay fades. Update ticks it after
        /// m_CursorMotion.
        /// </summary>
        private ActionQueue m_SpellMotion;
        /// <summary>
        /// Holds the entrance sequence that Init hands over through Gameplay.UiActions.
        /// </summary>
        private ActionQueue m_TransitionActions;

        /// <summary>
        /// Where the panel comes to rest after sliding in. FlipPanelElement uses its X as the
        /// mirror axis.
        /// </summary>
        private Vector2 m_StatusPanelCenter;
        /// <summary>
        /// 1 for left-hand panels and -1 for mirrored right-hand ones (indices 2 and 3 in
        /// multiplayer).
        /// </summary>
        private Int32 m_StatusPanelSignX;

        /// <summary>
        /// Optional hooks, each checked for null before it is called. They fire when the cursor
        /// moves to a new on-board cell, when a rotate is sent, and when a non-null spell is put in
        /// the slot.
        /// </summary>
        public System.Action OnCursorMove;
        public System.Action OnBlockRotate;
        public Action<SpellDefinition> OnAcquireSpell;

        /// <summary>
        /// Ids of the panel's entities, 0 meaning none. ShutDown kills each one and zeros it.
        /// </summary>
        private UInt32 m_StatusPanelId;
        private UInt32 m_ScoreTextEntityId;
        private UInt32 m_GamerTagEntityId;
        private UInt32 m_GamerPicEntityId;
        private UInt32 m_SpellControlEntityId;
        private UInt32 m_SpellCurrentPicEntityId;
        private UInt32 m_SpellTextEntityId;
        private UInt32 m_SpiderEntityId;
        private UInt32 m_SpiderAnimId;

        private Int32 m_Index;
        private String m_Name;
        private Texture2D m_Picture;
        /// <summary>
        /// m_Score is the real score; m_DisplayScore is the value drawn on the panel, which
        /// UpdateScore moves toward m_Score.
        /// </summary>
        private Int32 m_Score;
        private Int32 m_DisplayScore;
        private UInt32 m_LifeLinkId;
        private TweakableColor m_Color;
        /// <summary>
        /// Time accumulated toward the next score tick sound. It is cleared whenever the shown
        /// score is not climbing.
        /// </summary>
        private TimeSpan m_TimeSinceLastScoreSound;

        private UInt32 m_CursorEntityId;
        /// <summary>
        /// Continuous world-space cursor position moved by stick and d-pad input. CursorTarget is
        /// derived from it with Gameplay.WorldToBlock, and it is pulled back to the cell centre
        /// whenever the stick is released.
        /// </summary>
        private Vector2 m_WorldCursorTarget;
        private Coord m_CursorTarget;
        /// <summary>
        /// How long the stick has been held outside the dead zone. Zero means the next push is a
        /// fresh one.
        /// </summary>
        private TimeSpan m_CursorHeldTime;

        private UInt32 m_DebugWorldCursorId;

        /// <summary>
        /// Maps a spell name to its cast method; keys must equal SpellDefinition.Name. Init fills
        /// it and ShutDown empties it.
        /// </summary>
        private Dictionary<string, Func<Board, InGame, bool>> m_SpellMethods;
        /// <summary>
        /// Pairs of (foreground text entity id, shadow entity id). Lookups scan the list in order,
        /// and GetShadowText returns the first match.
        /// </summary>
        private List<KeyValuePair<UInt32, UInt32>> m_TextShadows;
        private SpellDefinition m_SpellSlot;

        /// <summary>
        /// Assigning swaps the panel's spell picture and name, with animations queued on
        /// m_SpellMotion. A non-null value always builds a fresh picture, even when the same spell
        /// is assigned again, and fires OnAcquireSpell. The new picture fades in over 0–0.25 s at
        /// 1.5 times size, then shrinks to normal over 0.25–0.5 s. The old picture fades out over
        /// 0.25–0.5 s and is killed at 0.5 s.
        /// </summary>
        public SpellDefinition SpellSlot
        {
            get { return m_SpellSlot; }
            set
            {
                // Fetched before m_SpellCurrentPicEntityId is overwritten below, because this is
                // the only way back to the outgoing picture.
                Entity spellCurrentPicEnt = Entity.Find(m_SpellCurrentPicEntityId);
                m_SpellSlot = value;
                if (m_SpellSlot != null)
                {
                    Entity newSpellCurrentPicEnt = Entity.Create();
                    newSpellCurrentPicEnt.Attach(new Drawable());
                    newSpellCurrentPicEnt.Position = m_StatusPanelCenter + SPELL_PIC_OFFSET;
                    newSpellCurrentPicEnt.Drawable.IsLit = false;
                    newSpellCurrentPicEnt.Drawable.IsDiffuseMapped = true;
                    newSpellCurrentPicEnt.Drawable.IsGlowMapped = false;
                    newSpellCurrentPicEnt.Drawable.IsNormalMapped = false;
                    newSpellCurrentPicEnt.Drawable.EmitGodRays = false;
                    newSpellCurrentPicEnt.Drawable.ZOrder = 0.5f;
                    newSpellCurrentPicEnt.Drawable.Alpha = 0;
                    newSpellCurrentPicEnt.Drawable.DiffuseMapName = m_SpellSlot.GameTextureName;
                    newSpellCurrentPicEnt.Scale = SPELL_PIC_SCALE * 1.5f;

                    m_SpellCurrentPicEntityId = newSpellCurrentPicEnt.Id;
                    // The picture is created at the unmirrored offset, so right-hand panels need
                    // this flip.
                    if (m_StatusPanelSignX == -1)
                    {
                        // need to flip
                        FlipPanelElement(newSpellCurrentPicEnt);
                    }

                    // do action to make it fade in (fade & scale at the same time)
                    m_SpellMotion.QAction(newSpellCurrentPicEnt, new FadeAlpha(0, 1), 0, 0.25);
                    m_SpellMotion.QAction(newSpellCurrentPicEnt, new Scale(SPELL_PIC_SCALE, new Linear()), 0.25, 0.25);

                    if (OnAcquireSpell != null)
                    {
                        OnAcquireSpell(value);
                    }
                }
                else
                {
                    // With no spell there is no picture to track; the old picture is still faded
                    // out below.
                    m_SpellCurrentPicEntityId = 0;
                }

                if (spellCurrentPicEnt != null)
                {
                    // fade the old spell pic
                    m_SpellMotion.QAction(spellCurrentPicEnt, new FadeAlpha(1, 0), 0.25, 0.25);
                    m_SpellMotion.QKill(spellCurrentPicEnt.Id, 0.5);
                    // shouldn't need to remove it from the life link, since it's being destroyed not unlinked
                    LifeLink.AddChild(spellCurrentPicEnt);
                }

                // transition the spell name
                m_SpellMotion.QAction(m_SpellTextEntityId, new FadeText(1, 0), 0, 0.125);
                m_SpellMotion.QAction(GetShadowText(m_SpellTextEntityId), new FadeText(1, 0), 0, 0.125);

                // Runs at 0.13 s, just after the 0.125 s fade-out ends and before the 0.14 s
                // fade-in, so the text changes while invisible. It reads m_SpellSlot when it runs,
                // not the value that was assigned when it was queued.
                m_SpellMotion.QFunc(() => 
                {
                    TextObject spellText = Entity.Find(m_SpellTextEntityId).TextObject;
                    if(m_SpellSlot != null)
                    {
                        spellText.Text = m_SpellSlot.Name;
                        spellText.TextColor = Colors.StatusTextNormal;
                        UpdateShadowText(m_SpellTextEntityId, spellText.Text);
                    }
                    else
                    {
                        // blanking out the text slot when you cast it
                        spellText.Text = "";
                        spellText.TextColor = Colors.StatusTextBurnt;
                        spellText.Alpha = 0;
                        TextObject spellShadowText = Entity.Find(GetShadowText(m_SpellTextEntityId)).TextObject;
                        spellShadowText.Text = spellText.Text;
                        spellShadowText.Alpha = 0;
                    }
                }, 0.13);

                // Fade back in. In the null case the text is already empty, so nothing visible
                // returns.
                m_SpellMotion.QAction(m_SpellTextEntityId, new FadeText(0, 1), 0.14, 0.125);
                m_SpellMotion.QAction(GetShadowText(m_SpellTextEntityId), new FadeText(0, 1), 0.14, 0.125);
            }
        }

        /// <summary>
        /// Chains to the index constructor with the gamer's PlayerIndex, then replaces the default
        /// name with the gamertag and loads the profile picture. A non-null m_Picture is what makes
        /// Init create the gamer picture entity.
        /// </summary>
        public Player(SignedInGamer gamer)
            : this((int)gamer.PlayerIndex)
        {
            using (Profiler.TimedBlock pb = new Profiler.TimedBlock("Player.ctor"))
            {
                m_Name = gamer.Gamertag;
                
                // The using block disposes the stream once the texture has been read from it.
                using (Stream picStream = gamer.GetProfile().GetGamerPicture())
                {
                    // gamer pics are PNGs, Texture2D can load that way
                    m_Picture = Texture2D.FromStream(AnnectoGame.TheGame.GraphicsDevice, picStream);
                }
            }
        }

        /// <summary>
        /// Only sets defaults; no entities exist until Init runs. Indices 0 to 3 each get their own
        /// colour, and any other value reuses Player4's. The default name is 1-based, so index 0
        /// becomes "Player 1".
        /// </summary>
        public Player(int index)
        {
            m_Index = index;
            m_State = State.NormalPlay;
            m_Score = 0;
            m_DisplayScore = 0;

            switch (index)
            {
                case 0:
                    m_Color = Colors.Player1;
                    break;
                case 1:
                    m_Color = Colors.Player2;
                    break;
                case 2:
                    m_Color = Colors.Player3;
                    break;
                case 3:
                    m_Color = Colors.Player4;
                    break;
                default:
                    m_Color = Colors.Player4;
                    break;
            }

            m_CursorTarget = Coord.Zero;

            m_CursorEntityId = 0;
            
            m_ScoreTextEntityId = 0;

            m_CursorMotion = new ActionQueue();

            m_SpellMotion = new ActionQueue();

            m_TransitionActions = new ActionQueue();
            
            m_TextShadows = new List<KeyValuePair<UInt32, UInt32>>();

            m_SpellMethods = new Dictionary<string, Func<Board, InGame, bool>>();

            m_StatusPanelCenter = new Vector2();

            m_TimeSinceLastScoreSound = new TimeSpan();

            m_WishSelection = WishSelection.None;
            m_WishPanelId = 0;
            m_WishPanelGlowId = 0;

            m_Name = "Player " + (m_Index + 1);
            m_Picture = null;
        }

        /// <summary>
        /// ShutDown must come first, because Init adds to m_SpellMethods with Dictionary.Add, which
        /// throws on a name that is already present.
        /// </summary>
        public void Reset()
        {
            ShutDown();
            Init();
        }

        /// <summary>
        /// Makes a copy of a text entity one pixel left and one pixel down, in the shadow colour
        /// and at alpha 0. It registers the pair in m_TextShadows and attaches the copy to the life
        /// link. Callers fade the copy in alongside its foreground. Its ZOrder is the foreground's
        /// plus 0.001, so the pair always keeps the same relative draw order.
        /// </summary>
        Entity AddShadowText(TextObject foreText)
        {
            // spawn shadow
            Entity shadow = Entity.Create();
            shadow.Attach(new TextObject());
            shadow.TextObject.Justification = foreText.Justification;
            shadow.TextObject.TextColor = Colors.StatusTextShadow;
            shadow.TextObject.FontName = foreText.FontName;
            shadow.TextObject.Text = foreText.Text;
            shadow.Scale = foreText.Owner.Scale * SHADOW_RELATIVE_SCALE;
            shadow.Position = foreText.Owner.Position + SHADOW_OFFSET;
            shadow.TextObject.Alpha = 0;
            shadow.TextObject.ZOrder = foreText.ZOrder + 0.001f;
            LifeLink.AddChild(shadow);
            m_TextShadows.Add(new KeyValuePair<UInt32, UInt32>(foreText.OwnerId, shadow.Id));
            return shadow;
        }

        /// <summary>
        /// Writes the string to every shadow registered for this foreground id, not just the first.
        /// Shadows whose entity or TextObject is gone are skipped.
        /// </summary>
        void UpdateShadowText(UInt32 foreTextId, string str)
        {
            for(int i = 0; i < m_TextShadows.Count; i++)
            {
                Entity shadow;
                {
                    KeyValuePair<UInt32, UInt32> textShadowPair = m_TextShadows[i];
                    if(textShadowPair.Key != foreTextId)
                    {
                        continue;
                    }
                    shadow = Entity.Find(m_TextShadows[i].Value);
                }
                if(shadow != null)
                {
                    if (shadow.TextObject != null)
                    {
                        shadow.TextObject.Text = str;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first shadow id registered for the foreground, or 0 when there is none.
        /// Callers pass the result straight to the action queues.
        /// </summary>
        UInt32 GetShadowText(UInt32 foreTextId)
        {
            for (int i = 0; i < m_TextShadows.Count; i++)
            {
                KeyValuePair<UInt32, UInt32> textShadowPair = m_TextShadows[i];
                if (textShadowPair.Key == foreTextId)
                {
                    return m_TextShadows[i].Value;
                }
            }

            return 0;
        }

        /// <summary>
        /// Reapplies the current status text colours to the three text entities and to each shadow
        /// while keeping their alpha. It then copies each foreground's text and alpha onto its
        /// shadow so the pair stays in step.
        /// </summary>
        private void UpdateTweakableTextColors()
        {
            Colors.UpdateExceptAlpha(m_ScoreTextEntityId, Colors.StatusTextNormal);
            Colors.UpdateExceptAlpha(m_SpellTextEntityId, Colors.StatusTextNormal);
            Colors.UpdateExceptAlpha(m_GamerTagEntityId, Colors.StatusTextNormal);

            foreach(KeyValuePair<UInt32, UInt32> textShadowPair in m_TextShadows)
            {
                Entity fore = Entity.Find(textShadowPair.Key);
                Entity shadow = Entity.Find(textShadowPair.Value);
                Colors.UpdateExceptAlpha(textShadowPair.Value, Colors.StatusTextShadow);

                // make sure the shadow has the same text and alpha as the foreground
                if (fore != null && shadow != null)
                {
                    TextObject foretext = fore.TextObject;
                    TextObject shadowtext = shadow.TextObject;
                    if (foretext != null && shadowtext != null)
                    {
                        shadowtext.Text = foretext.Text;
                        shadowtext.Alpha = foretext.Alpha;
                    }
                }
            }
        }

        /// <summary>
        /// Removes every curse whose runtime type is exactly curseType (subclasses do not match)
        /// and reports through curseOnBoard whether any was found. ToArray takes a snapshot of the
        /// entries because Curse.Remove changes AllCursedBlocks during the loop.
        /// </summary>
        void CounterCurse(Board board, InGame inGameState, Type curseType, out bool curseOnBoard)
        {
            curseOnBoard = false;
            foreach (var kvPair in Curse.AllCursedBlocks.ToArray())
            {
                if (kvPair.Value.GetType() == curseType)
                {
                    Curse.Remove(kvPair.Key,board,inGameState, Index);
                    curseOnBoard = true;
                }
            }
        }

        /// <summary>
        /// Burns away every frost curse, rippling outward from the middle of the frozen group. It
        /// returns false, keeping the spell, when no frost curse exists. Each block gets smoke and
        /// fire emitters that follow it and is flagged for removal at once. Its curse is removed
        /// 0.1875 s after the block's own delay. Its fire and smoke emitters are killed 1 s and 5 s
        /// after the 0.375 s burst.
        /// </summary>
        bool CastFlame(Board board, InGame inGameState)
        {
            Profiler.RequestSnapshot("Flame1");
            bool success = false;
            using (Profiler.TimedBlock pb = new Profiler.TimedBlock("CastFlame"))
            {
                // Deferred query: each foreach and Any below re-reads AllCursedBlocks. All passes
                // see the same set because nothing is removed until the queued functions run.
                var frostCurses =
                    from kvPair in Curse.AllCursedBlocks
                    where kvPair.Value.GetType() == typeof(FrostCurse)
                    select kvPair;
                
                if (frostCurses.Any())
                {
                    // Starting at the extreme values lets the first position set both corners.
                    Vector2 bboxMin = Vector2.One * Single.MaxValue;
                    Vector2 bboxMax = Vector2.One * Single.MinValue;
                    foreach (var kvPair in frostCurses)
                    {
                        Entity blockEntity = kvPair.Value.BlockEntity;
                        if (blockEntity != null)
                        {
                            Vector2 position = blockEntity.Position;
                            Vector2.Min(ref position, ref bboxMin, out bboxMin);
                            Vector2.Max(ref position, ref bboxMax, out bboxMax);
                        }
                    }
                    // The floor of one cursor step keeps dist / maxDist well defined when every
                    // block sits on the box centre, as happens with a single frost block.
                    float maxDist = Player.CURSOR_MIN_SPEED;
                    Vector2 bboxCenter = 0.5f * (bboxMin + bboxMax);

                    foreach (var kvPair in frostCurses)
                    {
                        Entity blockEntity = kvPair.Value.BlockEntity;
                        if (blockEntity != null)
                        {
                            maxDist = Math.Max(Vector2.Distance(blockEntity.Position, bboxCenter), maxDist);
                        }
                    }

                    foreach (var kvPair in frostCurses.ToArray())
                    {
                        Entity blockEntity = kvPair.Value.BlockEntity;
                        if (blockEntity != null)
                        {
                            float dist = Vector2.Distance(blockEntity.Position, bboxCenter);

                            // The delay grows smoothly from 0 at the centre to 1/8 s at the
                            // farthest block. A block halfway out (dist / maxDist = 0.5) gets
                            // SmoothStep 0.5, which is 0.0625 s.
                            double delay = MathHelper.SmoothStep(0, (float)(1.0 / 8.0), dist / maxDist);
                            // Adds up to 0.015625 s more (0.0078125 times 2 times a value in [0,
                            // 1)).
                            delay += Gameplay.Rand.NextDouble() * 0.0078125 * 2.0; // jitter a bit so they're not all so perfectly synced
                            Entity smokeEntity = Entity.Create();
                            UInt32 smokeEntityId = smokeEntity.Id;

                            Entity fireEntity = Entity.Create();
                            UInt32 fireEntityId = fireEntity.Id;

                            // We just need to snapshot it as an ID, because it's being modified by multiple delegates below
                            UInt32 curseId = kvPair.Key;

                            // Both effect entities follow the curse's block until the burst ends
                            // at delay + 0.375.
                            inGameState.SpellActions.QAction(new SyncPosition(curseId, smokeEntityId), null, delay + 0.375);
                            inGameState.SpellActions.QAction(new SyncPosition(curseId, fireEntityId), null, delay + 0.375);

                            // Don't need to synchronize them per-action, because
                            // they're all "simultaneous" so whatever jitter is there only lasts a frame or so (at most)
                            Vector2 burstDirection = (blockEntity.Position - bboxCenter) / dist;

                            // burstDirection is the unit vector from the group centre to this
                            // block. With one frost block the box collapses onto it, so dist is 0
                            // and the vector is replaced.
                            if(Math.Abs(dist) < 0.0001f)
                            {
                                // uh oh, we might get a NaN... just hack it in that case
                                burstDirection = Vector2.Zero;
                            }

                            // Configure the emitters to burst outward from the group somewhat
                            inGameState.SpellActions.QFunc(() =>
                            {
                                Profiler.RequestSnapshot("Flame2");

                                ParticleSettings set;
                                using(Profiler.TimedBlock inner = new Profiler.TimedBlock("CastFlame.Anon"))
                                {
                                    // The emitters are built only when this block's delay comes
                                    // up, not at cast time.
                                    set = new ParticleSettings();
                                    set.maxParticles = 128;
                                    set.textureName = "Textures/Particles/ParticleSmoke";
                                    set.blendState = new BlendState();
                                    set.blendState.ColorSourceBlend = Blend.SourceAlpha;
                                    set.blendState.AlphaSourceBlend = Blend.SourceAlpha;
                                    set.blendState.AlphaDestinationBlend = Blend.InverseSourceAlpha;
                                    set.blendState.ColorDestinationBlend = Blend.InverseSourceAlpha;
                                    // Emits for 6/16 s, matching the 0.375 s the emitters follow
                                    // the block; the fire below emits for 4/16 s.
                                    set.lifetime = 6 * 0.0625f;
                                    // Velocity ranges are ±0.1 for smoke and ±0.5 for fire,
                                    // shifted by the burst direction. For a direction of (1, 0),
                                    // smoke gets horizontal 0 to 0.2 and vertical -0.1 to 0.1.
                                    set.maxVerticalVelocity = 0.1f * (1.0f + burstDirection.Y);
                                    set.minVerticalVelocity = 0.1f * (-1.0f + burstDirection.Y);
                                    set.maxHorizontalVelocity = 0.1f * (1.0f + burstDirection.X);
                                    set.minHorizontalVelocity = 0.1f * (-1.0f + burstDirection.X);
                                    set.minStartSize = 10;
                                    set.maxStartSize = 10;
                                    set.minEndSize = 80;
                                    set.maxEndSize = 80;
                                    set.minColor = new Color(1, 1, 1, 0.3f);
                                    set.maxColor = new Color(1, 1, 1, 0);

                                    smokeEntity.Attach(new Emitter(set));
                                    smokeEntity.ParticleEmitter.EmissionRate = 40;
                                    set = new ParticleSettings();
                                    set.maxParticles = 128;
                                    set.perParticleLifetime = TimeSpan.FromSeconds(1);
                                    set.textureName = "Textures/Particles/ParticleFire";
                                    set.lifetime = 4 * 0.0625f;
                                    set.blendState = new BlendState();
                                    set.blendState.ColorSourceBlend = Blend.SourceAlpha;
                                    set.blendState.AlphaSourceBlend = Blend.SourceAlpha;
                                    set.blendState.AlphaDestinationBlend = Blend.InverseSourceAlpha;
                                    set.blendState.ColorDestinationBlend = Blend.One;
                                    set.maxVerticalVelocity = 0.5f * (1.0f + burstDirection.Y);
                                    set.minVerticalVelocity = 0.5f * (-1.0f + burstDirection.Y);
                                    set.maxHorizontalVelocity = 0.5f * (1.0f + burstDirection.X);
                                    set.minHorizontalVelocity = 0.5f * (-1.0f + burstDirection.X);
                                    set.minStartSize = 50;
                                    set.maxStartSize = 50;
                                    set.minEndSize = 5;
                                    set.maxEndSize = 5;
                                    set.maxColor = new Color(0.1f, 0.1f, 0.1f);

                                    set.maxColor = new Color(0.1f, 0.1f, 0.1f);
                                    fireEntity.Attach(new Emitter(set));
                                    fireEntity.ParticleEmitter.EmissionRate = 40;
                                }
                            }, delay);

                            // Marque the blocks to be popped off
                            kvPair.Value.IsAboutToBeRemoved = true; 
                            // remove curse from board
                            inGameState.SpellActions.QFunc(() =>
                            {
                                // The curse is removed 3/16 s after the block's own delay, while
                                // its emitters are still running.
                                Curse.Remove(curseId, board, inGameState, Index);
                            }, delay + 0.1875);

                            // Fire is killed 1 s after its burst ends and smoke 5 s after, so
                            // particles already emitted can finish. Both are also added to this
                            // player's life link below.
                            inGameState.SpellActions.QKill(fireEntityId, delay + 0.375 + 1.0);
                            inGameState.SpellActions.QKill(smokeEntityId, delay + 0.375 + 5.0); 

                            LifeLink.AddChild(fireEntity);
                            LifeLink.AddChild(smokeEntity);
                        }
                    }

                    // One cast sound per spell, not one per block.
                    if (frostCurses.ToArray().Length > 0)
                    {
                        AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CastFlame");
                    }

                    // Reports success whenever a frost curse existed, even if none of them had a
                    // block entity.
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Dissolves blocks in the cursor's column, scanning from the top row down. A cell's block
        /// is the board's block, or else a suspended cursed block at that cell, or else a falling
        /// block there. Doom and shielded blocks are passed over. Every other block leaves the
        /// board at once, fades from 1.5 s to 3.5 s and is killed at 3.5 s. The method returns true
        /// in every case, so the spell is used even on an empty column.
        /// </summary>
        bool CastAcid(Board board, InGame inGameState)
        {
            {
                // Copy of the cursor cell with y moved to the top row; only the column is kept
                // from the cursor.
                Coord acidTarget = m_CursorTarget;
                acidTarget.y = Gameplay.MAX_Y;
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CastAcid");
                // Deferred query over blocks in the Falling state, re-run for each cell that the
                // board and curses leave empty.
                var clearedBlocks = from Block b in Entity.AllBlocks
                                                where b.BlockState == Block.BlockGameState.Falling
                                                select b;
                // Every path through the body must decrement y. The protected-block branch does it
                // itself, because continue skips the decrement at the bottom.
                while (acidTarget.y >= Gameplay.MIN_Y)
                {
                    Block block = board[acidTarget];
                    if (block == null)
                    {
                        var suspendedCursedBlocks = 
                            from kvPair in Curse.AllCursedBlocks
                            where kvPair.Value.SuspendBlockFromBoard
                            where kvPair.Value.Block.GridPosition.Equals(acidTarget)
                            select kvPair.Value.Block;
                        if(suspendedCursedBlocks.Any())
                        {
                            block = suspendedCursedBlocks.First();
                        }
                    }

                    // jam the block up insert buffer if it's just about to land (that causes a flash)
                    if (block == null)
                    {
                        block = clearedBlocks.FirstOrDefault(b => b.GridPosition.Equals(acidTarget));
                    }

                    if (block != null)
                    {
                        // if there's a block there (or considered to be there e.g. if it's in the insert queue)
                        if (Curse.IsCursed(block.OwnerId))
                        {
                            Curse cursedBlock = Curse.Find(block.OwnerId);
                            if ((cursedBlock is DoomCurse) || (cursedBlock is Shielded))
                            {
                                // can't destroy a block with these curses on it
                                --acidTarget.y;
                                continue;
                            }
                        }

                        // The board cell is cleared now, but the block's entity lives on until the
                        // kill at 3.5 s so that it can fade.
                        board[block.GridPosition] = null;

                        Vector2 blockPosition = Entity.Find(block.OwnerId).Position;
                        // shutdown column it was in (fall longer)
                        inGameState.SetFallingColumn(block.GridPosition.x, 3.5, (int)Index, 2);
                        // if it's in the insert buffer, the next block will be respected, not overwritten
                        inGameState.PreventBlockInsertion(block);

                        // green smokey column (intermediate animation, no major action queue marker besides fade/kill for now)
                        Entity greenCloud = Entity.Create();
                        UInt32 greenCloudId = greenCloud.Id;

                        Entity bubbles = Entity.Create();
                        UInt32 bubblesId = bubbles.Id;

                        // We just need to snapshot it as an ID, because it's being modified by multiple delegates below
                        UInt32 targetId = block.OwnerId;
                        
                        // The cloud follows the block for 5 s and the bubbles for 4.5 s, the same
                        // times at which each is killed below.
                        inGameState.SpellActions.QAction(new SyncPosition(targetId, greenCloudId), 0, 5.0);
                        
                        inGameState.SpellActions.QAction(new SyncPosition(targetId, bubblesId), 0, 4.5);

                        // Don't need to synchronize them per-action, because
                        // they're all "simultaneous" so whatever jitter is there only lasts a frame or so (at most)
                        inGameState.SpellActions.QFunc(() =>
                        {
                            ParticleSettings set = new ParticleSettings();
                            set.perParticleLifetime = TimeSpan.FromSeconds(1.5f);
                            set.textureName = "Textures/Particles/ParticleVertical0";
                            set.gradientTextureName = "Textures/Particles/Gradients/FadeInFadeOut";
                            set.lifetime = 3 * 0.5f;
                            set.maxVerticalVelocity = 0.1f;
                            set.minVerticalVelocity = -0.1f;
                            set.minHorizontalVelocity = -0.1f;
                            set.maxHorizontalVelocity = 0.1f;
                            set.minStartSize = 50;
                            set.maxStartSize = 50;
                            set.minEndSize = 50;
                            set.maxEndSize = 50;
                            set.minColor = new Color(50, 112, 59);
                            set.maxColor = new Color(61, 121, 66);
                            set.minRotateSpeed = -0.5f;
                            set.maxRotateSpeed = 0.5f;
                            greenCloud.Attach(new Emitter(set));
                            greenCloud.ParticleEmitter.EmissionRate = 30;
                            greenCloud.ParticleEmitter.GenerateRandomVelocities = false;
                            // Cloud particles start within ±0.125 of the emitter on each axis.
                            greenCloud.ParticleEmitter.PositionGenOverride = 
                                () =>
                                {
                                    float x = (float)(0.25 * ParticleSystem.random.NextDouble() - 0.125);
                                    float y = (float)(0.25 * ParticleSystem.random.NextDouble() - 0.125);
                                    return new Vector2(x, y);
                                };

                            set = new ParticleSettings();
                            set.perParticleLifetime = TimeSpan.FromSeconds(1.0f);
                            set.textureName = "Textures/Particles/ParticleBubbleGray";
                            set.gradientTextureName = "Textures/Particles/Gradients/DefaultGradient";
                            set.lifetime = 3 * 0.5f;
                            set.maxVerticalVelocity = 0.1f;
                            set.minVerticalVelocity = -0.1f;
                            set.endVelocity = 0.5f;
                            set.minHorizontalVelocity = -0.1f;
                            set.maxHorizontalVelocity = 0.1f;
                            set.minStartSize = 2;
                            set.maxStartSize = 2;
                            set.minEndSize = 50;
                            set.maxEndSize = 50;
                            set.minColor = new Color(10, 20, 10);
                            set.maxColor = new Color(100, 150, 100);
                            bubbles.Attach(new Emitter(set));
                            bubbles.ParticleEmitter.EmissionRate = 4;
                            bubbles.ParticleEmitter.GenerateRandomVelocities = false;
                            bubbles.ParticleEmitter.PositionGenOverride = 
                                () =>
                                {
                                    // Bubbles start in a square one cursor step (CURSOR_MIN_SPEED)
                                    // wide, centred on the emitter.
                                    float x = (float)((CURSOR_MIN_SPEED) * ParticleSystem.random.NextDouble() - CURSOR_MIN_SPEED * 0.5f);
                                    float y = (float)((CURSOR_MIN_SPEED) * ParticleSystem.random.NextDouble() - CURSOR_MIN_SPEED * 0.5f);
                                    return new Vector2(x, y);
                                };
                        }, delay: 0);

                        // fade out the block (intermediate animation, no other markers besides kill/fadeout for now)
                        inGameState.SpellActions.QAction(block.OwnerId, new FadeAlpha(1, 0), 1.5, 2.0);
                        
                        // Looks the block up by id when the function runs, and does nothing if the
                        // entity is already gone.
                        inGameState.SpellActions.QFunc(() =>
                        {
                            Entity block2 = Entity.Find(targetId);
                            if (block2 != null)
                            {
                                block2.Drawable.IsNormalMapped = false;
                            }
                        }, 0);

                        inGameState.SpellActions.QFunc(() =>
                        {
                            // Called for every dissolved block, cursed or not, at 1.5 s as the
                            // fade begins.
                            Curse.Remove(targetId, board, inGameState, Index, false);
                        }, 1.5);

                        // The block is killed at 3.5 s when its fade ends, then the bubbles at 4.5
                        // s and the cloud at 5 s.
                        inGameState.SpellActions.QKill(block.OwnerId, 3.5);
                        
                        inGameState.SpellActions.QKill(greenCloudId, 5f);
                        inGameState.SpellActions.QKill(bubblesId, 4.5);
                    }
                    --acidTarget.y;
                }
            }

            return true;
        }

        /// <summary>
        /// Shields the uncursed blocks in the cursor's column, spreading up and down from the
        /// cursor one row per step. Shielded is given 0.0625 times the row distance, for example
        /// 0.1875 for the row three away. Already cursed blocks are skipped, a falling block at an
        /// empty cell counts like a placed one, and the method reports success every time.
        /// </summary>
        bool CastShield(Board board, InGame inGameState)
        {
            var clearedBlocks = from Block b in Entity.AllBlocks
                                where b.BlockState == Block.BlockGameState.Falling
                                select b;
            for (int i = 0; i < Gameplay.BOARD_DIM; ++i)
            {
                // At i = 0 both directions name the cursor cell, so that cell is checked twice.
                foreach (int dir in new[] { -1, 1 })
                {
                    Coord shieldCoord = m_CursorTarget + dir * i * Coord.UnitY;
                    Block block = board[shieldCoord];
                    if (block == null)
                    {
                        block = clearedBlocks.FirstOrDefault(b => b.GridPosition.Equals(shieldCoord));
                    }
                    if (block != null && !Curse.IsCursed(block.OwnerId))
                    {
                        Curse.Add(block.OwnerId, new Shielded(block.OwnerId, 0.0625 * i), board, Curse.AddFlags.DoesntNeedToBeInBoard);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Heals every diseased block, or returns false and keeps the spell when there is none.
        /// Each block is flagged at once and gets a purple cloud and stars that follow it for 2 s.
        /// Its curse is removed at 1 s, the stars are killed at 3 s and the cloud at 7 s.
        /// </summary>
        bool CastCure(Board board, InGame inGameState)
        {
            {
                // ToArray fixes the set before anything is queued, so later removals cannot change
                // what this loop sees.
                var diseasedBlocks = Curse.AllCursedBlocks.Where(kvPair => kvPair.Value.GetType() == typeof(DiseaseCurse)).ToArray();
                if (diseasedBlocks.Length == 0)
                {
                    // no diseased blocks, no spell
                    return false;
                }

                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CastCure");
                for (int i = 0; i < diseasedBlocks.Length; ++i)
                {
                    Entity purpleCloud = Entity.Create();
                    UInt32 purpleCloudId = purpleCloud.Id;
                    Entity stars = Entity.Create();
                    UInt32 starsId = stars.Id;
                    
                    diseasedBlocks[i].Value.IsAboutToBeRemoved = true;

                    var curseId = diseasedBlocks[i].Key;
                    
                    inGameState.SpellActions.QAction(new SyncPosition(curseId, purpleCloudId), null, 2.0);
                    inGameState.SpellActions.QAction(new SyncPosition(curseId, starsId), null, 2.0);

                    inGameState.SpellActions.QFunc(() =>
                    {
                        Profiler.RequestSnapshot("CureEffect");
                        using(Profiler.TimedBlock pb = new Profiler.TimedBlock("CastCure.Anon"))
                        {
                            ParticleSettings set = new ParticleSettings();
                            set.maxParticles = 128;
                            set.perParticleLifetime = TimeSpan.FromSeconds(3);
                            set.textureName = "Textures/Particles/ParticleVertical0";
                            set.gradientTextureName = "Textures/Particles/Gradients/FadeInFadeOut";
                            set.lifetime = 2.0f;
                            set.maxVerticalVelocity = 0.3f;
                            set.minVerticalVelocity = 0.0f;
                            set.minHorizontalVelocity = -0.03f;
                            set.maxHorizontalVelocity = 0.03f;
                            set.minStartSize = 50;
                            set.maxStartSize = 50;
                            set.minEndSize = 50;
                            set.maxEndSize = 50;
                            set.minColor = new Color(139, 71, 129);
                            set.maxColor = new Color(59, 12, 57);
                            set.minRotateSpeed = -0.5f;
                            set.maxRotateSpeed = 0.5f;
                            purpleCloud.Attach(new Emitter(set));
                            purpleCloud.ParticleEmitter.EmissionRate = 30;
                            purpleCloud.ParticleEmitter.GenerateRandomVelocities = false;
                            purpleCloud.ParticleEmitter.PositionGenOverride =
                                () =>
                                {
                                    // Cloud particles start on a horizontal line up to 0.25 either
                                    // side of the emitter.
                                    float x = (float)(ParticleSystem.random.NextDouble() - 0.5);
                                    return Vector2.UnitX * x * 0.5f;
                                };

                            set = new ParticleSettings();
                            set.maxParticles = 128;
                            set.perParticleLifetime = TimeSpan.FromSeconds(2);
                            set.textureName = "Textures/Particles/ParticleStarAdd";
                            set.gradientTextureName = "Textures/Particles/Gradients/FadeInFadeOut";
                            set.lifetime = 1.0f;
                            set.maxVerticalVelocity = 1.0f;
                            set.minVerticalVelocity = 0.0f;
                            set.endVelocity = 0.5f;
                            set.minHorizontalVelocity = -0.0f;
                            set.maxHorizontalVelocity = 0.0f;
                            set.minStartSize = 5;
                            set.maxStartSize = 20;
                            set.minEndSize = 5;
                            set.maxEndSize = 20;
                            set.minColor = new Color(178, 78, 72);
                            set.maxColor = new Color(251, 201, 48, 20);
                            stars.Attach(new Emitter(set));
                            stars.ParticleEmitter.EmissionRate = 60;
                            stars.ParticleEmitter.GenerateRandomVelocities = false;
                            stars.ParticleEmitter.PositionGenOverride =
                                () =>
                                {
                                    // Stars start up to 0.25 either side of the emitter and 0.1
                                    // below it.
                                    float x = (float)(0.5 * ParticleSystem.random.NextDouble() - 0.25);
                                    return new Vector2(x, -0.1f);
                                };
                        }
                    }, delay: 0);

                    inGameState.SpellActions.QFunc(() =>
                    {
                        Curse.Remove(curseId, board, inGameState, Index);
                    }, delay: 1.0);

                    inGameState.SpellActions.QKill(starsId, 3.0);
                    inGameState.SpellActions.QKill(purpleCloudId, 7.0);

                    LifeLink.AddChild(starsId);
                    LifeLink.AddChild(purpleCloudId);
                }

                return true;
            }
        }

        /// <summary>
        /// Opens the wish chooser: an overlay placed and sized like the status panel, plus a glow
        /// layer that starts without a glow map. The overlay fades in over 0.5 s while the panel,
        /// picture, spider and every text with its shadow fade out. The state then switches to
        /// MakingWish with nothing selected. Returning true lets UpdateNormal empty the spell slot
        /// straight away; UpdateWish hands the spell back if the wish is cancelled.
        /// </summary>
        bool CastWish(Board board, InGame inGameState)
        {
            // create panel (with glowing selection box)
            string panelTexName = (m_StatusPanelSignX == -1) ? "Textures/UI/transform_flipped" : "Textures/UI/transform";
            Entity panel = Entity.Create();
            panel.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
            panel.Drawable.IsDiffuseMapped = true;
            panel.Drawable.IsGlowMapped = false;
            panel.Drawable.IsNormalMapped = false;
            panel.Drawable.IsLit = false;
            panel.Drawable.DiffuseMapName = panelTexName;
            panel.Drawable.ZOrder = 0.1f;
            panel.Drawable.Alpha = 0;
            m_WishPanelId = panel.Id;
            // Dereferenced without a check, so Init must already have created the status panel.
            Entity statusPanel = Entity.Find(m_StatusPanelId);
            panel.Position = statusPanel.Position;
            panel.Scale = statusPanel.Scale;
            
            Entity panelGlow = Entity.Create();
            panelGlow.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
            panelGlow.Drawable.IsDiffuseMapped = false;
            panelGlow.Drawable.IsGlowMapped = false; // not starting with any glow
            panelGlow.Drawable.HackSetPreScaleAndTextureRectForGlowMap();
            panelGlow.Drawable.IsNormalMapped = false;
            panelGlow.Drawable.IsLit = false;
            panelGlow.Drawable.ZOrder = 1.0f;
            panelGlow.Drawable.Alpha = 1.0f;
            panelGlow.Position = statusPanel.Position;
            panelGlow.Scale = statusPanel.Scale;
            m_WishPanelGlowId = panelGlow.Id;

            // fade in panel/glow & fade out all other stuff
            // fade panel
            m_SpellMotion.QAction(panel, new FadeAlpha(0, 1, new SmoothStep()), duration: 0.5);
            
            // fade out all other stuff (including cloned spell entity)
            m_SpellMotion.QAction(m_StatusPanelId, new FadeAlpha(endAlpha: 0, interp: new SmoothStep()), duration: 0.5);
            m_SpellMotion.QAction(m_GamerPicEntityId, new FadeAlpha(endAlpha: 0, interp: new SmoothStep()), duration: 0.5);
            m_SpellMotion.QAction(m_SpiderEntityId, new FadeAlpha(endAlpha: 0, interp: new SmoothStep()), duration: 0.5);
            m_SpellMotion.QAction(m_GamerTagEntityId, new FadeText(0, new SmoothStep()), duration: 0.5);
            m_SpellMotion.QAction(GetShadowText(m_GamerTagEntityId), new FadeText(0, new SmoothStep()), duration: 0.5);
            m_SpellMotion.QAction(m_SpellTextEntityId, new FadeText(0, new SmoothStep()), duration: 0.5);
            m_SpellMotion.QAction(GetShadowText(m_SpellTextEntityId), new FadeText(0, new SmoothStep()), duration: 0.5);
            m_SpellMotion.QAction(m_ScoreTextEntityId, new FadeText(0, new SmoothStep()), duration: 0.5);
            m_SpellMotion.QAction(GetShadowText(m_ScoreTextEntityId), new FadeText(0, new SmoothStep()), duration: 0.5);

            m_State = State.MakingWish;
            m_WishSelection = WishSelection.None;

            // HACK: need to flip glow map semi-manually because it didn't happen in the glow-map adjusting step (didn't know sprite effects at the time, since they come later)
            if (m_StatusPanelSignX == -1)
            {
                panelGlow.Drawable.SpriteReflectionEffects = SpriteEffects.FlipHorizontally;
            }

            return true;
        }

        /// <summary>
        /// Succeeds without doing anything.
        /// </summary>
        bool CastPlaceholder(Board board, InGame inGameState)
        {
            return true;
        }

        /// <summary>
        /// Mirrors an element about the panel's vertical centre line and swaps left/right text
        /// justification. Centred justifications are left as they are. It dereferences element, so
        /// a null element throws.
        /// </summary>
        void FlipPanelElement(Entity element)
        {
            Vector2 position = element.Position;
            // Negates the element's distance from the panel's centre line. With a centre X of -6,
            // an element at -5 moves to -7.
            float width = position.X - m_StatusPanelCenter.X;
            position.X = m_StatusPanelCenter.X - width;
            element.Position = position;
            if(element.TextObject != null)
            {
                switch(element.TextObject.Justification)
                {
                    case TextObject.JustificationType.MiddleLeft:
                        element.TextObject.Justification = TextObject.JustificationType.MiddleRight;
                        break;
                    case TextObject.JustificationType.MiddleRight:
                        element.TextObject.Justification = TextObject.JustificationType.MiddleLeft;
                        break;
                    case TextObject.JustificationType.BottomLeft:
                        element.TextObject.Justification = TextObject.JustificationType.BottomRight;
                        break;
                    case TextObject.JustificationType.BottomRight:
                        element.TextObject.Justification = TextObject.JustificationType.BottomLeft;
                        break;
                    case TextObject.JustificationType.TopLeft:
                        element.TextObject.Justification = TextObject.JustificationType.TopRight;
                        break;
                    case TextObject.JustificationType.TopRight:
                        element.TextObject.Justification = TextObject.JustificationType.TopLeft;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds this player's on-screen pieces and spell table for a new round. Everything starts
        /// invisible or off to the side, and its appearance is queued on inActions, which
        /// Gameplay.UiActions hands to m_TransitionActions. The opening wait staggers players by
        /// 0.125 s per index, so index 3 starts 0.375 s after index 0. Calling Init twice without
        /// ShutDown throws when the spell names are added again.
        /// </summary>
        public void Init()
        {
            m_Score = 0;
            m_DisplayScore = 0;
            Entity linkEntity = Entity.Create();
            linkEntity.Attach(new LifeLink());
            m_LifeLinkId = linkEntity.Id;

            if (Gameplay.CurrentMode == Gameplay.Mode.SinglePlayer)
            {
                m_CursorTarget = Coord.Zero;
            }
            else
            {
                // In multiplayer the start cell comes from the player index read as a
                // Block.Direction.
                m_CursorTarget = new Coord((Block.Direction)m_Index);
            }
            // The cursor is created in the player's colour here; near the end of Init it is moved
            // to its start cell and faded in.
            m_CursorEntityId = Gameplay.CreateCursor(m_Color);

            m_CursorHeldTime = new TimeSpan();

            ActionQueue inActions = new ActionQueue();
            inActions.QWait(null, 0.125 * m_Index);

            // run the actions
            {
                Gameplay.UiActions.QFunc(() => m_TransitionActions.QQ(inActions), null);

                // status panel
                {
                    Entity statusPanel = Entity.Create();
                    statusPanel.Attach(new Drawable());
                    statusPanel.Drawable.IsDiffuseMapped = true;
                    statusPanel.Drawable.IsGlowMapped = false;
                    statusPanel.Drawable.IsNormalMapped = false;
                    statusPanel.Drawable.IsLit = false;
                    statusPanel.Drawable.DiffuseMapName = "Textures/UI/StatusPanel";
                    statusPanel.Scale = Gameplay.ComputeScaleFromTexelSize(340, 345);
                    statusPanel.Drawable.ZOrder = 0.1f;
                    statusPanel.Drawable.Alpha = 0;
                    m_StatusPanelId = statusPanel.Id;

                    // compute location & sign
                    m_StatusPanelSignX = 1;
                    // Puts the panel's top-left corner at (-8, 4.5). In multiplayer, index 1 drops
                    // one panel height, index 2 mirrors to the right, index 3 does both, and index
                    // 0 stays put. The X negation below applies the mirror, so a centre X of -6
                    // becomes 6.
                    m_StatusPanelCenter = new Vector2(-8.0f + statusPanel.Scale.X / 2.0f, 4.5f - statusPanel.Scale.Y / 2.0f);
                    if (Gameplay.CurrentMode == Gameplay.Mode.Multiplayer)
                    {
                        switch (m_Index)
                        {
                            case 1:
                                m_StatusPanelCenter -= Vector2.UnitY * statusPanel.Scale.Y;
                                break;
                            case 2:
                                m_StatusPanelSignX = -1;
                                statusPanel.Drawable.SpriteReflectionEffects = SpriteEffects.FlipHorizontally;
                                break;
                            case 3:
                                m_StatusPanelSignX = -1;
                                m_StatusPanelCenter -= Vector2.UnitY * statusPanel.Scale.Y;
                                statusPanel.Drawable.SpriteReflectionEffects = SpriteEffects.FlipHorizontally;
                                break;
                        }

                        m_StatusPanelCenter.X *= m_StatusPanelSignX;
                    }
                    // Starts 3 units further toward the screen edge (left or right according to
                    // the sign), then slides to the centre over 0.5 s while fading in over 0.25 s.
                    statusPanel.Position = m_StatusPanelCenter - Vector2.UnitX * 3 * m_StatusPanelSignX;

                    inActions.QAction(statusPanel, new Translate(m_StatusPanelCenter, new PowerCurve(0.25)), 0, 0.5);
                    inActions.QAction(statusPanel, new FadeAlpha(1), 0, 0.25);
                    
                    inActions.QFunc(() =>
                    {
                        AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/Whoosh");
                    }, 0);
                }

                // Marks m_WorldCursorTarget: UpdateNormal moves it there every frame. It is
                // created with alpha 0.
                Entity debugWorldCursor = Entity.Create();
                m_DebugWorldCursorId = debugWorldCursor.Id;
                debugWorldCursor.Attach(new Drawable());
                debugWorldCursor.Drawable.DiffuseMapName = "Textures/Misc/soft_circle";
                debugWorldCursor.Drawable.IsDiffuseMapped = true;
                debugWorldCursor.Drawable.IsGlowMapped = false;
                debugWorldCursor.Drawable.IsNormalMapped = false;
                debugWorldCursor.Drawable.IsLit = false;
                debugWorldCursor.Drawable.ModulationColor = m_Color;
                debugWorldCursor.Scale = Vector2.One * 0.17307693f;
                debugWorldCursor.Drawable.Alpha = 0;
                                
                // gamer tag
                Entity gamerTag = Entity.Create();
                m_GamerTagEntityId = gamerTag.Id;
                gamerTag.Attach(new TextObject());
                gamerTag.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
                gamerTag.TextObject.TextColor = Colors.StatusTextNormal;
                gamerTag.TextObject.FontName = "SpriteFonts/Pescadero";
                gamerTag.TextObject.Text = m_Name;
                gamerTag.Scale = new Vector2(1, 0.4f);

                // Centred half a gamer picture's height above the picture offset, raised a further
                // 8 pixels and nudged left. FlipPanelElement mirrors it later on right-hand
                // panels.
                gamerTag.Position = m_StatusPanelCenter + GAMER_PIC_OFFSET + new Vector2(-0.03f * 1.25f, GAMER_PIC_SCALE.Y / 2.0f) + Gameplay.ComputeOurOffsetFromPixelOffset(0, 8);
                gamerTag.TextObject.Alpha = 0.0f;

                inActions.QSync();
                inActions.QAction(gamerTag, new FadeText(1), null, 0.25);
                // The shadow is created and registered here, so the mirroring loop at the end of
                // Init finds it.
                inActions.QAction(AddShadowText(gamerTag.TextObject), new FadeText(1), null, 0.25);


                // Gamer pic, if it exists
                if (m_Picture != null)
                {
                    // Created only when the constructor loaded a profile picture; otherwise the id
                    // is 0 and the flip below is skipped.
                    Entity gamerPic = Entity.Create();
                    m_GamerPicEntityId = gamerPic.Id;
                    gamerPic.Attach(new Drawable());
                    gamerPic.Drawable.DiffuseMap = m_Picture;
                    gamerPic.Drawable.IsDiffuseMapped = true;
                    gamerPic.Drawable.IsGlowMapped = false;
                    gamerPic.Drawable.IsLit = false;
                    gamerPic.Drawable.IsNormalMapped = false;
                    gamerPic.Drawable.ZOrder = 0.5f;
                    gamerPic.Scale = GAMER_PIC_SCALE;
                    gamerPic.Position = m_StatusPanelCenter + GAMER_PIC_OFFSET;
                    gamerPic.Drawable.Alpha = 0.0f;
                    inActions.QAction(gamerPic, new FadeAlpha(1), 0.1, 0.15); 
                }
                else
                {
                    m_GamerPicEntityId = 0;
                }

                Entity spellControl = Entity.Create();
                m_SpellControlEntityId = spellControl.Id;
                spellControl.Attach(new Drawable());
                spellControl.Drawable.DiffuseMapName = "Textures/UI/CastSpell";
                spellControl.Drawable.IsDiffuseMapped = true;
                spellControl.Drawable.IsGlowMapped = false;
                spellControl.Drawable.IsLit = false;
                spellControl.Drawable.IsNormalMapped = false;
                spellControl.Drawable.ZOrder = 0.5f;
                spellControl.Scale = SPELL_CONTROL_SCALE;
                spellControl.Position = m_StatusPanelCenter + SPELL_CONTROL_OFFSET;
                // Update eases this alpha toward 1 while a spell is held and toward 0 otherwise.
                spellControl.Drawable.Alpha = 0.0f;

                // UpdateScore keeps the spider's animation looping, and switches it to finish its
                // cycle while the score counts up.
                Entity spider = Entity.Create();
                spider.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                spider.Drawable.IsGlowMapped = true;
                spider.Drawable.IsNormalMapped = false;
                spider.Drawable.GlowMapName = "Textures/Misc/white";
                spider.Drawable.GlowCoefficient = 0.0f;
                spider.Drawable.ZOrder = 0.999f;

                // The returned id is kept so that UpdateScore can find the animation again.
                UInt32 spiderAnimId = AnnectoGame.TheGame.Graphics.CreateAnimation("Textures/Animations/spider", 11, 11, 101, playTime: 3.36f);
                spider.Drawable.AnimationID = spiderAnimId;
                spider.Drawable.Alpha = 0;
                
                spider.Position = m_StatusPanelCenter + SPIDER_NORMAL_OFFSET;
                spider.Scale = SPIDER_SCALE;
                m_SpiderEntityId = spider.Id;
                m_SpiderAnimId = spiderAnimId;
                
                inActions.QAction(spider, new FadeAlpha(1), 0.1, 0.15);

                // spell slot
                Entity spellText = Entity.Create();
                m_SpellTextEntityId = spellText.Id;
                spellText.Attach(new TextObject());
                spellText.TextObject.Justification = SPELL_TEXT_ALIGN;
                spellText.TextObject.TextColor = Colors.StatusTextNormal;
                spellText.TextObject.FontName = "SpriteFonts/Pescadero";
                spellText.TextObject.Text = ""; // blank text is the initial state
                spellText.Scale = SPELL_TEXT_SCALE;
                spellText.Position = m_StatusPanelCenter + SPELL_TEXT_OFFSET;
                spellText.TextObject.Alpha = 0.0f;

                inActions.QSync();
                // The SpellSlot setter later animates this entity and its shadow through these
                // ids.
                inActions.QAction(spellText, new FadeText(1), null, 0.25);
                inActions.QAction(AddShadowText(spellText.TextObject), new FadeText(1), null, 0.25);
            
                // score
                Entity score = Entity.Create();
                m_ScoreTextEntityId = score.Id;
                score.Attach(new TextObject());
                score.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
                score.TextObject.ZOrder = 0.5f;
                score.TextObject.TextColor = Colors.StatusTextNormal;
                // Score text stays MiddleCenter, so mirroring only moves it.
                score.Position = m_StatusPanelCenter + new Vector2(0.084615365f, -2.0f);
                score.Scale = Vector2.One * 0.7f;
                // Starts at "0" to match m_DisplayScore; UpdateScore rewrites it only while
                // counting.
                score.TextObject.Text = "0";
                score.TextObject.Alpha = 0.0f;
                
                inActions.QAction(score, new FadeText(1), null, 0.5);
                inActions.QAction(AddShadowText(score.TextObject), new FadeText(1), null, 0.5);

                // Places the cursor on its start cell and holds it back 1.5 s before fading it in
                // over 1 s. Its glow rises to 0.75 once that fade completes.
                Entity cursor = Entity.Find(m_CursorEntityId);
                if (cursor != null)
                {
                    cursor.Position = Gameplay.BlockToWorld(CursorTarget);
                    cursor.Drawable.Alpha = 0.0f;
                    cursor.Drawable.GlowCoefficient = 0.0f; // restore this after it's tween'd in
                    inActions.QSync();

                    inActions.QWait(null, 1.5);
                    inActions.QAction(cursor, new FadeAlpha(1.0f), null, 1.0);
                    inActions.QAction(cursor, new FadeGlow(0.75f), 1.0, 1.0);
                }

                // mirror the panel elements for the right-hand panels
                if (m_StatusPanelSignX == -1)
                {
                    // Every element above was placed at its left-hand position, and each is
                    // mirrored once here. Pictures created later by the SpellSlot setter flip
                    // themselves.
                    FlipPanelElement(gamerTag);
                    if (m_GamerPicEntityId != 0)
                        FlipPanelElement(Entity.Find(m_GamerPicEntityId));
                    FlipPanelElement(spellControl);
                    FlipPanelElement(spellText);
                    FlipPanelElement(score);
                    
                    spider.Position = m_StatusPanelCenter + SPIDER_FLIPPED_OFFSET;
                    
                    // Shadows were placed from their unmirrored foregrounds, so they need their
                    // own flip.
                    foreach (KeyValuePair<UInt32, UInt32> textShadowPair in m_TextShadows)
                    {
                        UInt32 shadowId = textShadowPair.Value;
                        FlipPanelElement(Entity.Find(shadowId));
                    }
                }

                // Load spells
                m_SpellMethods.Add("Brew", CastAcid);
                // Names must match SpellDefinition.Name; a held spell with no entry here does
                // nothing when cast. The acid column spell is registered as "Brew" just above.
                m_SpellMethods.Add("Cure", CastCure);
                m_SpellMethods.Add("Flame", CastFlame);
                m_SpellMethods.Add("Shield", CastShield);
                m_SpellMethods.Add("Wish", CastWish);
            }

        }

        /// <summary>
        /// Keyboard keys are read the same for every player, while pad buttons are read only for
        /// this player's index. The other control helpers follow the same split.
        /// </summary>
        bool ControlCursorUp()
        {
            return Gameplay.IsTriggered(Keys.I) || Gameplay.IsTriggered((int)Index, Buttons.DPadUp);
        }

        bool ControlCursorLeft()
        {
            return Gameplay.IsTriggered(Keys.J) || Gameplay.IsTriggered((int)Index, Buttons.DPadLeft);
        }

        bool ControlCursorDown()
        {
            return Gameplay.IsTriggered(Keys.K) || Gameplay.IsTriggered((int)Index, Buttons.DPadDown);
        }

        bool ControlCursorRight()
        {
            return Gameplay.IsTriggered(Keys.L) || Gameplay.IsTriggered((int)Index, Buttons.DPadRight);
        }

        /// <summary>
        /// Rotating and casting each accept several inputs; any one of them is enough.
        /// </summary>
        bool ControlRotateLeft()
        {
            return Gameplay.IsTriggered(Keys.A) || Gameplay.IsTriggered((int)Index, Buttons.X) || Gameplay.IsTriggered((int)Index, Buttons.LeftShoulder);
        }

        bool ControlRotateRight()
        {
            return Gameplay.IsTriggered(Keys.D) || Gameplay.IsTriggered((int)Index, Buttons.A) || Gameplay.IsTriggered((int)Index, Buttons.RightShoulder);
        }

        bool ControlCastSpell() 
        {
            return Gameplay.IsTriggered(Keys.Space) || Gameplay.IsTriggered((int)Index, Buttons.Y);
        }

        /// <summary>
        /// Per-frame entry point. It runs in this order: shown score, state-specific input, spell
        /// control fade, menu buttons, and finally the three action queues.
        /// </summary>
        public void Update(GameTime gameTime, Board board, InGame inGameState)
        {
            using (Profiler.TimedBlock pb = new Profiler.TimedBlock("Player.Update"))
            {
                UpdateScore(gameTime);

                switch (m_State)
                {
                    case State.NormalPlay:
                        using (Profiler.TimedBlock pbChild = new Profiler.TimedBlock("Player.UpdateNormal"))
                        {
                            UpdateNormal(gameTime, board, inGameState);
                        }
                        break;
                    case State.MakingWish:
                        using (Profiler.TimedBlock pbChild = new Profiler.TimedBlock("Player.UpdateWish"))
                        {
                            UpdateWish(gameTime, board, inGameState);
                        }
                        break;
                    default:
                        break;
                }

                Entity spellControl = Entity.Find(m_SpellControlEntityId);
                if (spellControl != null)
                {
                    float amt = SpellSlot == null ? 0.0f : 1.0f;
                    // Moves alpha toward the target by at most 2 per second. A 1/60 s frame
                    // changes it by about 0.033, so a full fade takes 0.5 s.
                    spellControl.Drawable.Alpha = OurMath.Approach(spellControl.Drawable.Alpha, amt, 2f * (float)gameTime.ElapsedGameTime.TotalSeconds);
                }

                // Start, Enter or Escape opens the pause menu. Back is checked only when none of
                // those is pressed, and opens the spellbook.
                if (Gameplay.IsTriggered(Index, Buttons.Start) || Gameplay.IsTriggered(Keys.Enter) || Gameplay.IsTriggered(Keys.Escape))
                {
                    AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/QuitPause");
                    GameState.Push(new PauseMenu(Index, inGameState.Players));
                }
                else if (Gameplay.IsTriggered(Index, Buttons.Back))
                {
                    // During the tutorial's "Spells" lesson, the spellbook opens on the tutorial's
                    // spell.
                    if (inGameState.Tutorial.ActiveLesson != null && inGameState.Tutorial.ActiveLesson.Name == "Spells")
                    {
                        GameState.Push(new Spellbook(Index, inGameState.Tutorial.TutorialSpell, inGameState));
                    }
                    else
                    {
                        GameState.Push(new Spellbook(Index));
                    }
                }

                using (Profiler.TimedBlock pbChild = new Profiler.TimedBlock("Player.m_CursorMotion"))
                {
                    m_CursorMotion.Update(gameTime);
                }
                using (Profiler.TimedBlock pbChild = new Profiler.TimedBlock("Player.m_SpellMotion"))
                {
                    m_SpellMotion.Update(gameTime);
                }
                using (Profiler.TimedBlock pbChild = new Profiler.TimedBlock("Player.m_TransitionActions"))
                {
                    m_TransitionActions.Update(gameTime);
                }
            }
        }

        /// <summary>
        /// Counts the shown score toward the real score. While climbing, it adds elapsed time times
        /// 2000 and plays a tick at most every 1/15 s. If it overshoots, or the real score went
        /// down, it snaps to the real value. The text and its shadows are rewritten only while the
        /// two values differ.
        /// </summary>
        void UpdateScore(GameTime gameTime)
        {
            // The spider animation is set to loop and unpaused every frame, then switched to
            // finish its cycle below while the score climbs.
            Animation spiderAnim = null;
            if (AnnectoGame.TheGame.Graphics.AllAnimations.ContainsKey(m_SpiderAnimId))
            {
                spiderAnim = AnnectoGame.TheGame.Graphics.AllAnimations[m_SpiderAnimId];
                spiderAnim.Looping = Animation.LoopStyle.Forever;
                spiderAnim.Paused = false;
            }

            if (m_Score != m_DisplayScore)
            {
                if (m_DisplayScore < m_Score)
                {
                    m_DisplayScore += (int)(gameTime.ElapsedGameTime.TotalSeconds * SCORE_INC_PER_SECOND);
                    // On the frame a tick plays, one interval is subtracted and that frame's time
                    // is not added, so the remainder carries over.
                    if (m_TimeSinceLastScoreSound.TotalSeconds > 1.0 / SCORE_SOUND_FREQUENCY)
                    {
                        AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/ScoreIncrease");
                        m_TimeSinceLastScoreSound -= TimeSpan.FromSeconds(1.0 / SCORE_SOUND_FREQUENCY);
                    }
                    else
                    {
                        m_TimeSinceLastScoreSound += gameTime.ElapsedGameTime;
                    }

                    if(spiderAnim != null)
                    {
                        spiderAnim.Looping = Animation.LoopStyle.Finish; // don't loop while counting
                    }
                }
                else
                {
                    // When the shown score is falling or equal, clear the tick timer so the next
                    // climb starts fresh.
                    m_TimeSinceLastScoreSound = new TimeSpan();
                }

                if (m_DisplayScore > m_Score)
                {
                    m_DisplayScore = m_Score;
                }

                string scoreStr = m_DisplayScore.ToString(CultureInfo.InvariantCulture);
                // Dereferenced without a check, so the score entity from Init must exist.
                Entity.Find(m_ScoreTextEntityId).TextObject.Text = scoreStr; // slightly overusing the word score here

                UpdateShadowText(m_ScoreTextEntityId, scoreStr);
            }

        }

        /// <summary>
        /// Records the choice and shows its highlight: it turns on glow mapping with the given
        /// texture in white and plays the highlight sound. The glow entity is dereferenced without
        /// a check, so this is valid only between CastWish and the end of the wish.
        /// </summary>
        void ChangeWishSelection(WishSelection selection, string glowMapName)
        {
            m_WishSelection = selection;
            Entity glowEnt = Entity.Find(m_WishPanelGlowId);
            glowEnt.Drawable.IsGlowMapped = true;
            glowEnt.Drawable.GlowMapName = glowMapName;
            glowEnt.Drawable.GlowColor = Color.White;
            glowEnt.Drawable.HackSetPreScaleAndTextureRectForGlowMap();
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");
        }

        /// <summary>
        /// Input for the wish chooser. The d-pad highlights a side, Y or A replaces the block under
        /// the cursor with a wish block of the chosen edge type, and B cancels. Either exit kills
        /// the overlay, fades the panel back in and returns to NormalPlay.
        /// </summary>
        void UpdateWish(GameTime gameTime, Board board, InGame inGameState)
        {
            // change wish selection (keeps changing if they hold down the button--have to release it to select a new one)
            if (Gameplay.IsTriggered(Index, Buttons.DPadRight))
            {
                // On mirrored panels left and right are swapped so the highlighted side matches
                // the flipped texture; pressing right there selects Left.
                if (m_StatusPanelSignX == -1)
                {
                    ChangeWishSelection(WishSelection.Left, "Textures/UI/transform 3glow");
                }
                else
                {
                    ChangeWishSelection(WishSelection.Right, "Textures/UI/transform 2glow");
                }
            }
            else if (Gameplay.IsTriggered(Index, Buttons.DPadUp))
            {
                ChangeWishSelection(WishSelection.Up, "Textures/UI/transform 1glow");
            }
            else if (Gameplay.IsTriggered(Index, Buttons.DPadLeft))
            {
                if (m_StatusPanelSignX == -1)
                {
                    ChangeWishSelection(WishSelection.Right, "Textures/UI/transform 2glow");
                }
                else
                {
                    ChangeWishSelection(WishSelection.Left, "Textures/UI/transform 3glow");
                }
            }
            else if (Gameplay.IsTriggered(Index, Buttons.DPadDown))
            {
                ChangeWishSelection(WishSelection.Down, "Textures/UI/transform 4glow");
            }

            // The cursor cannot move during a wish; this call only gives the blocked-move and
            // blocked-rotate sounds.
            DisallowBoardControls(false, gameTime, inGameState);

            // tween glow color on wish panel
            Entity wishPanelGlowEntity = Entity.Find(m_WishPanelGlowId);
            if (wishPanelGlowEntity.Drawable.IsGlowMapped)
            {
                // Eases an eighth of the way per frame toward a target that swings between 0.5 and
                // 1.0 with the sine of game time.
                wishPanelGlowEntity.Drawable.GlowCoefficient = MathHelper.Lerp(wishPanelGlowEntity.Drawable.GlowCoefficient, (((float)Math.Sin(gameTime.TotalGameTime.TotalSeconds) + 1) / 4.0f + 0.5f), 0.125f);
            }

            bool nextState = false;
            // select where to throw wish block

            // they have a selection & they're trying to use the corresponding block position
            if (Gameplay.IsTriggered(Index, Buttons.Y) || Gameplay.IsTriggered(Index, Buttons.A))
            {
                // None keeps EdgeType.None, but a confirm with None is refused below anyway.
                Block.EdgeType edgeType = Block.EdgeType.None;
                switch (m_WishSelection)
                {
                    case WishSelection.Down:
                        edgeType = Block.EdgeType.OrthogonalFour;
                        break;
                    case WishSelection.Left:
                        edgeType = Block.EdgeType.OrthogonalThree;
                        break;
                    case WishSelection.Up:
                        edgeType = Block.EdgeType.Vertical;
                        break;
                    case WishSelection.Right:
                        edgeType = Block.EdgeType.OrthogonalTwo;
                        break;
                    default: // do nothing, when it's None
                        break;
                }

                // find the block to mutate into a wish block
                Block block = board[m_CursorTarget];
                // An empty cell may still hold a cursed block kept off the board. Unlike CastAcid,
                // falling blocks are not considered here.
                if (block == null)
                {
                    var suspendedCursedBlocks =
                        from kvPair in Curse.AllCursedBlocks
                        where kvPair.Value.SuspendBlockFromBoard
                        where kvPair.Value.Block.GridPosition.Equals(m_CursorTarget)
                        select kvPair.Value.Block;
                    if (suspendedCursedBlocks.Any())
                    {
                        block = suspendedCursedBlocks.First();
                    }
                }
                // Needs both a chosen side and a block; otherwise the reject sound plays and the
                // chooser stays open.
                if (m_WishSelection != WishSelection.None && block != null)
                {
                    // The replacement is a new entity at the old block's position, with the chosen
                    // edge type and the old block's orientation. Any curse on the old block is
                    // removed first. Then the board cell is cleared, the old entity is killed and
                    // the new block is inserted at the cursor.
                    Entity wishEntity = Entity.Create();
                    {
                        wishEntity.Position = block.Owner.Position;

                        // create a new block of specific type, and insert it into the board
                        wishEntity.Attach(new Block(edgeType, block.Orientation));

                        if (Curse.IsCursed(block.OwnerId))
                        {
                            Curse.Remove(block.OwnerId, board, inGameState, Index, false);
                        }

                        board[CursorTarget] = null;
                        Entity.Kill(block.OwnerId); 

                        inGameState.InsertBlock(wishEntity.Block, m_CursorTarget, Index, 1);

                        AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");

                        DaldeDex.Graphics.Particles.Effect.Fire("Wish", wishEntity, wishEntity.Drawable.DrawLayer, 0, 0, inGameState.SpellActions, inGameState.LifeLink);
                    }
                    nextState = true;
                }
                else
                {
                    AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCannotSelect");
                }
            }


            // Cancelling refunds Wish only when the slot is still empty. The SpellSlot setter then
            // shows the spell again and fires OnAcquireSpell.
            if (Gameplay.IsTriggered(Index, Buttons.B))
            {
                // cancel the wish and give the spell back
                if (SpellSlot == null)
                {
                    SpellSlot = SpellManager.Find("Wish");
                }

                nextState = true;
            }

            // Undoes CastWish: the overlay and glow are killed outright and their ids zeroed, and
            // the panel items fade back in over 0.5 s.
            if (nextState)
            {
                Entity.Kill(m_WishPanelGlowId);
                m_WishPanelGlowId = 0;

                Entity.Kill(m_WishPanelId);
                m_WishPanelId = 0;

                // fade back in all their other stuff
                m_SpellMotion.QAction(m_StatusPanelId, new FadeAlpha(endAlpha: 1, interp: new SmoothStep()), duration: 0.5);
                m_SpellMotion.QAction(m_GamerPicEntityId, new FadeAlpha(endAlpha: 1, interp: new SmoothStep()), duration: 0.5);
                m_SpellMotion.QAction(m_SpiderEntityId, new FadeAlpha(endAlpha: 1, interp: new SmoothStep()), duration: 0.5);
                m_SpellMotion.QAction(m_GamerTagEntityId, new FadeText(1, new SmoothStep()), duration: 0.5);
                m_SpellMotion.QAction(GetShadowText(m_GamerTagEntityId), new FadeText(1, new SmoothStep()), duration: 0.5);
                m_SpellMotion.QAction(m_SpellTextEntityId, new FadeText(1, new SmoothStep()), duration: 0.5);
                m_SpellMotion.QAction(GetShadowText(m_SpellTextEntityId), new FadeText(1, new SmoothStep()), duration: 0.5);
                m_SpellMotion.QAction(m_ScoreTextEntityId, new FadeText(1, new SmoothStep()), duration: 0.5);
                m_SpellMotion.QAction(GetShadowText(m_ScoreTextEntityId), new FadeText(1, new SmoothStep()), duration: 0.5);

                m_State = State.NormalPlay;
            }
        }

        /// <summary>
        /// Reads the same stick and d-pad input as DoBoardControls but only into local copies, so
        /// the cursor never moves. It keeps m_CursorHeldTime up to date. It plays the blocked sound
        /// when the input would reach another cell (unless it was a held-stick repeat) and for each
        /// rotate press.
        /// </summary>
        void DisallowBoardControls(bool allowDPad, GameTime gameTime, InGame inGameState)
        {
            bool didHoldRepeat = false;

            Coord oldCursorTarget = CursorTarget;

            Vector2 worldCursorOldTarget = m_WorldCursorTarget;
            Vector2 worldCursorNewTarget = worldCursorOldTarget;

                Vector2 stick = GamePad.GetState((PlayerIndex)Index).ThumbSticks.Left;
                float stickLength = stick.Length();
                if (stickLength > Player.CURSOR_DEADZONE_RADIUS)
                {
                    double cursorHeldTimeSeconds = m_CursorHeldTime.TotalSeconds;
                    if (cursorHeldTimeSeconds == 0)
                    {
                        Vector2 normStick = stick / stickLength;
                        if (Math.Abs(normStick.X) > Player.CURSOR_DEADZONE_RADIUS)
                        {
                            worldCursorNewTarget += Math.Sign(normStick.X) * Vector2.UnitX * Player.CURSOR_MIN_SPEED;
                        }
                        if (Math.Abs(normStick.Y) > Player.CURSOR_DEADZONE_RADIUS)
                        {
                            worldCursorNewTarget += Math.Sign(normStick.Y) * Vector2.UnitY * Player.CURSOR_MIN_SPEED;
                        }
                    }
                    else if (cursorHeldTimeSeconds > Player.CURSOR_REPEAT_DELAY)
                    {
                        didHoldRepeat = true;

                        // analog clamp-rescale
                        float speedFactor = (stickLength - Player.CURSOR_DEADZONE_RADIUS) / (1.0f - Player.CURSOR_DEADZONE_RADIUS);
                        worldCursorNewTarget += (stick / stickLength) * MathHelper.Lerp(Player.CURSOR_MIN_SPEED, Player.CURSOR_MAX_SPEED, speedFactor) * (float)gameTime.ElapsedGameTime.TotalSeconds;
                    }
                    m_CursorHeldTime += gameTime.ElapsedGameTime;
                }
                else
                {
                    m_CursorHeldTime = new TimeSpan();

                    // sync it if there's no directionals
                    worldCursorNewTarget = Gameplay.BlockToWorld(m_CursorTarget);
                }

                // dpad
                if (ControlCursorUp())
                {
                    worldCursorNewTarget += Vector2.UnitY * Player.CURSOR_MIN_SPEED;
                }
                if (ControlCursorDown())
                {
                    worldCursorNewTarget -= Vector2.UnitY * Player.CURSOR_MIN_SPEED;
                }
                if (ControlCursorLeft())
                {
                    worldCursorNewTarget -= Vector2.UnitX * Player.CURSOR_MIN_SPEED;
                }
                if (ControlCursorRight())
                {
                    worldCursorNewTarget += Vector2.UnitX * Player.CURSOR_MIN_SPEED;
                }
                // Converted to a cell only to compare it with the current one.
                Coord newBlockPos = Gameplay.WorldToBlock(worldCursorNewTarget);

                // Play some kind of sound when the cursor can't move
                if (!newBlockPos.Equals(oldCursorTarget) && !didHoldRepeat)
                {
                    AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CursorCannotMove");
                }
         
            if (ControlRotateLeft())
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CursorCannotMove");
            }
            if (ControlRotateRight())
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CursorCannotMove");
            }      
        }

        /// <summary>
        /// Moves the cursor from stick and d-pad input and sends rotations. A fresh stick push past
        /// the dead zone steps one cell on each axis whose normalised share exceeds 0.1, so a
        /// diagonal push moves diagonally. After 0.5 s held, the world target moves continuously,
        /// and releasing the stick snaps it back to the cell centre. A move off the board is undone
        /// with the blocked sound.
        /// </summary>
        void DoBoardControls(bool allowDPad, GameTime gameTime, InGame inGameState)
        {
            {
                bool didHoldRepeat = false;
                {
                    Coord oldCursorTarget = CursorTarget;

                    Vector2 worldCursorOldTarget = m_WorldCursorTarget;

                    Vector2 stick = GamePad.GetState((PlayerIndex)Index).ThumbSticks.Left;
                    float stickLength = stick.Length();
                    if (stickLength > Player.CURSOR_DEADZONE_RADIUS)
                    {
                        double cursorHeldTimeSeconds = m_CursorHeldTime.TotalSeconds;
                        // Held time is exactly zero only on the first frame of a push. Between
                        // that frame and the repeat delay the target does not move.
                        if (cursorHeldTimeSeconds == 0)
                        {
                            Vector2 normStick = stick / stickLength;
                            if (Math.Abs(normStick.X) > Player.CURSOR_DEADZONE_RADIUS)
                            {
                                m_WorldCursorTarget += Math.Sign(normStick.X) * Vector2.UnitX * Player.CURSOR_MIN_SPEED;
                            }
                            if (Math.Abs(normStick.Y) > Player.CURSOR_DEADZONE_RADIUS)
                            {
                                m_WorldCursorTarget += Math.Sign(normStick.Y) * Vector2.UnitY * Player.CURSOR_MIN_SPEED;
                            }
                        }
                        else if (cursorHeldTimeSeconds > Player.CURSOR_REPEAT_DELAY)
                        {
                            didHoldRepeat = true;

                            // analog clamp-rescale
                            float speedFactor = (stickLength - Player.CURSOR_DEADZONE_RADIUS) / (1.0f - Player.CURSOR_DEADZONE_RADIUS);
                            // Speed scales with how far the stick is past the dead zone. A length
                            // of 0.55 gives a factor of (0.55 - 0.1) / 0.9 = 0.5, halfway between
                            // one and ten cursor steps per second, so 5.5 steps; full deflection
                            // gives ten.
                            m_WorldCursorTarget += (stick / stickLength) * MathHelper.Lerp(Player.CURSOR_MIN_SPEED, Player.CURSOR_MAX_SPEED, speedFactor) * (float)gameTime.ElapsedGameTime.TotalSeconds;
                        }
                        m_CursorHeldTime += gameTime.ElapsedGameTime;
                    }
                    else
                    {
                        m_CursorHeldTime = new TimeSpan();
                        m_WorldCursorTarget = Gameplay.BlockToWorld(m_CursorTarget); // what we really want
                    }

                    // UpdateNormal passes true, so the d-pad adds one cell step per pressed
                    // direction on top of the stick.
                    if (allowDPad)
                    {
                        // dpad
                        if (ControlCursorUp())
                        {
                            m_WorldCursorTarget += Vector2.UnitY * Player.CURSOR_MIN_SPEED;
                        }
                        if (ControlCursorDown())
                        {
                            m_WorldCursorTarget -= Vector2.UnitY * Player.CURSOR_MIN_SPEED;
                        }
                        if (ControlCursorLeft())
                        {
                            m_WorldCursorTarget -= Vector2.UnitX * Player.CURSOR_MIN_SPEED;
                        }
                        if (ControlCursorRight())
                        {
                            m_WorldCursorTarget += Vector2.UnitX * Player.CURSOR_MIN_SPEED;
                        }
                    }
                    // Assigning through the property starts the cursor tween. The off-board branch
                    // assigns the old cell back, which replaces that tween with one back to the
                    // old cell.
                    CursorTarget = Gameplay.WorldToBlock(m_WorldCursorTarget);
                    if (!CursorTarget.Equals(oldCursorTarget))
                    {
                        if (!Gameplay.OnBoard(CursorTarget))
                        {
                            if (!didHoldRepeat)
                            {
                                // Play some kind of sound when the cursor can't move
                                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CursorCannotMove");
                            }
                            CursorTarget = oldCursorTarget;
                            m_WorldCursorTarget = worldCursorOldTarget; // don't apply it, since the cursor is being clamped
                        }
                        else
                        {
                            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CursorCanMove");
                            if (OnCursorMove != null)
                            {
                                OnCursorMove();
                            }

                            // Curse hooks fire only on a real move: the first curse on the old
                            // cell gets OnCursorLeave, then the first curse on the new cell gets
                            // OnCursorHover.
                            var oldCursedCell =
                                from pair in Curse.AllCursedBlocks
                                                where pair.Value.Block.GridPosition.Equals(oldCursorTarget)
                                                select pair.Value;
                            if (oldCursedCell.Any())
                            {
                                Curse cCell = oldCursedCell.First();
                                cCell.OnCursorLeave(this);
                            }
                            var newCursedCell =
                                from pair in Curse.AllCursedBlocks
                                          where pair.Value.Block.GridPosition.Equals(CursorTarget)
                                          select pair.Value;
                            if (newCursedCell.Any())
                            {
                                Curse cCell = newCursedCell.First();
                                cCell.OnCursorHover(this);
                            }
                        }
                    }
                }

                // Pressing both rotate buttons in one frame rotates twice, left then right, with a
                // callback for each.
                if (ControlRotateLeft())
                {
                    inGameState.RotateBlock(this, Block.RotationType.Left);
                    if (OnBlockRotate != null)
                    {
                        OnBlockRotate();
                    }
                }
                if (ControlRotateRight())
                {
                    inGameState.RotateBlock(this, Block.RotationType.Right);
                    if (OnBlockRotate != null)
                    {
                        OnBlockRotate();
                    }
                }
                    
            }
        }

        /// <summary>
        /// Normal play: cursor input first, then the cast button. The debug marker entity is
        /// dereferenced without a check, so Init must have run.
        /// </summary>
        void UpdateNormal(GameTime gameTime, Board board, InGame inGameState)
        {
            DoBoardControls(true, gameTime, inGameState);
            Entity.Find(m_DebugWorldCursorId).Position = m_WorldCursorTarget;

            // cast spell
            if (ControlCastSpell())
            {
                // only methods exist for spells that have been defined, at least for now
                if (SpellSlot != null && m_SpellMethods.ContainsKey(SpellSlot.Name))
                {
                    // try casting, maybe it's an invalid location...
                    if (m_SpellMethods[SpellSlot.Name].Invoke(board, inGameState))
                    {
                        // successful cast, the slot becomes empty
                        SpellSlot = null;
                    }
                    else
                    {
                        // A refused cast keeps the spell. A successful one sets SpellSlot to null
                        // above, which runs the setter's slot-clearing animation.
                        AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCannotSelect");
                    }
                }
            }
        }

        /// <summary>
        /// Kills the panel, cursor, wish and life link entities by id and zeros each id. m_State,
        /// m_SpellSlot and the score fields are left as they are; Init resets the score but not the
        /// state or the slot.
        /// </summary>
        public void ShutDown()
        {
            Entity.Kill(m_CursorEntityId);
            m_CursorEntityId = 0;
            Entity.Kill(m_GamerPicEntityId);
            m_GamerPicEntityId = 0;
            Entity.Kill(m_GamerTagEntityId);
            m_GamerTagEntityId = 0;
            Entity.Kill(m_ScoreTextEntityId);
            m_ScoreTextEntityId = 0;
            Entity.Kill(m_SpellTextEntityId);
            m_SpellTextEntityId = 0;
            Entity.Kill(m_SpellCurrentPicEntityId);
            m_SpellCurrentPicEntityId = 0;
            Entity.Kill(m_SpellControlEntityId);
            m_SpellControlEntityId = 0;
            Entity.Kill(m_SpiderEntityId);
            m_SpiderEntityId = 0;
            Entity.Kill(m_DebugWorldCursorId);
            m_DebugWorldCursorId = 0;

            // status panel
            Entity.Kill(m_StatusPanelId);
            m_StatusPanelId = 0;
            Entity.Kill(m_WishPanelId);
            m_WishPanelId = 0;
            Entity.Kill(m_WishPanelGlowId);
            m_WishPanelGlowId = 0;


            Entity.Kill(m_LifeLinkId);
            m_LifeLinkId = 0;

            // Init registers the shadows and spells anew.
            m_TextShadows.Clear();
            // Emptying the spell table is what lets Init's Add calls run again.
            m_SpellMethods.Clear();
        }
    }
}
