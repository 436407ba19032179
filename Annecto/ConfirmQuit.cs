/*
 * Shows a full-screen quit prompt that PauseMenu's Quit choice pushes, and waits for one player's
 * answer. Init fades the prompt in over 0.25 seconds through a queue handed to Gameplay.UiActions.
 * Update either pops back to the menu underneath or calls LeaveGame, which GameOver also uses.
 * ShutDown swaps in a fresh queue that fades the prompt out and then kills its entity.
 */
using System.Collections.Generic;
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Annecto
{
    internal class ConfirmQuit : GameState
    {
        /// <summary>
        /// Entity id only; the entity is looked up by id when actions are queued.
        /// </summary>
        private uint m_Background;
        private ActionQueue m_TransitionActions;
        private int m_PlayerIndex;
        private IEnumerable<Player> m_InGamePlayers;

        public ConfirmQuit(int playerIndex, IEnumerable<Player> playersInGame)
        {
            m_PlayerIndex = playerIndex;
            m_InGamePlayers = playersInGame;
        }

        protected override void Init()
        {
            m_TransitionActions = new ActionQueue();
            // The queue goes to Gameplay.UiActions before anything is queued on it; every method
            // here that builds a fresh queue does the same.
            Gameplay.UiActions.QQ(m_TransitionActions, null);

            Entity background = Entity.Create();
            background.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
            background.Drawable.DiffuseMapName = "Textures/UI/ConfirmQuit";
            background.Drawable.GlowMapName = "Textures/UI/ConfirmQuit";
            background.Drawable.GlowCoefficient = 0f;
            background.Drawable.IsGlowMapped = true;
            background.Drawable.IsLit = false;
            background.Drawable.IsNormalMapped = false;
            background.Drawable.EmitGodRays = true;
            background.Drawable.CrepuscularAttenuation = 0f;
            // Starts invisible; the FadeAlpha queued at the end of Init raises it to 1.
            background.Drawable.Alpha = 0f;
            background.Scale = Gameplay.ComputeScaleFromTexelSize(408, 240);
            background.Position = Vector2.Zero;
            background.Drawable.ZOrder = 0f;
            m_Background = background.Id;

            // A null third argument queues the fade with no start delay, lasting 0.25 seconds;
            // PauseMenu passes delays and durations in the same positions.
            m_TransitionActions.QAction(m_Background, new FadeAlpha(1f), null, 0.25);
        }

        protected override void Wake()
        {
        }

        protected override void Update(GameTime gameTime)
        {
            // Cancel is checked first and returns, so a frame that triggers both cancel and
            // confirm keeps the game going. Escape takes no player index, so any keyboard can
            // cancel.
            if (Gameplay.IsTriggered(Keys.Escape) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.B) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.Back))
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuBack");
                GameState.Pop();
                return;
            }

            if (Gameplay.IsTriggered(m_PlayerIndex, Buttons.Y) || Gameplay.IsTriggered(Keys.Space))
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/QuitPause");
                LeaveGame(m_PlayerIndex, m_InGamePlayers);
            }
        }

        /// <summary>
        /// Ends the game in play: back to the main menu, by way of the high score screens when a
        /// player's score made the table. GameOver leaves the same way.
        /// </summary>
        internal static void LeaveGame(int playerIndex, IEnumerable<Player> playersInGame)
        {
            // Popping to MainMenu before pushing puts the high score screen on top of MainMenu,
            // where the pop cannot remove it.
            GameState.PopTo<MainMenu>();

            IEnumerable<int> highScorePlayers;
            // highScorePlayers is read only when EarnedHighScore returns true.
            if (HighScores.EarnedHighScore(playersInGame, LevelManager.LevelNumber, out highScorePlayers))
            {
                GameState.Push(new YouGotAHighScore(playerIndex, highScorePlayers));
            }
        }

        protected override void Sleep()
        {
        }

        protected override void ShutDown()
        {
            // Aborting first stops a fade-in that is still running when the player answers within
            // 0.25 seconds.
            m_TransitionActions.Abort();
            m_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(m_TransitionActions, null);
            // Waits 0.125 seconds, then fades to 0 over another 0.125.
            m_TransitionActions.QAction(m_Background, new FadeAlpha(0f), 0.125, 0.125);
            // The sync separates the fade from the kill after it, so the entity is removed only
            // after it has faded out.
            m_TransitionActions.QSync();
            m_TransitionActions.QKill(m_Background, null);
        }

        public override string GetProfilingName()
        {
            return "ConfirmQuit";
        }
    }
}
