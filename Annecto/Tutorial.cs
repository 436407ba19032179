/*
 * Runs the in-game tutorial. Each lesson is a list of steps, and each step shows a text panel on
 * an animated scroll, sometimes with a bobbing arrow and a skip badge. A step ends when its
 * completion predicate holds, when B is pressed on a skippable step, or when its arrow's target
 * entity disappears, which aborts the whole lesson. Init builds three lesson plans, hooks game
 * events that feed counters and flags, and matches each plan to its saved LocalData entry by name.
 * Update, called every frame, either looks for a lesson whose trigger fires or forwards to the
 * active plan's own Update, passing the shared action queue and HUD entity ids by ref so the plan
 * can replace them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;

using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using DaldeDex.Logic;
using static DaldeDex.Profiler;


namespace Annecto
{
    /// <summary>
    /// Owns the lesson plans, one shared action queue and the ids of the text, skip, scroll and
    /// arrow entities of whichever lesson is running. At most one lesson runs at a time;
    /// m_ActiveLesson holds its index, or -1 when none is running.
    /// </summary>
    class Tutorial
    {
        //--------------------------------------------------------------------
        #region static data

        static readonly Vector2 TEXT_SCALE     = Gameplay.ComputeScaleFromTexelSize(300, 200);
        /// <summary>
        /// Offset from a step's TextPosition to the scroll background drawn behind the text. The
        /// scroll's own scale is computed in LessonPlan.Update from a 408x240 texel size.
        /// </summary>
        static readonly Vector2 SCROLL_OFFSET  = new Vector2(-1.8f, 0.6f);
        /// <summary>
        /// Scale of the skip badge, computed from its 73x32 texel size in the same way as
        /// TEXT_SCALE.
        /// </summary>
        static readonly Vector2 SKIP_SCALE     = Gameplay.ComputeScaleFromTexelSize(73, 32);
        /// <summary>
        /// Offset from a step's TextPosition to the skip badge, which is placed relative to the
        /// text.
        /// </summary>
        static readonly Vector2 SKIP_OFFSET    = new Vector2(1.25f, -1.32f);
        /// <summary>
        /// Seconds used to time the text and skip fades. Each fade is queued with this value as its
        /// last QAction argument.
        /// </summary>
        const double TEXT_FADE_TIME    = 0.25;
        /// <summary>
        /// Arrow fades are queued with half of this value, so 0.125 s, and the arrow kill with the
        /// full 0.25 s.
        /// </summary>
        const double ARROW_FADE_TIME   = 0.25;
        /// <summary>
        /// Length of the scroll animation. Text fade-ins are queued with this 0.5 as their third
        /// QAction argument, while the scroll fade-in uses 0, so the text follows the unrolling
        /// scroll.
        /// </summary>
        const double SCROLL_ANIM_TIME  = 0.5;

        /// <summary>
        /// Reading times in seconds for Misc_WaitShort and Misc_WaitLong. Each is compared against
        /// the time since the step began, and that time includes the step's Delay and its fade-in.
        /// </summary>
        const double SHORT_READING_TIME = 5;
        const double LONG_READING_TIME  = 10;

        #endregion
        //--------------------------------------------------------------------
        #region LessonStep type

        internal class LessonStep
        {
            //--------------------------------------------------------------------
            #region data

            public string TextTextureName;
            /// <summary>
            /// Position given to the text entity. The skip badge and scroll are placed at fixed
            /// offsets from it.
            /// </summary>
            public Vector2 TextPosition;
            /// <summary>
            /// Receives the time since the step began and the InGame state. Returning true ends the
            /// step, but LessonPlan.Update asks only once the action queue is empty.
            /// </summary>
            public Func<TimeSpan, InGame, bool> CompletionPredicate;

            /// <summary>
            /// When set, ArrowTarget follows this entity's position instead of the fixed
            /// m_ArrowTarget.
            /// </summary>
            private uint? m_ArrowTargetEntityId;
            /// <summary>
            /// The arrow's rest point. Each frame the arrow bobs up to 0.2 units forward and back
            /// from here, along the direction to ArrowTarget.
            /// </summary>
            public Vector2 ArrowPosition;

            /// <summary>
            /// Fixed target, used when no target entity is set or the entity no longer exists.
            /// </summary>
            private Vector2 m_ArrowTarget;

            /// <summary>
            /// Seconds queued as a QWait before the step's arrow and text fade in. For example,
            /// core steps 3 and 7 wait 6.5 s.
            /// </summary>
            public double Delay;
            #endregion
            
            //--------------------------------------------------------------------
            #region props

            public bool AllowSkip { get; private set; }
            /// <summary>
            /// Called once, right away rather than through the queue, when the step begins and
            /// before its entities are created. The Core steps use it to subscribe to events or
            /// rebuild the board.
            /// </summary>
            public Action<InGame> PreStep { get; private set; }
            /// <summary>
            /// Called when the step ends by completion, skip or abort, before its fade-outs are
            /// queued.
            /// </summary>
            public Action<InGame> PostStep { get; private set; }
            /// <summary>
            /// Setting a non-null id also sets HadArrowTargetEntity, and nothing in this class
            /// clears that flag again.
            /// </summary>
            public uint? ArrowTargetEntityId
            {
                get { return m_ArrowTargetEntityId; }
                set
                {
                    m_ArrowTargetEntityId = value;
                    if (m_ArrowTargetEntityId != null)
                        HadArrowTargetEntity = true;
                }
            }

            /// <summary>
            /// LessonPlan.Update checks this each frame and aborts the lesson once the target
            /// entity can no longer be found.
            /// </summary>
            public bool HadArrowTargetEntity { get; private set; }
            public bool HasArrow { get; set; }

            /// <summary>
            /// Returns the live position of the target entity while Entity.Find still returns it.
            /// Otherwise it falls back to the stored fixed target.
            /// </summary>
            public Vector2 ArrowTarget
            {
                get
                {
                    if (ArrowTargetEntityId != null)
                    {
                        Entity target = Entity.Find(ArrowTargetEntityId.Value);
                        if (target != null)
                            return target.Position;
                    }
                    return m_ArrowTarget;
                }
                // Only the arrow constructor assigns this.
                private set
                {
                    m_ArrowTarget = value;
                }
            }
            #endregion

            //--------------------------------------------------------------------
            #region ctor

            public LessonStep(string textTextureName, Vector2 textPosition, Func<TimeSpan, InGame, bool> pred, Action<InGame> pre, Action<InGame> post, bool allowSkip)
            {
                // Steps built with this constructor have no arrow and no delay. Callers set Delay
                // afterwards where they need one.
                TextTextureName = textTextureName;
                TextPosition = textPosition;
                CompletionPredicate = pred;
                HasArrow = false;
                Delay = 0;
                AllowSkip = allowSkip;
                PreStep = pre;
                PostStep = post;
            }

            /// <summary>
            /// Builds the step without an arrow first, then turns the arrow on with a fixed rest
            /// point and target.
            /// </summary>
            public LessonStep(string textTextureName, Vector2 textPosition, Func<TimeSpan, InGame, bool> pred, Action<InGame> pre,
                              Action<InGame> post, Vector2 arrowPos, Vector2 arrowTarget, bool allowSkip)
                : this(textTextureName, textPosition, pred, pre, post, allowSkip)
            {
                HasArrow = true;
                ArrowPosition = arrowPos;
                ArrowTarget = arrowTarget;
            }
            #endregion
        }

        #endregion
        //--------------------------------------------------------------------
        #region LessonPlan type

        internal class LessonPlan
        {
            /// <summary>
            /// Runs just before the first step begins, with the newly created action queue.
            /// Anything it queues therefore plays before step 0's visuals.
            /// </summary>
            public delegate void InitCallback(GameTime gameTime, InGame inGameState, ActionQueue aq);

            //--------------------------------------------------------------------
            #region data

            public LessonStep[] Steps;
            /// <summary>
            /// Optional; a null value is skipped.
            /// </summary>
            public InitCallback OnInit;

            /// <summary>
            /// Accumulates ElapsedGameTime. It is reset to zero right after a new step's actions
            /// are queued, so it includes the step's Delay and fade-in time.
            /// </summary>
            TimeSpan m_TimeSinceThisStepStarted;
            /// <summary>
            /// Holds -1 before the first step, 0 to Steps.Length-1 while a step is showing, and
            /// Steps.Length once the plan has finished or been aborted.
            /// </summary>
            int m_CurrentStepIndex;
            #endregion
            
            //--------------------------------------------------------------------
            #region props
            
            public int LocalDataIndex { get; set; }
            /// <summary>
            /// Used by Tutorial.Init to find the matching entry in LocalData.Data.Lessons.
            /// </summary>
            public string Name { get; private set; }
            /// <summary>
            /// Polled by Tutorial.Update every frame while no lesson is active and this lesson is
            /// not Disabled in saved data.
            /// </summary>
            public Func<GameTime, InGame, bool> TriggerPredicate { get; set; }
            /// <summary>
            /// Set when a step's arrow target entity has vanished. The plan then jumps straight to
            /// its end.
            /// </summary>
            public bool Aborted { get; private set; }
            #endregion
            
            //--------------------------------------------------------------------
            #region ctor

            public void Reset()
            {
                // Returns the plan to its not-started state so it can trigger and run again.
                // Steps, including arrow fields set from outside, are left unchanged.
                m_TimeSinceThisStepStarted = new TimeSpan(0);
                m_CurrentStepIndex = -1;
                Aborted = false;
            }

            /// <summary>
            /// LocalDataIndex stays -1 until Tutorial.Init maps the plan to its saved entry.
            /// </summary>
            public LessonPlan(string name)
            {
                Name = name;
                LocalDataIndex = -1;
                Reset();
            }
            #endregion

            //--------------------------------------------------------------------
            #region methods

            public bool InProgress()
            {
                // Also true before the first step, at index -1, so a freshly reset plan counts as
                // in progress. Steps must be assigned before this is called.
                return m_CurrentStepIndex < Steps.Length;
            }

            bool TimeForNextStep(InGame inGameState)
            {
                // At index -1 this is true at once, so the first Update starts step 0. After that
                // the current step's predicate decides.
                return m_CurrentStepIndex == -1 || Steps[m_CurrentStepIndex].CompletionPredicate(m_TimeSinceThisStepStarted, inGameState);
            }

            bool Skipped()
            {
                // B counts only while a step is showing and that step allows skipping, and only
                // for the primary player's input.
                return m_CurrentStepIndex >= 0 && Steps[m_CurrentStepIndex].AllowSkip && Gameplay.IsTriggered(Gameplay.PrimaryPlayerIndex, Buttons.B);
            }

            /// <summary>
            /// Advances the plan by one frame. It may replace the action queue and the HUD entity
            /// ids through the ref parameters, and Tutorial keeps those for the next frame and for
            /// ShutDown.
            /// </summary>
            public void Update(GameTime gameTime, InGame inGameState, ref ActionQueue aq, ref uint arrowEntityId, ref uint textEntityId, ref uint scrollEntityId, ref uint skipEntityId)
            {
                if (InProgress() == true)
                {
                    // Counted before the transition checks, so a predicate sees this frame's time.
                    m_TimeSinceThisStepStarted += gameTime.ElapsedGameTime;

                    // Steps whose arrow once followed an entity abort the lesson if that entity is
                    // gone, for example a cursed block's overlay that has been removed.
                    if (m_CurrentStepIndex != -1 && Steps[m_CurrentStepIndex].HadArrowTargetEntity == true)
                    {
                        if (Entity.Find(Steps[m_CurrentStepIndex].ArrowTargetEntityId.Value) == null)
                        {
                            Aborted = true;
                        }
                    }

                    // Abort and skip act at once, even with actions still queued. Normal
                    // completion also needs the queue empty, so a step cannot end while its delay
                    // or fade-in is still playing.
                    if (Aborted == true || Skipped() == true || (aq.Count == 0 && TimeForNextStep(inGameState) == true))
                    {
                        // A new queue is created for this transition and handed to
                        // Gameplay.UiActions through QQ. The caller's queue is replaced through
                        // ref.
                        aq = new ActionQueue();
                        RestrictedActionQueueProxy uiActions = Gameplay.UiActions;
                        uiActions.QQ(aq);

                        if (m_CurrentStepIndex != -1)
                        {
                            // step is ending
                            if (Steps[m_CurrentStepIndex].PostStep != null)
                            {
                                Steps[m_CurrentStepIndex].PostStep(inGameState);
                            }

                            // The arrow exists only for arrow steps. Its id is reset to Invalid so
                            // the next step starts without a stale arrow.
                            if (arrowEntityId != Entity.Invalid)
                            {
                                aq.QAction(arrowEntityId, new FadeAlpha(0.0f), ARROW_FADE_TIME * 0.5, ARROW_FADE_TIME * 0.5);
                                aq.QKill(arrowEntityId, ARROW_FADE_TIME);
                                aq.QSync();
                                arrowEntityId = Entity.Invalid;
                            }

                            // The whoosh is queued with a 0.125 s argument, to line up with the
                            // arrow fade.
                            aq.QFunc(() => {
                                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/Whoosh");
                            }, ARROW_FADE_TIME * 0.5);

                            // The text fades out and is killed. Its id is cleared further down,
                            // once the scroll actions are queued.
                            aq.QAction(textEntityId, new FadeAlpha(0.0f), 0.0, TEXT_FADE_TIME);
                            aq.QKill(textEntityId, TEXT_FADE_TIME);

                            // The skip badge exists only for skippable steps, so only those fade
                            // and kill it.
                            if (Steps[m_CurrentStepIndex].AllowSkip == true)
                            {
                                aq.QAction(skipEntityId, new FadeAlpha(0.0f), 0.0, TEXT_FADE_TIME);
                                aq.QKill(skipEntityId, TEXT_FADE_TIME);
                            }

                            // Closes the fade-out group; the scroll's close is queued after it.
                            aq.QSync();

                            // The animation id is read now so the lambda can use it after the
                            // scroll entity is killed. The lambda checks it is still registered
                            // before using it.
                            Entity scrollEntity = Entity.Find(scrollEntityId);
                            uint scrollAnimId = scrollEntity.Drawable.AnimationID;
                            // Plays the scroll animation in reverse over 0.5 × 0.65 = 0.325 s,
                            // rolling the scroll back up.
                            aq.QFunc(() => {
                                if (AnnectoGame.TheGame.Graphics.AllAnimations.ContainsKey(scrollAnimId) == true)
                                {
                                    Animation animation = AnnectoGame.TheGame.Graphics.AllAnimations[scrollAnimId];
                                    animation.PlayDuration = SCROLL_ANIM_TIME * 0.65;
                                    animation.Direction = Animation.PlayDirection.Reverse;
                                }
                            });
                            // The scroll fade is queued with 0.325, matching the rewind length,
                            // and lasts 0.25 s.
                            aq.QAction(scrollEntityId, new FadeAlpha(0.0f), SCROLL_ANIM_TIME * 0.65, TEXT_FADE_TIME);
                            aq.QSync();
                            // The scroll entity is killed only after another sync. The skip and
                            // scroll ids are not cleared here; the next step overwrites them.
                            aq.QKill(scrollEntityId);
                            aq.QSync();

                            // Cleared so no later code treats the killed text entity as current.
                            textEntityId = Entity.Invalid;
                        }
                        else
                        {
                            // first step is beginning
                            if (OnInit != null)
                                OnInit(gameTime, inGameState, aq);
                        }

                        // An aborted plan jumps to Steps.Length, so InProgress is false and no
                        // further step is built.
                        if (Aborted == true)
                        {
                            m_CurrentStepIndex = Steps.Length;
                        }
                        else
                        {
                            m_CurrentStepIndex++;
                        }

                        if (InProgress() == true)
                        {
                            // new step is beginning
                            LessonStep step = Steps[m_CurrentStepIndex];
                            // Runs immediately, before anything queued below, so board changes and
                            // event hooks are in place before the step's text appears.
                            if (step.PreStep != null)
                            {
                                step.PreStep(inGameState);
                            }

                            // Everything queued after this waits Delay seconds first. The entities
                            // below are created right away but stay at alpha 0 until their fades
                            // run.
                            aq.QWait(0.0f, step.Delay);

                            if (step.HasArrow == true)
                            {
                                // Created now at alpha 0. Its ZOrder of 0.15 sits between the
                                // scroll (0.14) and the text (0.16).
                                Entity arrowEntity = Entity.Create();
                                arrowEntity.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                                arrowEntity.Drawable.IsDiffuseMapped = true;
                                arrowEntity.Drawable.IsGlowMapped = false;
                                arrowEntity.Drawable.IsLit = false;
                                arrowEntity.Drawable.IsNormalMapped = false;
                                arrowEntity.Drawable.EmitGodRays = false;
                                arrowEntity.Drawable.DiffuseMapName = "Textures/Misc/arrow";
                                arrowEntity.Drawable.Alpha = 0;
                                arrowEntity.Drawable.ZOrder = 0.15f;
                                arrowEntityId = arrowEntity.Id;
                                arrowEntity.Position = step.ArrowPosition;
                                // Atan2 turns the direction into an angle. For core step 7 the
                                // arrow at BLOCK_SCALE·(-3,-4) points toward BLOCK_SCALE·(-2,-4),
                                // giving direction (BLOCK_SCALE, 0) and rotation 0 when
                                // BLOCK_SCALE is positive.
                                Vector2 arrowDir = step.ArrowTarget - step.ArrowPosition;
                                arrowEntity.Rotation = (float)Math.Atan2(arrowDir.Y, arrowDir.X);
                                // The arrow fade-in is synced on its own, so the text group is
                                // queued after it.
                                aq.QAction(arrowEntity, new FadeAlpha(1.0f), 0.0, ARROW_FADE_TIME * 0.5);
                                aq.QSync();
                            }

                            // Text entity for the step's texture, created at alpha 0 with
                            // TEXT_SCALE.
                            Entity textEntity = Entity.Create();
                            textEntity.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                            textEntity.Drawable.IsDiffuseMapped = true;
                            textEntity.Drawable.IsGlowMapped = false;
                            textEntity.Drawable.IsLit = false;
                            textEntity.Drawable.EmitGodRays = false;
                            textEntity.Drawable.DiffuseMapName = step.TextTextureName;
                            textEntity.Drawable.Alpha = 0;
                            textEntity.Drawable.ZOrder = 0.16f;
                            textEntityId = textEntity.Id;
                            textEntity.Position = step.TextPosition;
                            textEntity.Scale = TEXT_SCALE;

                            // The skip badge is placed at SKIP_OFFSET from the text and only for
                            // skippable steps.
                            if (step.AllowSkip == true)
                            {
                                Entity skipEntity = Entity.Create();
                                skipEntity.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                                skipEntity.Drawable.IsDiffuseMapped = true;
                                skipEntity.Drawable.IsGlowMapped = false;
                                skipEntity.Drawable.IsLit = false;
                                skipEntity.Drawable.EmitGodRays = false;
                                skipEntity.Drawable.DiffuseMapName = "Textures/Tutorial/tutorial_skip";
                                skipEntity.Drawable.Alpha = 0;
                                skipEntity.Drawable.ZOrder = 0.16f;
                                skipEntityId = skipEntity.Id;
                                skipEntity.Position = step.TextPosition + SKIP_OFFSET;
                                skipEntity.Scale = SKIP_SCALE;
                            }
                            else
                            {
                                // Set to Invalid for non-skippable steps so the id does not point
                                // at an earlier step's badge.
                                skipEntityId = Entity.Invalid;
                            }

                            // Every step gets its own scroll entity and creates a new animation
                            // for it. The drawable refers to that animation by id.
                            Entity scrollEntity = Entity.Create();
                            scrollEntity.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                            scrollEntity.Drawable.IsGlowMapped = false;
                            scrollEntity.Drawable.IsLit = false;
                            scrollEntity.Drawable.IsNormalMapped = false;
                            scrollEntity.Drawable.EmitGodRays = false;
                            scrollEntity.Drawable.ZOrder = 0.14f;
                            scrollEntity.Drawable.Alpha = 0;
                            uint scrollAnimId = AnnectoGame.TheGame.Graphics.CreateAnimation("Textures/Animations/scroll", 6, 5, 30, SCROLL_ANIM_TIME);
                            scrollEntity.Drawable.AnimationID = scrollAnimId;
                            scrollEntityId = scrollEntity.Id;
                            scrollEntity.Position = step.TextPosition + SCROLL_OFFSET;
                            // Scale computed from a 408x240 texel size, in the same way as the
                            // other HUD elements.
                            scrollEntity.Scale = Gameplay.ComputeScaleFromTexelSize(408, 240);
                            // The scroll animation starts paused on its first frame and holds its
                            // last frame (LoopStyle.Finish). A queued action unpauses it once its
                            // fade-in has started.
                            Animation animation = AnnectoGame.TheGame.Graphics.AllAnimations[scrollAnimId];
                            animation.Looping = Animation.LoopStyle.Finish;
                            animation.Paused = true;
                            scrollEntity.Drawable.HackSetPreScaleForAnimation(animation);

                            // The whoosh is queued with 0.0 so it plays as the scroll starts to
                            // appear.
                            aq.QFunc(() => {
                                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/Whoosh");
                            }, 0.0);

                            // The text, and the skip badge below, are queued with 0.5, the scroll
                            // animation's length. The scroll fade is queued with 0.0.
                            aq.QAction(textEntity, new FadeAlpha(1.0f), SCROLL_ANIM_TIME * 1.0, TEXT_FADE_TIME);
                            if (step.AllowSkip == true)
                            {
                                aq.QAction(skipEntityId, new FadeAlpha(1.0f), SCROLL_ANIM_TIME * 1.0, TEXT_FADE_TIME);
                            }
                            aq.QAction(scrollEntity, new FadeAlpha(1.0f), 0.0, TEXT_FADE_TIME);
                            // Unpauses the scroll animation that was created paused above.
                            aq.QFunc(() => {
                                Animation anim = AnnectoGame.TheGame.Graphics.AllAnimations[scrollAnimId];
                                if (anim != null)
                                    anim.Paused = false;
                            });
                            aq.QSync();

                            // The step's timer restarts here, once its delay and fade-in are
                            // queued rather than after they finish. For example, a Misc_WaitShort
                            // step with no delay can end 5 s after this point, provided its queue
                            // has drained.
                            m_TimeSinceThisStepStarted = new TimeSpan(0);
                        }
                    }

                    // Runs every frame for an arrow step, including the frame the step began.
                    if (InProgress() == true && m_CurrentStepIndex != -1)
                    {
                        LessonStep currentStep = Steps[m_CurrentStepIndex];
                        if (currentStep.HasArrow == true)
                        {
                            // ArrowTarget is read live, so the arrow turns to follow a moving
                            // target entity.
                            Vector2 arrowDir = currentStep.ArrowTarget - currentStep.ArrowPosition;
                            arrowDir.Normalize();
                            // The offset is 0.2·sin(3t), between -0.2 and +0.2 units, which
                            // repeats every 2π/3 ≈ 2.09 s.
                            float arrowOffset = 0.2f * (float)Math.Sin(m_TimeSinceThisStepStarted.TotalSeconds * 3);
                            Entity arrowEntity = Entity.Find(arrowEntityId);
                            // Skipped when Find returns null, for example when the id is
                            // Entity.Invalid.
                            if (arrowEntity != null)
                            {
                                arrowEntity.Position = currentStep.ArrowPosition + arrowOffset * arrowDir;
                                arrowEntity.Rotation = (float)Math.Atan2(arrowDir.Y, arrowDir.X);
                            }
                        }
                    }
                }
            }
            #endregion
        }

        #endregion
        //--------------------------------------------------------------------
        #region data

        LessonPlan[] m_Lessons;
        /// <summary>
        /// Index into m_Lessons, or -1 while no lesson is running.
        /// </summary>
        int m_ActiveLesson;
        /// <summary>
        /// Ids of the current step's HUD entities, or Entity.Invalid. LessonPlan.Update updates
        /// them by ref, and ShutDown kills them.
        /// </summary>
        uint m_TextEntityId;
        uint m_SkipEntityId;
        uint m_ScrollEntityId;
        uint m_ArrowEntityId;

        /// <summary>
        /// A single queue serves every lesson; LessonPlan.Update replaces it at each step change.
        /// </summary>
        ActionQueue m_TutorialActions;

        /// <summary>
        /// Counters raised by the event handlers while the matching Core step's PreStep
        /// subscription is in place. Only Init resets them.
        /// </summary>
        int m_RotateCount;
        int m_MoveCount;
        int m_DoubleTapCount;
        /// <summary>
        /// Cleared in each cycle step's PreStep, then set by OnExpectedCycle when a cycle is
        /// awarded to the primary player.
        /// </summary>
        bool m_CycleDetected;
        /// <summary>
        /// Set by the spell and curse handlers. Update clears both at the end of every frame.
        /// </summary>
        bool m_SpellAcquired;
        bool m_CurseAdded;
        /// <summary>
        /// Index of the curse lesson in m_Lessons. It must match that array's order in Init.
        /// </summary>
        int m_CurseLessonIndex;

        /// <summary>
        /// Loaded in Init and used by core step 7 to rebuild the board.
        /// </summary>
        BoardDescription m_BoardBigCycle;
        #endregion

        //--------------------------------------------------------------------
        #region props
        
        internal SpellDefinition TutorialSpell { get; private set; }

        /// <summary>
        /// Returns null while no lesson is running.
        /// </summary>
        internal LessonPlan ActiveLesson
        {
            get
            {
                if (m_ActiveLesson != -1)
                    return m_Lessons[m_ActiveLesson];
                else
                    return null;
            }
        }
        #endregion
        
        //--------------------------------------------------------------------
        #region methods

        public void Init(InGame inGameState)
        {
            // Must run before Update. It resets all state and also subscribes to the primary
            // player's OnAcquireSpell and to Curse.OnAdd.
            m_TextEntityId = Entity.Invalid;
            m_SkipEntityId = Entity.Invalid;
            m_ArrowEntityId = Entity.Invalid;
            m_ScrollEntityId = Entity.Invalid;
            m_RotateCount = 0;
            m_MoveCount = 0;
            m_DoubleTapCount = 0;
            m_CycleDetected = false;
            m_SpellAcquired = false;
            m_CurseAdded = false;
            m_TutorialActions = new ActionQueue();

            // The board for the large-cycle step is loaded once here, timed by the profiler.
            using (new DaldeDex.Profiler.TimedBlock("loading tutorial_bigcycle"))
            {
                m_BoardBigCycle = AnnectoGame.TheGame.Content.Load<BoardDescription>("Boards/tutorial_bigcycle");
            }

            //--------------------------------
            // Core gameplay lesson

            Vector2 panelCenter = (inGameState.Players[Gameplay.PrimaryPlayerIndex].StatusPanelCenter + new Vector2(0.5f, -2.0f));
            // Core lesson: steps 0–3 and 7 wait for player actions, while the skippable steps wait
            // a fixed reading time.
            LessonPlan coreLesson = new LessonPlan("Core Gameplay");
            coreLesson.Steps = new LessonStep[]
            {
                new LessonStep("Textures/Tutorial/tutorial_step_0", Gameplay.BLOCK_SCALE * new Vector2(-2.5f, -3.5f), Core_IsMoveAroundComplete, Core_PreMoveAround, Core_PostMoveAround, false),
                new LessonStep("Textures/Tutorial/tutorial_step_1", Gameplay.BLOCK_SCALE * new Vector2(0f, 4.5f), Core_IsRotateBlocksComplete, Core_PreRotateBlocks, Core_PostRotateBlocks, false),
                new LessonStep("Textures/Tutorial/tutorial_step_2", Gameplay.BLOCK_SCALE * new Vector2(4.5f, 0f), Core_IsDoubleTapComplete, Core_PreDoubleTap, Core_PostDoubleTap, false),
                new LessonStep("Textures/Tutorial/tutorial_step_3", Gameplay.BLOCK_SCALE * new Vector2(-2.5f, -3.0f), Core_IsCompleteSmallCycleComplete, Core_PreCompleteSmallCycle, Core_PostCompleteSmallCycle, new Vector2(-0.65384614f, 0f), Vector2.Zero, false),
                new LessonStep("Textures/Tutorial/tutorial_step_4", Vector2.Zero, Misc_WaitShort, null, null, true),
                new LessonStep("Textures/Tutorial/tutorial_step_5", panelCenter + 3 * Vector2.UnitX, Misc_WaitShort, null, null, panelCenter - Vector2.UnitY, panelCenter, true),
                new LessonStep("Textures/Tutorial/tutorial_step_6", Vector2.Zero, Misc_WaitShort, null, null, true),
                new LessonStep("Textures/Tutorial/tutorial_step_7", new Vector2(-5.0f, 0f), Core_IsCompleteLargeCycleComplete, Core_PreCompleteLargeCycle, Core_PostCompleteLargeCycle, Gameplay.BLOCK_SCALE * new Vector2(-3, -4), Gameplay.BLOCK_SCALE * new Vector2(-2, -4), false),
                new LessonStep("Textures/Tutorial/tutorial_step_8", Vector2.Zero, Misc_WaitLong, null, null, true),
                new LessonStep("Textures/Tutorial/tutorial_step_9", Vector2.Zero, Misc_WaitShort, null, null, true),
                new LessonStep("Textures/Tutorial/tutorial_step_10", LevelUi.PROGRESS_POSITION + new Vector2(1, -2.5f), Misc_WaitLong, null, null, LevelUi.PROGRESS_POSITION + new Vector2(0.5f, -0.5f), LevelUi.PROGRESS_POSITION, true),
                new LessonStep("Textures/Tutorial/tutorial_step_11", new Vector2(0f, -2.0f), Misc_WaitShort, Core_PreTimeRunningOut, null, LevelUi.TIMER_POSITION + new Vector2(-1.5f, 0.75f), LevelUi.TIMER_POSITION + new Vector2(0f, 0.75f), true),
                new LessonStep("Textures/Tutorial/tutorial_step_12", new Vector2(0f, 0f), Misc_WaitShort, null, null, true),
            };
            // Steps 3 and 7 rebuild the board in their PreStep, and their text appears only after
            // the 6.5 s Delay.
            coreLesson.Steps[3].Delay = 6.5;
            coreLesson.Steps[7].Delay = 6.5;
            // Fires once the level has been active for more than 4.5 s.
            coreLesson.TriggerPredicate = (GameTime gt, InGame ig) =>
            {
                return ig.TotalActiveTime.TotalSeconds > 4.5;
            };
            // Acquires a pause on LevelUi as the lesson starts. Step 11's PreStep,
            // Core_PreTimeRunningOut, releases it.
            coreLesson.OnInit = (gt, ig, aq) =>
            {
                ig.LevelUi.AcquirePause();
            };


            //--------------------------------
            // Spell lesson

            Vector2 pCenter = inGameState.Players[Gameplay.PrimaryPlayerIndex].StatusPanelSpellPicCenter;
            // Position from the pixel values 400, 300 and -300, converted with PixelsToOurUnits.
            // The spells steps place their text and arrows around it.
            float cycleCenterX = Gameplay.PixelsToOurUnits(40 * 10.0f);
            float cycleCenterYTop = Gameplay.PixelsToOurUnits(40 * 7.5f);
            float cycleCenterYBottom = Gameplay.PixelsToOurUnits(-40 * 7.5f);
            LessonPlan spellsLesson = new LessonPlan("Spells");
            // Step 1 ends only once the spellbook is open. Step 4's PostStep pops back to InGame.
            // For steps 0 and 5, multiplying by StatusPanelSignX puts the arrow on the correct
            // side of the player's panel.
            spellsLesson.Steps = new LessonStep[]
            {
                new LessonStep("Textures/Tutorial/lesson_spells_0", pCenter + new Vector2(3, -2), Misc_WaitLong, null, null, pCenter + new Vector2(2, 0) * inGameState.Players[Gameplay.PrimaryPlayerIndex].StatusPanelSignX, pCenter, true),
                new LessonStep("Textures/Tutorial/lesson_spells_1", Vector2.Zero, Spells_IsSpellbookOpened, null, Spells_PostSpellbookOpened, false),
                new LessonStep("Textures/Tutorial/lesson_spells_2", new Vector2(cycleCenterX, cycleCenterYTop) + Gameplay.ComputeOurOffsetFromPixelOffset(-350, -300), Misc_WaitLong, null, null, new Vector2(cycleCenterX, cycleCenterYTop) + Gameplay.ComputeOurOffsetFromPixelOffset(0, -150), new Vector2(cycleCenterX, cycleCenterYTop) + Gameplay.ComputeOurOffsetFromPixelOffset(-125, -125), true),
                new LessonStep("Textures/Tutorial/lesson_spells_3", new Vector2(cycleCenterX, cycleCenterYTop) + Gameplay.ComputeOurOffsetFromPixelOffset(-350, -150), Misc_WaitLong, null, null, new Vector2(cycleCenterX, cycleCenterYBottom) + Gameplay.ComputeOurOffsetFromPixelOffset(-25, 300), new Vector2(cycleCenterX, cycleCenterYBottom) + Gameplay.ComputeOurOffsetFromPixelOffset(-100, 275), true),
                new LessonStep("Textures/Tutorial/lesson_spells_4", new Vector2(cycleCenterX * 0.5f, (cycleCenterYTop + cycleCenterYBottom) * 0.5f - TEXT_SCALE.Y * 0.5f), Misc_WaitReallyLong, null, Spells_PostCyclesLikeThese, new Vector2(cycleCenterX, cycleCenterYTop) + Gameplay.ComputeOurOffsetFromPixelOffset(-50, -200), new Vector2(cycleCenterX, cycleCenterYTop) + Gameplay.ComputeOurOffsetFromPixelOffset(-200, -200), true),
                new LessonStep("Textures/Tutorial/lesson_spells_press_y", pCenter + new Vector2(3, -2), Misc_WaitLong, null, null, pCenter + new Vector2(2, 0) * inGameState.Players[Gameplay.PrimaryPlayerIndex].StatusPanelSignX, pCenter, true),
                new LessonStep("Textures/Tutorial/lesson_spells_5", Vector2.Zero, Misc_WaitLong, null, null, true),
            };
            // The first step waits 1.5 s before appearing.
            spellsLesson.Steps[0].Delay = 1.5;
            spellsLesson.TriggerPredicate = Spellcasting_Trigger;
            // Spellcasting_Trigger removes this subscription when it fires, so only the first
            // acquisition seen by a trigger check starts the lesson.
            inGameState.Players[Gameplay.PrimaryPlayerIndex].OnAcquireSpell += new Action<SpellDefinition>(OnSpellAcquired);


            //--------------------------------
            // Lesson on a curse
            LessonPlan curseLesson = new LessonPlan("Curses");
            // Step 0's arrow rest point, target entity and text position are placeholders;
            // OnCurseAdded overwrites them before the lesson can trigger.
            curseLesson.Steps = new LessonStep[]
            {
                new LessonStep("Textures/Tutorial/lesson_curse_general_0", new Vector2(3, -2), Misc_WaitLong, null, null, new Vector2(2, 0), Vector2.Zero, true),
                new LessonStep("Textures/Tutorial/lesson_curse_general_1", new Vector2(3, -2), Misc_WaitLong, null, null, true),
                new LessonStep("Textures/Tutorial/lesson_refer_spellbook", Vector2.Zero, Misc_WaitLong, null, null, true),
            };
            // The curse text waits 3 s before appearing.
            curseLesson.Steps[0].Delay = 3;
            curseLesson.TriggerPredicate = Curses_Trigger;
            // Subscribed through the type name; ShutDown removes it.
            Curse.OnAdd += new Action<Curse>(OnCurseAdded);

            // This order sets trigger priority in Update, since the first lesson that triggers
            // wins, and it must match m_CurseLessonIndex.
            m_Lessons = new LessonPlan[]
            {
                coreLesson,
                spellsLesson,
                curseLesson,
            };
            m_CurseLessonIndex = 2;

            // map in game data for lesson saving
            foreach (LessonPlan lesson in m_Lessons)
            {
                // Linear search by Name. The first matching saved entry becomes the plan's
                // LocalDataIndex.
                for (int i = 0; i < LocalData.Data.Lessons.Length; i++)
                {
                    if (LocalData.Data.Lessons[i].Name == lesson.Name)
                    {
                        lesson.LocalDataIndex = i;
                        break;
                    }
                }
            }
            // No lesson runs until a trigger fires in Update.
            m_ActiveLesson = -1;
        }

        void OnPlayerCursorMove()
        {
            m_MoveCount++;
        }

        void OnPlayerBlockRotate()
        {
            m_RotateCount++;
        }

        /// <summary>
        /// Counts only the primary player's double rotations.
        /// </summary>
        void OnDoubleRotate(int playerIndex)
        {
            if (playerIndex == Gameplay.PrimaryPlayerIndex)
                m_DoubleTapCount++;
        }

        /// <summary>
        /// Records only cycles awarded to the primary player.
        /// </summary>
        void OnExpectedCycle(int playerIndex)
        {
            if (playerIndex == Gameplay.PrimaryPlayerIndex)
                m_CycleDetected = true;
        }

        void OnSpellCast()
        {
        }

        /// <summary>
        /// Update clears the flag at the end of the frame, but TutorialSpell stays set until the
        /// spellbook step ends.
        /// </summary>
        void OnSpellAcquired(SpellDefinition spellDef)
        {
            m_SpellAcquired = true;
            TutorialSpell = spellDef;
        }

        /// <summary>
        /// Ignores shielded curses and curses added while the curse lesson is running, so the
        /// running lesson's arrow setup stays the same.
        /// </summary>
        void OnCurseAdded(Curse curse)
        {
            if (curse is Annecto.CursedBlocks.Shielded || m_ActiveLesson == m_CurseLessonIndex)
                return;

            m_CurseAdded = true;

            // Once this is set, step 0 follows the curse overlay. If the overlay entity disappears
            // during the lesson, the lesson aborts, is reset, and can trigger again on a later
            // curse.
            m_Lessons[m_CurseLessonIndex].Steps[0].ArrowTargetEntityId = curse.OverlayEntity.Id;

            Vector2 blockPos = curse.BlockEntity.Position;
            // This is the block's centre, half a block along each axis (BLOCK_SCALE units per
            // block). Text goes 5 units across, on the opposite side of the board from the block;
            // for example, centre x = 1.2 gives text x = -5.
            Vector2 blockCenter = blockPos + Vector2.One * 0.5f * Gameplay.BLOCK_SCALE;
            // When the centre's x is exactly 0, Math.Sign gives 0 and the text goes to x = 0.
            float offsetX = -5 * Math.Sign(blockCenter.X);
            // This point becomes the step's TextPosition, at x = ±5 and y = 0.
            Vector2 arrowPos = new Vector2(offsetX, 0);
            // Unit direction from the block toward the text position.
            Vector2 dir = arrowPos - blockPos;
            dir.Normalize();
            // A point 1.5 blocks from blockPos toward the text. It becomes the arrow's rest point,
            // while ArrowTarget follows the overlay entity.
            Vector2 arrowTarget = blockPos + 1.5f * Gameplay.BLOCK_SCALE * dir;
            m_Lessons[m_CurseLessonIndex].Steps[0].ArrowPosition = arrowTarget;
            m_Lessons[m_CurseLessonIndex].Steps[0].TextPosition = arrowPos;
        }

        bool Misc_WaitShort(TimeSpan elapsedStepTime, InGame inGameState)
        {
            return elapsedStepTime.TotalSeconds >= SHORT_READING_TIME;
        }

        bool Misc_WaitLong(TimeSpan elapsedStepTime, InGame inGameState)
        {
            return elapsedStepTime.TotalSeconds >= LONG_READING_TIME;
        }

        /// <summary>
        /// A fixed 20 s, used by spells step 4.
        /// </summary>
        bool Misc_WaitReallyLong(TimeSpan elapsedStepTime, InGame inGameState)
        {
            return elapsedStepTime.TotalSeconds >= 20;
        }

        /// <summary>
        /// True only in a frame where OnCurseAdded set the flag, since Update clears it at the end
        /// of each frame.
        /// </summary>
        bool Curses_Trigger(GameTime gameTime, InGame inGameState)
        {
            if (m_CurseAdded == false)
                return false;
            return true;
        }

        bool CurseOfFrost_Trigger(GameTime gameTime, InGame inGameState)
        {
            return false;   // override this lesson to disable
        }

        bool CurseOfFrost_Wait(TimeSpan elapsedStepTime, InGame inGameState)
        {
            if (elapsedStepTime.TotalSeconds >= LONG_READING_TIME)
                return true;
            else
                return false;
        }

        /// <summary>
        /// When it fires, it removes the OnAcquireSpell handler added in Init.
        /// </summary>
        bool Spellcasting_Trigger(GameTime gameTime, InGame inGameState)
        {
            if (m_SpellAcquired == true)
            {
                inGameState.Players[Gameplay.PrimaryPlayerIndex].OnAcquireSpell -= new Action<SpellDefinition>(OnSpellAcquired);
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Needs both a spell seen by OnSpellAcquired and the Spellbook as the active game state.
        /// </summary>
        bool Spells_IsSpellbookOpened(TimeSpan elapsedStepTime, InGame inGameState)
        {
            return TutorialSpell != null && DaldeDex.GameState.Active() is Spellbook;
        }

        /// <summary>
        /// Clearing TutorialSpell keeps a later spellbook opening from satisfying this step again.
        /// </summary>
        void Spells_PostSpellbookOpened(InGame inGameState)
        {
            TutorialSpell = null;
        }

        /// <summary>
        /// Returns to InGame, closing any states above it such as the spellbook. This also runs
        /// when the step is skipped.
        /// </summary>
        void Spells_PostCyclesLikeThese(InGame inGameState)
        {
            GameState.PopTo<InGame>();
        }

        void Core_PreMoveAround(InGame inGameState)
        {
            // Paired with the removal in Core_PostMoveAround. Delegates that wrap the same method
            // on the same instance compare equal, so -= with a new delegate removes it.
            inGameState.Players[Gameplay.PrimaryPlayerIndex].OnCursorMove += new System.Action(OnPlayerCursorMove);
        }

        /// <summary>
        /// The step ends after 10 cursor moves counted since Init.
        /// </summary>
        bool Core_IsMoveAroundComplete(TimeSpan elapsedStepTime, InGame inGameState)
        {
            if (m_MoveCount >= 10)
                return true;
            else
                return false;
        }

        void Core_PostMoveAround(InGame inGameState)
        {
            inGameState.Players[Gameplay.PrimaryPlayerIndex].OnCursorMove -= new System.Action(OnPlayerCursorMove);
        }

        void Core_PreRotateBlocks(InGame inGameState)
        {
            inGameState.Players[Gameplay.PrimaryPlayerIndex].OnBlockRotate += new System.Action(OnPlayerBlockRotate);
        }

        /// <summary>
        /// The step ends after 3 block rotations.
        /// </summary>
        bool Core_IsRotateBlocksComplete(TimeSpan elapsedStepTime, InGame inGameState)
        {
            if (m_RotateCount >= 3)
                return true;
            else
                return false;
        }

        void Core_PostRotateBlocks(InGame inGameState)
        {
            inGameState.Players[Gameplay.PrimaryPlayerIndex].OnBlockRotate -= new System.Action(OnPlayerBlockRotate);
        }

        void Core_PreDoubleTap(InGame inGameState)
        {
            inGameState.OnDoubleRotate += new Action<Int32>(OnDoubleRotate);
        }

        /// <summary>
        /// The step ends after 2 double rotations by the primary player.
        /// </summary>
        bool Core_IsDoubleTapComplete(TimeSpan elapsedStepTime, InGame inGameState)
        {
            if (m_DoubleTapCount >= 2)
                return true;
            else
                return false;
        }

        void Core_PostDoubleTap(InGame inGameState)
        {
            inGameState.OnDoubleRotate -= new Action<Int32>(OnDoubleRotate);
        }

        void Core_PreCompleteSmallCycle(InGame inGameState)
        {
            // Four DiagonalTwo blocks are preset as a 2x2 group at grid (0..1, 0..1). They start
            // at row 8 and are handed to the board, which places them at those cells.
            Entity blockA = Entity.Create();
            // Each block's world position is computed from its starting grid cell at row 8.
            blockA.Attach(new Block(Block.EdgeType.DiagonalTwo, Block.Direction.Left));
            blockA.Block.GridPosition = new Coord(1, 8);
            blockA.Position = Gameplay.BlockToWorld(blockA.Block.GridPosition);
            Entity blockB = Entity.Create();
            blockB.Attach(new Block(Block.EdgeType.DiagonalTwo, Block.Direction.Up));
            blockB.Block.GridPosition = new Coord(1, 8);
            blockB.Position = Gameplay.BlockToWorld(blockB.Block.GridPosition);
            Entity blockC = Entity.Create();
            blockC.Attach(new Block(Block.EdgeType.DiagonalTwo, Block.Direction.Right));
            blockC.Block.GridPosition = new Coord(0, 8);
            blockC.Position = Gameplay.BlockToWorld(blockC.Block.GridPosition);
            Entity blockD = Entity.Create();
            blockD.Attach(new Block(Block.EdgeType.DiagonalTwo, Block.Direction.Left));
            blockD.Block.GridPosition = new Coord(0, 8);
            blockD.Position = Gameplay.BlockToWorld(blockD.Block.GridPosition);

            // Target cells: A (Left) at (1,0), B (Up) at (1,1), C (Right) at (0,1) and D (Left) at
            // (0,0).
            KeyValuePair<Coord, InGame.PreSpawnedBlock>[] partialDesc = new KeyValuePair<Coord, InGame.PreSpawnedBlock>[]
            {
                new KeyValuePair<Coord,InGame.PreSpawnedBlock>(new Coord(1, 0), new InGame.PreSpawnedBlock(blockA.Id)),
                new KeyValuePair<Coord,InGame.PreSpawnedBlock>(new Coord(1, 1), new InGame.PreSpawnedBlock(blockB.Id)),
                new KeyValuePair<Coord,InGame.PreSpawnedBlock>(new Coord(0, 1), new InGame.PreSpawnedBlock(blockC.Id)),
                new KeyValuePair<Coord,InGame.PreSpawnedBlock>(new Coord(0, 0), new InGame.PreSpawnedBlock(blockD.Id)),
            };

            // Hands the preset blocks to the board.
            inGameState.ReplaceWithPartialRandomBoard(partialDesc);
            // Cleared before subscribing, so cycles completed earlier do not count for this step.
            m_CycleDetected = false;

            // Removed again in Core_PostCompleteSmallCycle.
            inGameState.OnCycleAwarded += OnExpectedCycle;
        }

        bool Core_IsCompleteSmallCycleComplete(TimeSpan elapsedStepTime, InGame inGameState)
        {
            if (m_CycleDetected == true)
                return true;
            else
                return false;
        }

        void Core_PostCompleteSmallCycle(InGame inGameState)
        {
            inGameState.OnCycleAwarded -= new Action<Int32>(OnExpectedCycle);
        }

        void Core_PreCompleteLargeCycle(InGame inGameState)
        {
            // Builds the board from the loaded tutorial_bigcycle description.
            ReplaceWithPartiallyDescribedBoard(inGameState, m_BoardBigCycle);
            // Cleared again so the small-cycle step's result does not carry over.
            m_CycleDetected = false;

            inGameState.OnCycleAwarded += OnExpectedCycle;
        }

        /// <summary>
        /// Spawns one block per description entry at column X, row 8, with its target cell at (X,
        /// Y). Type and Orient are cast directly to the Block enums. An empty Blocks array passes
        /// an empty description.
        /// </summary>
        static void ReplaceWithPartiallyDescribedBoard(InGame inGameState, BoardDescription desc)
        {
            KeyValuePair<Coord, InGame.PreSpawnedBlock>[] partialDesc = new KeyValuePair<Coord, InGame.PreSpawnedBlock>[desc.Blocks.Length];
            for (int i = 0; i < partialDesc.Length; i++)
            {
                BoardDescription.Block blockDesc = desc.Blocks[i];
                Entity block = Entity.Create();
                block.Attach(new Block((Block.EdgeType)blockDesc.Type, (Block.Direction)blockDesc.Orient));
                block.Block.GridPosition = new Coord(blockDesc.X, 8);
                block.Position = Gameplay.BlockToWorld(block.Block.GridPosition);

                KeyValuePair<Coord, InGame.PreSpawnedBlock> pair = new KeyValuePair<Coord, InGame.PreSpawnedBlock>(
                    new Coord(blockDesc.X, blockDesc.Y), new InGame.PreSpawnedBlock(block.Id));
                partialDesc[i] = pair;
            }

            inGameState.ReplaceWithPartialRandomBoard(partialDesc);
        }

        bool Core_IsCompleteLargeCycleComplete(TimeSpan elapsedStepTime, InGame inGameState)
        {
            if (m_CycleDetected == true)
                return true;
            else
                return false;
        }

        void Core_PostCompleteLargeCycle(InGame inGameState)
        {
            inGameState.OnCycleAwarded -= new Action<Int32>(OnExpectedCycle);
        }

        /// <summary>
        /// Step 11's PreStep releases the pause acquired in the core lesson's OnInit.
        /// </summary>
        void Core_PreTimeRunningOut(InGame inGameState)
        {
            inGameState.LevelUi.ReleasePause();
        }

        /// <summary>
        /// Either advances the active lesson or looks for one to start, never both in the same
        /// frame.
        /// </summary>
        public void Update(GameTime gameTime, InGame inGameState)
        {
            using (new DaldeDex.Profiler.TimedBlock("Tutorial.Update"))
            {
                if (m_ActiveLesson != -1)
                {
                    // a lesson was in progress before this new 'now'
                    LessonPlan lesson = m_Lessons[m_ActiveLesson];
                    // The ref arguments let the plan swap the queue and entity ids, and these
                    // fields keep them for the next frame and for ShutDown.
                    lesson.Update(gameTime, inGameState, ref m_TutorialActions, ref m_ArrowEntityId, ref m_TextEntityId, ref m_ScrollEntityId, ref m_SkipEntityId);
                    if (lesson.InProgress() == false)
                    {
                        // A completed lesson is saved as Disabled. An aborted lesson is reset and
                        // can trigger again.
                        if (lesson.Aborted == false)
                        {
                            // sign the lesson off as complete so that it never appears again
                            LocalData.Data.Lessons[lesson.LocalDataIndex].State = LocalData.TutorialState.Disabled;
                            LocalData.Save();
                        }
                        else
                        {
                            lesson.Reset();
                        }
                        m_ActiveLesson = -1;
                    }
                }
                else
                {
                    // no lesson in progress - see if one was initiated
                    for (int i = 0; i < m_Lessons.Length; i++)
                    {
                        LessonPlan lesson = m_Lessons[i];
                        // Assumes Init has mapped LocalDataIndex for this lesson.
                        LocalData.TutorialLesson ld = LocalData.Data.Lessons[lesson.LocalDataIndex];

                        // Disabled lessons are never polled, so their triggers are not evaluated.
                        if (ld.State == LocalData.TutorialState.Disabled)
                            continue;

                        // Lessons are checked in array order, and the first one that triggers
                        // starts and ends the search.
                        if (lesson.TriggerPredicate(gameTime, inGameState) == true)
                        {
                            // initiate a new lesson
                            m_ActiveLesson = i;
                            // A lesson marked Replay is saved as Disabled as soon as it starts, so
                            // it will not trigger again even if this run is aborted.
                            if (ld.State == LocalData.TutorialState.Replay)
                            {
                                LocalData.Data.Lessons[lesson.LocalDataIndex].State = LocalData.TutorialState.Disabled;
                                LocalData.Save();
                            }
                            break;
                        }
                    }
                }

                // These event flags are cleared every frame, after the lesson update and trigger
                // checks. A curse or spell reported by a handler therefore counts only during the
                // frame that reports it, and a flag raised while no trigger is watching is
                // discarded. The cycle flag is cleared instead when a cycle step begins, so a cycle
                // closed while the step's text is still fading in is not lost.
                m_CurseAdded = false;
                m_SpellAcquired = false;
            }
        }

        /// <summary>
        /// Removes the static Curse.OnAdd handler, aborts the queued tutorial actions and kills the
        /// HUD entities of the current step.
        /// </summary>
        public void ShutDown()
        {
            Curse.OnAdd -= new Action<Curse>(OnCurseAdded);
            // Aborted before the kills, so no queued action runs against entities being killed
            // here.
            m_TutorialActions.Abort();
            Entity.Kill(m_TextEntityId);
            Entity.Kill(m_SkipEntityId);
            Entity.Kill(m_ArrowEntityId);
            Entity.Kill(m_ScrollEntityId);
        }
        #endregion
    }
}
