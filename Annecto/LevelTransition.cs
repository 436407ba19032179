/*
 * Plays the between-levels sequence over the in-game state: a scroll image drops in and later
 * rises out, a full-screen black overlay fades in and out, five particle effects fire across the
 * width, and per-level stats appear as paired key and value text. Fire queues its steps on one
 * shared action queue, with scroll and text timings as fractions of the duration T. Update
 * advances that queue only while the sequence is awake. Sleep and Wake fade the scroll and text
 * through the gameplay UI queue using the stored ids, and Abort drops pending steps and those ids.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using Effect = DaldeDex.Graphics.Particles.Effect;
using DaldeDex.Graphics.Particles;

using ActionFunc = System.Action;
using Color = Microsoft.Xna.Framework.Color;
using Profiler = DaldeDex.Profiler;
using StringBuilder = System.Text.StringBuilder;

#endregion

namespace Annecto
{
    static class LevelTransition
    {
        /// <summary>
        /// Shared queue holding the transition's timed steps; Update drives it and Abort clears it.
        /// </summary>
        static ActionQueue m_Actions;
        /// <summary>
        /// Update runs the queue only while this is true; it starts false, Fire and Wake set it and
        /// Sleep clears it.
        /// </summary>
        static bool m_UpdateNormallyNotSleeping;
        /// <summary>
        /// Set once the stats text starts fading out, so Wake no longer fades the scroll and text
        /// back in; Fire resets it.
        /// </summary>
        static bool m_DontBotherFadingInOnWake;
        /// <summary>
        /// Id of the live scroll entity, or 0 once it has been killed at T or after Abort; Sleep
        /// and Wake skip it when 0.
        /// </summary>
        static uint m_ScrollId;
        /// <summary>
        /// Ids of every key and value text entity; cleared at T and by Abort.
        /// </summary>
        static List<uint> m_TextIds;

        static LevelTransition()
        {
            m_Actions = new ActionQueue();
            m_TextIds = new List<uint>();
        }

        /// <summary>
        /// T is the total length of the sequence in the queue's time units; the blackout timings
        /// below are fixed and do not scale with T.
        /// </summary>
        public static void Fire(double T, InGame inGameState)
        {
            using (new Profiler.TimedBlock("LevelTransition.Fire"))
            {
                // Nothing plays on level 1 or below, and both flags keep their previous values.
                if (LevelManager.LevelNumber <= 1)
                    return;

                // Resets the flags for a new run so the queue advances and Wake fades things in
                // again.
                m_UpdateNormallyNotSleeping = true;
                m_DontBotherFadingInOnWake = false;

                Entity scrollEntity;

                #region scroll
                using (new Profiler.TimedBlock("LevelTransition.Fire: scroll"))
                {
                    scrollEntity = Entity.Create();
                    // Stored so Sleep and Wake can reach the scroll after this method has
                    // returned.
                    m_ScrollId = scrollEntity.Id;
                    inGameState.LifeLink.AddChild(scrollEntity);

                    scrollEntity.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                    scrollEntity.Drawable.IsDiffuseMapped = true;
                    scrollEntity.Drawable.DiffuseMapName = "Textures/UI/LevelUp";
                    scrollEntity.Drawable.ModulationColor = Color.White;
                    // Starts invisible; the queued FadeAlpha brings it in.
                    scrollEntity.Drawable.Alpha = 0;
                    scrollEntity.Drawable.EmitGodRays = false;
                    scrollEntity.Drawable.IsGlowMapped = true;
                    scrollEntity.Drawable.GlowMapName = "Textures/UI/LevelUp";
                    scrollEntity.Drawable.GlowCoefficient = 0;
                    scrollEntity.Drawable.IsLit = false;
                    scrollEntity.Drawable.IsNormalMapped = false;
                    scrollEntity.Drawable.ZOrder = 0.82f;
                    scrollEntity.Scale = Gameplay.ComputeScaleFromTexelSize(500, 550);
                    // Starts at y = -5; the queued translations take it to 0.5, settle it at 0,
                    // then send it back to -5.
                    scrollEntity.Position = -5 * Vector2.UnitY;
                }
                #endregion

                // For T = 10 the scroll fades in over 0.55, overshoots for 0.4 and settles for
                // 0.15, then starts rising and fading out at 5 over 1.5.
                var dropDelay = 0.0;
                var dropMinTime = 0.04 * T;
                var dropMaxTime = 0.015 * T;
                var dropTimeMax = dropMinTime + dropMaxTime;
                var risePartDelay = 0.5 * T;
                var risePartTime = 0.15 * T;

                #region particles
                using (new Profiler.TimedBlock("Firing Particle Effects"))
                {
                    // Same effect at five x positions from -3.5 to 3.5, each with a sixth argument
                    // 0.2 larger than the one before; each gets its own proxy wrapped around the
                    // shared queue.
                    Effect.Fire(
                    "LevelTransition",
                    -3.5f * Vector2.UnitX,
                    Graphics.DrawLayerType.ForegroundLayer,
                    0,
                    0,
                    new RestrictedActionQueueProxy(m_Actions),
                    inGameState.LifeLink);
                    Effect.Fire(
                    "LevelTransition",
                    -1.75f * Vector2.UnitX,
                    Graphics.DrawLayerType.ForegroundLayer,
                    0,
                    0.2,
                    new RestrictedActionQueueProxy(m_Actions),
                    inGameState.LifeLink);
                    Effect.Fire(
                    "LevelTransition",
                    0f * Vector2.UnitX,
                    Graphics.DrawLayerType.ForegroundLayer,
                    0,
                    0.4,
                    new RestrictedActionQueueProxy(m_Actions),
                    inGameState.LifeLink);
                    Effect.Fire(
                    "LevelTransition",
                    1.75f * Vector2.UnitX,
                    Graphics.DrawLayerType.ForegroundLayer,
                    0,
                    0.6,
                    new RestrictedActionQueueProxy(m_Actions),
                    inGameState.LifeLink);
                    Effect.Fire(
                    "LevelTransition",
                    3.5f * Vector2.UnitX,
                    Graphics.DrawLayerType.ForegroundLayer,
                    0,
                    0.8,
                    new RestrictedActionQueueProxy(m_Actions),
                    inGameState.LifeLink);
                }
                #endregion

                #region scroll actions
                using (new Profiler.TimedBlock("LevelTransition.Fire: bg actions"))
                {
                    m_Actions.QFunc(() => AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/LevelUp"));
                    m_Actions.QAction(scrollEntity, new FadeAlpha(1.0f), dropDelay, dropTimeMax);
                    // The second translation starts at dropDelay + dropMinTime, exactly when the
                    // first ends, while the fade spans both.
                    m_Actions.QAction(scrollEntity, new Translate(0.5f * Vector2.UnitY, new PowerCurve(1.0f / 8.0f)), dropDelay, dropMinTime);
                    m_Actions.QAction(scrollEntity, new Translate(Vector2.Zero, new PowerCurve(1.0f / 2.0f)), dropDelay + dropMinTime, dropMaxTime);
                    m_Actions.QAction(scrollEntity, new FadeAlpha(0.0f), risePartDelay, risePartTime);
                    m_Actions.QAction(scrollEntity, new Translate(new Vector2(0, -5.0f), new PowerCurve(1.0f)), risePartDelay, risePartTime);
                    // The kill and the id reset both happen at T, so later Sleep and Wake calls
                    // skip the scroll.
                    m_Actions.QKill(scrollEntity.Id, T);
                    m_Actions.QFunc(() => { m_ScrollId = 0; }, T);
                }
                #endregion

                Entity blackoutEntity;

                #region blackout entity
                using (new Profiler.TimedBlock("LevelTransition.Fire: blackout"))
                {
                    blackoutEntity = Entity.Create();
                    inGameState.LifeLink.AddChild(blackoutEntity);

                    blackoutEntity.Attach(new Drawable(Graphics.DrawLayerType.ForegroundLayer));
                    blackoutEntity.Drawable.IsDiffuseMapped = true;
                    blackoutEntity.Drawable.DiffuseMapName = "Textures/Misc/White1x1";
                    blackoutEntity.Drawable.ModulationColor = Color.Black;
                    // Starts transparent; the queued fades take it to full black and back.
                    blackoutEntity.Drawable.Alpha = 0;
                    blackoutEntity.Drawable.EmitGodRays = true;
                    blackoutEntity.Drawable.CrepuscularAttenuation = 0;
                    blackoutEntity.Drawable.IsGlowMapped = true;
                    blackoutEntity.Drawable.GlowMapName = "Textures/Misc/White1x1";
                    blackoutEntity.Drawable.GlowCoefficient = 0;
                    blackoutEntity.Drawable.IsLit = false;
                    blackoutEntity.Drawable.IsNormalMapped = false;
                    blackoutEntity.Drawable.ZOrder = 0.82f;

                    // the viewport is of uniform scale with positions of -5.0 and 5.0 horizontally
                    // this is just a random large number to make sure that it kind of fits on the screen even in odd aspect ratios
                    blackoutEntity.Scale = new Vector2(20f, 20f);
                    blackoutEntity.Position = Vector2.Zero;
                }
                #endregion

                // Fixed timings: fade to black over 1.5, hold until 2, fade back over 0.5, then
                // kill at 2.5.
                var blackoutFadeInDelay = 0;
                var blackoutFadeInTime = 1.5f;
                var blackoutHoldDelay = 2;
                var blackoutFadeOutTime = 0.5f;

                #region blackout actions
                using (new Profiler.TimedBlock("LevelTransition.Fire: blackout actions"))
                {
                    m_Actions.QAction(blackoutEntity, new FadeAlpha(1), blackoutFadeInDelay, blackoutFadeInTime);
                    m_Actions.QAction(blackoutEntity, new FadeAlpha(0), blackoutHoldDelay, blackoutFadeOutTime);
                    m_Actions.QKill(blackoutEntity.Id, blackoutHoldDelay + blackoutFadeOutTime);
                }
                #endregion

                #region text
                var infoTextLines = new List<KeyValuePair<string, string>>();

                if (Gameplay.CurrentMode == Gameplay.Mode.Multiplayer)
                {
                    // -1 until the first player in the list is met, so an empty first slot is
                    // never compared against.
                    var mostPointIndex = -1;
                    var mostCyclesIndex = -1;
                    var mostLargestCycleIndex = -1;

                    // Ties keep the earlier player, because an index moves only on a strictly
                    // greater value.
                    for (int i = 0; i < inGameState.Players.Count; i++)
                    {
                        var player = inGameState.Players[i];

                        if (player == null)
                            continue;

                        if (mostPointIndex == -1)
                            mostPointIndex = i;
                        else if (player.LevelScore > inGameState.Players[mostPointIndex].LevelScore)
                            mostPointIndex = i;

                        if (mostLargestCycleIndex == -1)
                            mostLargestCycleIndex = i;
                        else if (player.LevelLargestCycle > inGameState.Players[mostLargestCycleIndex].LevelLargestCycle)
                            mostLargestCycleIndex = i;

                        if (mostCyclesIndex == -1)
                            mostCyclesIndex = i;
                        else if (player.LevelCycles > inGameState.Players[mostCyclesIndex].LevelCycles)
                            mostCyclesIndex = i;
                    }

                    infoTextLines.Add(new KeyValuePair<string, string>("Most Points", string.Format(CultureInfo.InvariantCulture, "{0} - {1}",
                        inGameState.Players[mostPointIndex].Name,
                        inGameState.Players[mostPointIndex].LevelScore)));

                    infoTextLines.Add(new KeyValuePair<string, string>("Most Cycles", string.Format(CultureInfo.InvariantCulture, "{0} - {1}",
                        inGameState.Players[mostCyclesIndex].Name,
                        inGameState.Players[mostCyclesIndex].LevelCycles)));

                    infoTextLines.Add(new KeyValuePair<string, string>("Largest Cycle", string.Format(CultureInfo.InvariantCulture, "{0} - {1}",
                        inGameState.Players[mostLargestCycleIndex].Name,
                        inGameState.Players[mostLargestCycleIndex].LevelLargestCycle)));
                }
                else
                {
                    using (new Profiler.TimedBlock("LevelTransition.Fire: single player stats"))
                    {
                        // Splits the remaining seconds: 125.7 gives 2 minutes and 5 seconds, shown
                        // as 2:05 by the {1,2:00} format.
                        var timeRemainingMinutes = (int)(inGameState.LevelUi.PreviousLevelSecondsRemaining / 60);
                        var timeRemainingSeconds = (int)(inGameState.LevelUi.PreviousLevelSecondsRemaining - timeRemainingMinutes * 60);
                        var player = inGameState.Players[Gameplay.PrimaryPlayerIndex];

                        infoTextLines.Add(new KeyValuePair<string, string>("Largest Cycle", player.LevelLargestCycle.ToString(CultureInfo.InvariantCulture)));
                        infoTextLines.Add(new KeyValuePair<string, string>("Time Left", string.Format("{0}:{1,2:00}", timeRemainingMinutes, timeRemainingSeconds)));
                        infoTextLines.Add(new KeyValuePair<string, string>("Level Score", player.LevelScore.ToString(CultureInfo.InvariantCulture)));
                    }
                }

                // The text area spans the scroll's full width and 65% of its height, with its
                // top-left at the scroll's corner shifted by a (0, -130) pixel offset.
                var viewportTopLeft = new Vector2(-0.5f * scrollEntity.Scale.X, 0.5f * scrollEntity.Scale.Y) + Gameplay.ComputeOurOffsetFromPixelOffset(0, -130);
                var viewportSize = new Vector2(scrollEntity.Scale.X, 0.65f * scrollEntity.Scale.Y);
                var textSmallScale = 0.01f * Vector2.One;
                var textBigScale = 0.5f * Vector2.One;
                var textMiddleScale = 0.75f * Vector2.One;
                var textColor = Colors.MenuChoiceNormal;

                // Keys and values both sit on the area's vertical centre line; keys are
                // right-anchored ending there, and values are left-anchored starting there, offset
                // vertically by a 5 pixel amount.
                var keyLeft = viewportTopLeft + new Vector2(0.5f * viewportSize.X, 0);
                var keyRight = viewportTopLeft + new Vector2(0.5f * viewportSize.X, -viewportSize.Y);
                var valueLeft = viewportTopLeft + new Vector2(0.5f * viewportSize.X, -Gameplay.PixelsToOurUnits(-5));
                var valueRight = viewportTopLeft + new Vector2(0.5f * viewportSize.X, -viewportSize.Y - Gameplay.PixelsToOurUnits(-5));

                // Equals the last row's valueDelay, which is the earliest text fade-out. With T =
                // 10 and 3 rows it is 5 - 0.25 * (0.55 + 1.25) = 4.55.
                var fireTime = risePartDelay - 0.25 * (dropDelay + dropTimeMax + 0.625 * (infoTextLines.Count - 1));

                m_Actions.QFunc(() => 
                { 
                    m_DontBotherFadingInOnWake = true;
                }, fireTime);

                using (new Profiler.TimedBlock("LevelTransition.Fire: stats actions"))
                {
                    for (var i = 0; i < infoTextLines.Count; i++)
                    {
                        var step = 0.625;
                        var I = i;
                        // Rows appear 0.625 apart once the scroll has dropped, and later rows fade
                        // out earlier. With T = 10, row 0 appears at 0.55 and fades at 4.8625, and
                        // row 2 appears at 1.8 and fades at 4.55.
                        var keyDelay = dropDelay + dropTimeMax + step * I;
                        var valueDelay = risePartDelay - 0.25 * keyDelay;

                        #region key
                        {
                            #region entity
                            var entity = Entity.Create();
                            // Recorded so Sleep and Wake can fade this text.
                            m_TextIds.Add(entity.Id);
                            inGameState.LifeLink.AddChild(entity);

                            entity.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
                            entity.TextObject.AutoScaleLength = true;
                            entity.TextObject.FontName = "SpriteFonts/Pescadero";
                            entity.TextObject.Justification = TextObject.JustificationType.BottomRight; // this is an anchor, seeing as how we don't have a corner origin
                            entity.TextObject.Text = infoTextLines[i].Key + ":";
                            entity.TextObject.TextColor = textColor;
                            entity.TextObject.ZOrder = 0.10f;
                            entity.TextObject.Alpha = 0;

                            // Row i sits at i / count along the centre line, so with 3 rows they
                            // sit at 0, 1/3 and 2/3 and none reaches the bottom end.
                            entity.Position = Vector2.Lerp(keyLeft, keyRight, I / (float)infoTextLines.Count);
                            entity.Scale = textSmallScale;
                            #endregion

                            #region actions
                            // Fades in over 0.125 while growing from 0.01 to 0.75 in 0.25, then
                            // shrinks to 0.5 over the next 0.2.
                            m_Actions.QAction(entity, new FadeText(1), keyDelay, 0.125);

                            m_Actions.QAction(entity, new Scale(textSmallScale, textMiddleScale, new Linear()), keyDelay + 0, 0.25);
                            m_Actions.QAction(entity, new Scale(textMiddleScale, textBigScale, new Linear()), keyDelay + 0.25, 0.2);

                            m_Actions.QAction(entity, new FadeText(0), valueDelay, 0.125);

                            m_Actions.QKill(entity.Id, T);
                            #endregion
                        }
                        #endregion
                        #region value
                        {
                            #region entity
                            // The value is a separate entity with exactly the key's timing, so
                            // both appear and vanish together.
                            var entity = Entity.Create();
                            m_TextIds.Add(entity.Id);
                            inGameState.LifeLink.AddChild(entity);

                            entity.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
                            entity.TextObject.AutoScaleLength = true;
                            entity.TextObject.FontName = "SpriteFonts/Pescadero";
                            entity.TextObject.Justification = TextObject.JustificationType.BottomLeft; // this is an anchor, seeing as how we don't have a corner origin
                            entity.TextObject.Text = infoTextLines[i].Value;
                            entity.TextObject.TextColor = textColor;
                            entity.TextObject.ZOrder = 0.10f;
                            entity.TextObject.Alpha = 0;

                            entity.Position = Vector2.Lerp(valueLeft, valueRight, I / (float)infoTextLines.Count);
                            entity.Scale = textSmallScale;
                            #endregion

                            #region actions
                            m_Actions.QAction(entity, new FadeText(1), keyDelay, 0.125);

                            m_Actions.QAction(entity, new Scale(textSmallScale, textMiddleScale, new Linear()), keyDelay + 0, 0.25);
                            m_Actions.QAction(entity, new Scale(textMiddleScale, textBigScale, new Linear()), keyDelay + 0.25, 0.2);

                            m_Actions.QAction(entity, new FadeText(0), valueDelay, 0.125);

                            m_Actions.QKill(entity.Id, T);
                            #endregion
                        }
                        #endregion
                    }
                }
                #endregion

                #region cleanup
                // Cleared at T together with the kills, so Sleep and Wake stop touching the dead
                // text entities.
                m_Actions.QFunc(() => m_TextIds.Clear(), T);
                #endregion
            }
        }

        public static void Update(GameTime gameTime)
        {
            using (new Profiler.TimedBlock("LevelTransition.Update"))
            {
                // While asleep the queue does not advance at all, so the transition's remaining
                // timings pause rather than run on.
                if (!m_UpdateNormallyNotSleeping)
                    return;

                m_Actions.Update(gameTime);
            }
        }

        /// <summary>
        /// Drops pending steps and forgets the tracked ids; neither flag is changed here.
        /// </summary>
        public static void Abort()
        {
            m_ScrollId = 0;
            m_TextIds.Clear();
            m_Actions.Abort();
        }

        public static void Wake()
        {
            // Once the text has begun fading out, Wake skips fading it back in.
            if (!m_DontBotherFadingInOnWake)
            {
                if (m_ScrollId != 0)
                    Gameplay.UiActions.QAction(m_ScrollId, new FadeAlpha(1.0f), 0, 0.25);
                foreach (var id in m_TextIds)
                    Gameplay.UiActions.QAction(id, new FadeText(1), 0, 0.25);
            }

            // Update resumes after the same 0.25 that the fade-ins take.
            Gameplay.UiActions.QFunc(() => m_UpdateNormallyNotSleeping = true, 0.25); // it isn't exact, but its close enough
        }

        public static void Sleep()
        {
            // Stops the queue at once, then fades the scroll and text out over 0.25 through the UI
            // queue.
            m_UpdateNormallyNotSleeping = false;

            if (m_ScrollId != 0)
                Gameplay.UiActions.QAction(m_ScrollId, new FadeAlpha(0), 0, 0.25);
            foreach (var id in m_TextIds)
                Gameplay.UiActions.QAction(id, new FadeText(0), 0, 0.25);
        }
    }
}
