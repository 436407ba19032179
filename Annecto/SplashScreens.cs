/*
 * Plays the splash between loading and the title screen. Init starts the playlist, creates a
 * hidden HUD logo entity and queues its fades on an action queue handed to Gameplay.UiActions,
 * ending with a function that swaps this state for PressStartState. Update, Wake and Sleep do
 * nothing, so all the timing rides on that queue. ShutDown aborts the queue and kills the logo,
 * which keeps the swap from firing if the state is removed early.
 */
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework;

namespace Annecto
{
    /// <summary>
    /// Shown once loading is done: starts the music, fades the team logo and its glow in and out,
    /// then hands over to the title screen.
    /// </summary>
    internal class SplashScreens : GameState
    {
        private uint m_Logo;
        private ActionQueue m_TransitionActions;

        protected override void Init()
        {
            AnnectoGame.TheGame.Audio.PlaybackPlaylist();

            m_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(m_TransitionActions);

            Entity logo = Entity.Create();
            logo.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
            logo.Drawable.DiffuseMapName = "Textures/Splash/TeamLogo";
            logo.Drawable.GlowMapName = "Textures/Splash/TeamLogoGlow";
            // GlowCoefficient and Alpha both start at zero, so the first fades rise from an
            // invisible logo.
            logo.Drawable.GlowCoefficient = 0f;
            logo.Drawable.IsGlowMapped = true;
            logo.Drawable.IsLit = false;
            logo.Drawable.IsNormalMapped = false;
            logo.Drawable.Alpha = 0f;
            logo.Scale = Gameplay.ComputeScaleFromTexelSize(512, 256);
            logo.Position = Vector2.Zero;
            m_Logo = logo.Id;

            m_TransitionActions.QAction(m_Logo, new FadeAlpha(1f), null, 1.0);
            m_TransitionActions.QAction(m_Logo, new FadeGlow(1f), 0.5, 1.0);
            m_TransitionActions.QSync();
            m_TransitionActions.QAction(m_Logo, new FadeGlow(0f), 0.5, 0.5);
            m_TransitionActions.QAction(m_Logo, new FadeAlpha(0f), 0.5, 1.0);
            m_TransitionActions.QSync();
            m_TransitionActions.QFunc(() =>
            {
                // Pop comes before Push, so this state leaves the stack instead of staying under
                // the title screen.
                GameState.Pop();
                GameState.Push<PressStartState>();
            });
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
            Entity.Kill(m_Logo);
        }

        public override string GetProfilingName()
        {
            return "SplashScreens";
        }
    }
}
