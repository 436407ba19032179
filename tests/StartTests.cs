using Annecto;
using DaldeDex;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Annecto.Tests
{
    [Collection("game")]
    public class StartTests
    {
        readonly GameHost m_Host;
        public StartTests(GameHost host) { m_Host = host; }

        [Fact]
        public void TheGameLoadsShowsTheSplashAndWaitsForStartThenOpensTheMainMenu()
        {
            // GameHost has already run the loading screen and the splash up to "Press Start".
            Assert.IsType<PressStartState>(m_Host.Get(() => GameState.Active()));
            m_Host.Press(Keys.Enter);
            m_Host.Until(() => GameState.Active() is MainMenu, 60);
        }
    }
}
