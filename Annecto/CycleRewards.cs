/*
 * Decides which rewards a completed cycle earns and builds a deferred animation that shows them.
 * Evaluate creates fresh evaluators, passes each cycle-path block and then each interior block to
 * every one of them, and asks each in turn whether its reward was earned. The earned rewards keep
 * the order of s_RewardTypes. The returned Visualizer does nothing until it is called with an
 * action queue and a life link; it then spawns one text entity per reward at the cycle centre, 2.2
 * s apart, and fires a particle effect for each reward that names one.
 */
namespace Annecto
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    using DaldeDex;
    using DaldeDex.Control;
    using DaldeDex.Logic;
    using DaldeDex.Graphics;
    using DaldeDex.Graphics.Particles;
    using static Annecto.Gameplay;

    using Microsoft.Xna.Framework;

    using Color = Microsoft.Xna.Framework.Color;

    internal static class CycleRewards
    {
        /// <summary>
        /// These are factories rather than instances because EvalDisease keeps a found flag and
        /// EvalCombo and EvalMassive set their Text, so evaluators cannot be reused between cycles.
        /// The order here is the display order.
        /// </summary>
        private static RewardType[] s_RewardTypes = new RewardType[]
        {
            () => new EvalCombo(),
            () => new EvalDisease(),
            () => new EvalSpell(),
            () => new EvalPuny(),
            () => new EvalMassive()
        };

        public static Visualizer Evaluate(ref CompletedCycle cycleInfo, InGame inGameState)
        {
            // A fresh set is made on each call, so no state carries over from one cycle to the
            // next.
            var evaluators = s_RewardTypes.Select(factory => factory()).ToArray();

            foreach (uint blockId in cycleInfo.CyclePath.Blocks)
            {
                Block block = Block.FromId(blockId);
                foreach (IRewardEvaluator evaluator in evaluators)
                { evaluator.VisitCycleBlock(block, ref cycleInfo, inGameState); }
            }

            foreach (Block block in cycleInfo.InteriorBlocks)
            {
                foreach (IRewardEvaluator evaluator in evaluators)
                { evaluator.VisitInteriorBlock(block, ref cycleInfo, inGameState); }
            }

            List<RewardVisual> earnedRewards = new List<RewardVisual>();
            // One struct is reused for every reward; Add stores a copy of it, and all three fields
            // are set before each Add, as definite assignment requires.
            RewardVisual rewardVisual;
            foreach (IRewardEvaluator evaluator in evaluators)
            {
                // RewardEarned must run before Text is read, because EvalCombo and EvalMassive
                // only set their text there.
                if (evaluator.RewardEarned(ref cycleInfo, inGameState))
                {
                    rewardVisual.Color = evaluator.Color;
                    rewardVisual.Text = evaluator.Text;
                    rewardVisual.Effect = evaluator.GetParticleEffect(ref cycleInfo, inGameState);
                    earnedRewards.Add(rewardVisual);
                }
            }

            // Copied to a local because a lambda cannot capture the ref parameter cycleInfo.
            Vector2 cycleCenter = cycleInfo.Center;

            return (aq, lifeLink) =>
                {
                    // Timeline of one reward at offset 0: it fades in by 0.125 s, grows from 0.01
                    // to 1 by 0.25 s, shrinks to 0.75 by 0.45 s, holds until 1.45 s, fades out by
                    // 1.95 s and is killed at 1.95 s.
                    double offset = 0.0d;
                    foreach (RewardVisual reward in earnedRewards)
                    {
                        Entity rewardTextEntity = Entity.Create();
                        rewardTextEntity.Position = cycleCenter;
                        rewardTextEntity.Scale = Vector2.One * 0.01f;
                        rewardTextEntity.Attach(new TextObject());
                        rewardTextEntity.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
                        rewardTextEntity.TextObject.TextColor = reward.Color;
                        rewardTextEntity.TextObject.Text = reward.Text;
                        rewardTextEntity.TextObject.Alpha = 0f;

                        aq.QAction(rewardTextEntity,
                            new FadeText(1f), delay: offset + 0.0d, duration: 0.125d);

                        aq.QAction(rewardTextEntity,
                            new Scale(Vector2.One * 0.01f, Vector2.One * 1.00f,
                                new Linear()), delay: offset + 0.0d, duration: 0.25d);
                        aq.QAction(rewardTextEntity,
                            new Scale(Vector2.One * 1.00f, Vector2.One * 0.75f,
                                new Linear()), delay: offset + 0.25d, duration: 0.2d);

                        aq.QAction(rewardTextEntity,
                            new FadeText(0f), delay: offset + 0.25d + 0.2d + 1.00d, duration: 0.5d);
                        aq.QKill(rewardTextEntity.Id,
                             delay: offset + 0.25d + 0.2d + 1.00d + 0.5d);
                        // Registers the text entity with the life link passed to the visualizer.
                        lifeLink.AddChild(rewardTextEntity.Id);

                        // EvalDisease returns a default effect whose Name is null, so it shows
                        // text only.
                        if (!String.IsNullOrEmpty(reward.Effect.Name))
                        {
                            // The offset is used as the delay so that the particles start together
                            // with their reward's text.
                            Effect.Fire(reward.Effect.Name, cycleCenter, Graphics.DrawLayerType.GameBoardLayer, 0f, offset,
                                new RestrictedActionQueueProxy(aq), lifeLink, reward.Effect.Hook);
                        }

                        // Each reward takes 1.95 s, so 2.2 s leaves a 0.25 s gap; for example, the
                        // second reward starts at 2.2 s and is gone at 4.15 s.
                        offset += 2.2d; // Time taken by reward
                    }
                };
        }

        /// <summary>
        /// A particle effect name plus an optional hook that can change each emitter's settings;
        /// the constructor leaves Hook null.
        /// </summary>
        private struct RewardParticleEffect
        {
            public string Name;
            public Effect.DynamicSettingsHook Hook;
            public RewardParticleEffect(string effectName)
            {
                Name = effectName;
                Hook = null;
            }
        }

        private class EvalCombo : IRewardEvaluator
        {
            public string Text { get; private set; }
            public Color Color { get; private set; }

            public void VisitCycleBlock(Block cycleBlock, ref CompletedCycle cycleInfo, InGame inGameState) { /* n/a */ }
            public void VisitInteriorBlock(Block interiorBlock, ref CompletedCycle cycleInfo,  InGame inGameState) { /* n/a */ }

            public bool RewardEarned(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                // ComboLevel 1 is a plain cycle; level 3, for example, shows "combo x3".
                if (cycleInfo.ComboLevel > 1)
                {
                    Color = Color.White;
                    Text = "combo x" + cycleInfo.ComboLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }

                return false;
            }

            public RewardParticleEffect GetParticleEffect(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                // Copied to locals so the hook lambda does not depend on the ref parameter.
                int combo = cycleInfo.ComboLevel;
                Color playerColor = inGameState.Players[cycleInfo.ScoringPlayerIndex].Color;
                return new RewardParticleEffect(effectName: "CycleRewardCombo")
                {
                    Hook = (string emitterName, ParticleSettings settings) =>
                        {
                            // Combos from 2 to 9 use a numbered texture, such as "x4" for level 4;
                            // level 10 or higher falls back to the star texture with a fade
                            // gradient.
                            if (combo < 10 && combo > 1)
                            { settings.textureName = "Textures/Particles/Combos/x" + combo.ToString(System.Globalization.CultureInfo.InvariantCulture); }
                            else
                            { settings.textureName = "Textures/Particles/ParticleStarInv"; settings.gradientTextureName = "Textures/Particles/Gradients/FadeInFadeOut"; }

                            settings.minColor = playerColor;
                            settings.maxColor = playerColor;
                        }
                };
            }
        }

        private class EvalDisease : IRewardEvaluator
        {
            /// <summary>
            /// Set on the first matching block and never cleared, so later blocks are not checked.
            /// </summary>
            private bool m_DiseaseFound;
            public EvalDisease()
            {
                m_DiseaseFound = false;
            }

            private void CheckForDisease(Block block)
            {
                if (!m_DiseaseFound && Curse.IsCursed(block.OwnerId))
                {
                    Curse curse = Curse.Find(block.OwnerId);
                    // A disease curse counts only when ShouldBeKnownToPlayer is true; a hidden one
                    // earns nothing.
                    if ((curse as Annecto.CursedBlocks.DiseaseCurse) != null && curse.ShouldBeKnownToPlayer)
                    {
                        m_DiseaseFound = true;
                    }
                }
            }

            public void VisitCycleBlock(Block cycleBlock, ref CompletedCycle cycleInfo, InGame inGameState)
            {
                CheckForDisease(cycleBlock);
            }
            public void VisitInteriorBlock(Block interiorBlock, ref CompletedCycle cycleInfo, InGame inGameState)
            {
                CheckForDisease(interiorBlock);
            }

            public bool RewardEarned(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                return m_DiseaseFound;
            }

            public string Text => "diseased";
            public Color Color => Color.LimeGreen;
            public RewardParticleEffect GetParticleEffect(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                return default(RewardParticleEffect);
            }
        }

        private class EvalSpell : IRewardEvaluator
        {
            public void VisitCycleBlock(Block cycleBlock, ref CompletedCycle cycleInfo, InGame inGameState) { /* n/a */ }
            public void VisitInteriorBlock(Block interiorBlock, ref CompletedCycle cycleInfo, InGame inGameState) { /* n/a */ }

            public bool RewardEarned(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                return cycleInfo.SpellFound;
            }

            public string Text => "spell";
            public Color Color => Color.White;
            public RewardParticleEffect GetParticleEffect(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                return new RewardParticleEffect(effectName: "CycleRewardSpell");
            }
        }

        private class EvalPuny : IRewardEvaluator
        {
            public void VisitCycleBlock(Block cycleBlock, ref CompletedCycle cycleInfo, InGame inGameState) { /* n/a */ }
            public void VisitInteriorBlock(Block interiorBlock, ref CompletedCycle cycleInfo, InGame inGameState) { /* n/a */ }

            public bool RewardEarned(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                // Earned only for a four-block path with no combo, a scoring player index other
                // than -1 and no spell, and only on levels above 2.
                return 
                    cycleInfo.CyclePath.Blocks.Count == 4 &&
                    cycleInfo.ComboLevel == 1 &&
                    cycleInfo.ScoringPlayerIndex != -1 &&
                    !cycleInfo.SpellFound &&
                    LevelManager.LevelNumber > 2;
            }

            public string Text => "Puny";
            public Color Color => Color.White;
            public RewardParticleEffect GetParticleEffect(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                return new RewardParticleEffect(effectName: "CycleRewardPuny");
            }
        }

        private class EvalMassive : IRewardEvaluator
        {
            public void VisitCycleBlock(Block cycleBlock, ref CompletedCycle cycleInfo, InGame inGameState) { /* n/a */ }
            public void VisitInteriorBlock(Block interiorBlock, ref CompletedCycle cycleInfo, InGame inGameState) { /* n/a */ }

            public bool RewardEarned(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                // Path and interior blocks together are compared with the whole board. If
                // BOARD_DIM were 8, then 40 blocks out of 64 cells give 0.625, which floors to
                // "MASSIVE (62%)".
                int blockCount = cycleInfo.CyclePath.Blocks.Count + cycleInfo.InteriorBlocks.Count;
                float percentOfBoard = blockCount / (float)(BOARD_DIM * BOARD_DIM);
                if (percentOfBoard >= 0.5f)
                {
                    Text = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "MASSIVE ({0}%)",
                        (int)Math.Floor(100.0f * percentOfBoard));
                    return true;
                }

                return false;
            }

            public string Text { get; private set; }

            public Color Color => Color.White;
            public RewardParticleEffect GetParticleEffect(ref CompletedCycle cycleInfo, InGame inGameState)
            {
                return new RewardParticleEffect(effectName: "CycleRewardMassive");
            }
        }

        /// <summary>
        /// Call order used by Evaluate: all the Visit calls come first, then RewardEarned, and
        /// Text, Color and GetParticleEffect are read only if the reward was earned.
        /// </summary>
        private interface IRewardEvaluator
        {
            void VisitCycleBlock(Block cycleBlock, ref CompletedCycle cycleInfo, InGame inGameState);
            void VisitInteriorBlock(Block interiorBlock, ref CompletedCycle cycleInfo, InGame inGameState);

            bool RewardEarned(ref CompletedCycle cycleInfo, InGame inGameState);

            string Text { get; }
            Color Color { get; }
            RewardParticleEffect GetParticleEffect(ref CompletedCycle cycleInfo, InGame inGameState);
        }

        private delegate IRewardEvaluator RewardType();
        /// <summary>
        /// Runs the reward display, queuing actions on the given queue and registering the spawned
        /// entities with the life link.
        /// </summary>
        public delegate void Visualizer(ActionQueue aq, LifeLink lifeLink);

        private struct RewardVisual
        {
            public string Text;
            public Color Color;
            public RewardParticleEffect Effect;
        }
    }
}
