using System.Collections.Generic;
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework;

namespace Annecto
{
    /// <summary>
    /// Shown over the board when the time runs out, a doom curse ends or the board freezes. After
    /// a moment it leaves to the main menu the way ConfirmQuit does, by way of the high score
    /// screens when a score made the table.
    /// </summary>
    internal class GameOver : GameState
    {
        private const double SHOW_TIME = 3.0;

        private uint m_Text;
        private ActionQueue m_TransitionActions;
        private IEnumerable<Player> m_InGamePlayers;

        public GameOver(IEnumerable<Player> playersInGame)
        {
            m_InGamePlayers = playersInGame;
        }

        protected override void Init()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/GameOver");

            m_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(m_TransitionActions);

            Entity text = Entity.Create();
            text.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
            text.TextObject.FontName = "SpriteFonts/Pescadero";
            text.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
            text.TextObject.TextColor = Color.White;
            text.TextObject.ZOrder = 1.0f;
            text.TextObject.Alpha = 0f;
            text.TextObject.Text = "Game Over";
            m_Text = text.Id;

            m_TransitionActions.QAction(m_Text, new FadeText(1f), null, 0.5);
            m_TransitionActions.QFunc(() => ConfirmQuit.LeaveGame(Gameplay.PrimaryPlayerIndex, m_InGamePlayers), SHOW_TIME);
        }

        protected override void Wake()
        {
        }

        protected override void Update(GameTime gameTime)
        {
        }

        protected override void Sleep()
        {
        }

        protected override void ShutDown()
        {
            m_TransitionActions.Abort();
            Entity.Kill(m_Text);
        }

        public override string GetProfilingName()
        {
            return "GameOver";
        }
    }
}
