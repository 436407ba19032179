/*
 * Runs the credits screen as a GameState: Init builds a black background and one sprite per credit
 * texture, stacked at growing heights. It then queues the whole show on one ActionQueue: fade the
 * background in, fire the "Credits" effect, fade each credit in and scroll all of them down
 * together, fade everything out, then Pop. Update watches for a skip key or button and replaces
 * the rest of the sequence with a short fade-out and Pop. ShutDown kills every entity Init
 * created.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using DaldeDex.Graphics.Particles;

namespace Annecto
{
	internal class CreditsState : GameState
	{		
		private static readonly string[] CREDIT_TEXTURES = new string[]
		{
			"Textures/Credits/NewCredits1",
			"Textures/Credits/NewCredits2",
			"Textures/Credits/NewCredits3",
			"Textures/Credits/NewCredits4",
			"Textures/Credits/NewCredits5",
			"Textures/Credits/NewCredits6",
			"Textures/Credits/NewCredits7",
		};

		/// <summary>
		/// These four arrays are parallel and indexed by credit number, so they must stay the same
		/// length. The scales are computed while static fields are being initialized, so the game's
		/// graphics must already be able to report texture extents when this class is first used.
		/// </summary>
		private static readonly Vector2[] CREDIT_TEXTURE_SCALES = new Vector2[]
		{
			Gameplay.ComputeScaleFromTexelSize(AnnectoGame.TheGame.Graphics.GetTextureExtents(CREDIT_TEXTURES[0])),
			Gameplay.ComputeScaleFromTexelSize(AnnectoGame.TheGame.Graphics.GetTextureExtents(CREDIT_TEXTURES[1])),
			Gameplay.ComputeScaleFromTexelSize(AnnectoGame.TheGame.Graphics.GetTextureExtents(CREDIT_TEXTURES[2])),
			Gameplay.ComputeScaleFromTexelSize(AnnectoGame.TheGame.Graphics.GetTextureExtents(CREDIT_TEXTURES[3])),
			Gameplay.ComputeScaleFromTexelSize(AnnectoGame.TheGame.Graphics.GetTextureExtents(CREDIT_TEXTURES[4])),
			Gameplay.ComputeScaleFromTexelSize(AnnectoGame.TheGame.Graphics.GetTextureExtents(CREDIT_TEXTURES[5])),
			Gameplay.ComputeScaleFromTexelSize(AnnectoGame.TheGame.Graphics.GetTextureExtents(CREDIT_TEXTURES[6])),
		};

		private static readonly float[] CREDIT_HORIZONTAL_OFFSET_FROM_CENTER = new float[]
		{
			0.0f,
			Gameplay.PixelsToOurUnits(-100.0f),
			Gameplay.PixelsToOurUnits(200.0f),
			Gameplay.PixelsToOurUnits(-200.0f),
			Gameplay.PixelsToOurUnits(200.0f),
			Gameplay.PixelsToOurUnits(0.0f),
			Gameplay.PixelsToOurUnits(0.0f),
		};

		/// <summary>
		/// Offsets add up: the credits sit at Y = 0, 7, 10.5, 15.25, 18.25, 24.25 and 30.75.
		/// </summary>
		private static readonly float[] CREDIT_VERTICAL_OFFSET_FROM_PREVIOUS = new float[]
		{
			0.0f,
			7.0f,
			3.5f,
			4.75f,
			3.0f,
			6.0f,
			6.5f,
		};

		private const double DURATION = 60.0;
		/// <summary>
		/// In units per second: scrollDuration = yMovement / 0.5, so each unit of travel takes 2
		/// seconds.
		/// </summary>
		private const double SCROLL_SPEEED = 0.5;
		private ActionQueue m_Actions;
		private bool m_Aborted;
		private List<Entity> m_EntityList;
		private uint m_Background;

		protected override void Init ()
		{
			Entity background = Entity.Create ();
			background.Attach (new Drawable (Graphics.DrawLayerType.GameBoardLayer));
			background.Drawable.DiffuseMapName = "Textures/Misc/White1x1";
			background.Drawable.IsGlowMapped = true;
			background.Drawable.IsNormalMapped = false;
			background.Drawable.IsLit = false;
			background.Drawable.IsDiffuseMapped = true;
			background.Drawable.EmitGodRays = false;
			background.Drawable.GlowMapName = "Textures/Misc/transparent";
			background.Drawable.GlowCoefficient = 1.0f;
			background.Drawable.ModulationColor = Color.Black;
			background.Drawable.Alpha = 0.0f;
			background.Scale = new Vector2 (16, 9);
			m_Background = background.Id;

			m_EntityList = new List<Entity> ();
			// Summing the offsets places each credit relative to the one before it instead of at a
			// fixed height.
			float runningYOffset = 0.0f;
			for (int i = 0; i < CREDIT_TEXTURES.Length; ++i) {
				Entity ent = Entity.Create ();
				ent.Attach (new Drawable ());
				ent.Drawable.IsLit = false;
				ent.Drawable.ZOrder = 1.0f;
				ent.Drawable.IsDiffuseMapped = true;
				ent.Drawable.DiffuseMapName = CREDIT_TEXTURES [i];
				ent.Drawable.IsGlowMapped = true;
				ent.Drawable.GlowMapName = CREDIT_TEXTURES [i];
				ent.Drawable.GlowCoefficient = 0.0f;
				ent.Drawable.Alpha = 0.0f;
				ent.Scale = CREDIT_TEXTURE_SCALES [i];
				runningYOffset += CREDIT_VERTICAL_OFFSET_FROM_PREVIOUS [i];
				ent.Position = new Vector2 (
					CREDIT_HORIZONTAL_OFFSET_FROM_CENTER [i],
					runningYOffset);
				m_EntityList.Add (ent);
			}
			
			m_Actions = new ActionQueue ();
			m_Aborted = false;
			// The queue is handed to Gameplay.UiActions before any actions are added to it.
			Gameplay.UiActions.QQ (m_Actions);

			// The last credit's centre moves from 30.75 to -4.5 - h/2, where h is its scaled
			// height, so its edge nearer the origin stops 4.5 units below the origin.
			float yMovement = m_EntityList [m_EntityList.Count - 1].Position.Y + 4.5f +
				CREDIT_TEXTURE_SCALES [m_EntityList.Count - 1].Y / 2;
			double scrollDuration = yMovement / SCROLL_SPEEED;

			m_Actions.QAction (m_Background, new FadeAlpha (1.0f), 0.0, 1.5);

			Effect.Fire ("Credits", Vector2.Zero, Graphics.DrawLayerType.GameBoardLayer, 0.0f, 0.0, 
				new RestrictedActionQueueProxy(m_Actions), LifeLink);

			// All credits get the same translation distance and duration, so they keep their
			// spacing while scrolling.
			for (int i = 0; i < m_EntityList.Count; ++i) {
				m_Actions.QAction (m_EntityList [i], new FadeAlpha (1.0f), null, 1.0);
				m_Actions.QAction (m_EntityList [i], new Translate (
					m_EntityList [i].Position - Vector2.UnitY * yMovement,
					new Linear ()), 2.5, scrollDuration);
			}
			// The fade-outs and Pop are queued after the scroll actions and this QSync call.
			m_Actions.QSync ();
			for (int i = 0; i < m_EntityList.Count; ++i) {
				m_Actions.QAction (m_EntityList [i], new FadeAlpha (0.0f), 0.0, 1.0);
			}
			m_Actions.QAction (m_Background, new FadeAlpha (0.0f), 0.0, 0.5);
			m_Actions.QSync ();
			// Popping from inside the queue leaves the state once the fade-outs have been queued
			// and run.
			m_Actions.QFunc (() => Pop (), 0.0);
		}
		
		protected override void Wake ()
		{
		}

		/// <summary>
		/// Uses IsTriggered rather than IsButtonDown, so a key or button that is only being held
		/// does not abort.
		/// </summary>
		private bool UserAborted ()
		{
			return Gameplay.IsTriggered (Microsoft.Xna.Framework.Input.Keys.Enter) ||
				Gameplay.IsTriggered (Microsoft.Xna.Framework.Input.Keys.Escape) ||
					Gameplay.IsTriggered (Gameplay.PrimaryPlayerIndex, Microsoft.Xna.Framework.Input.Buttons.A) ||
					Gameplay.IsTriggered (Gameplay.PrimaryPlayerIndex, Microsoft.Xna.Framework.Input.Buttons.B) ||
					Gameplay.IsTriggered (Gameplay.PrimaryPlayerIndex, Microsoft.Xna.Framework.Input.Buttons.Start) ||
					Gameplay.IsTriggered (Gameplay.PrimaryPlayerIndex, Microsoft.Xna.Framework.Input.Buttons.Back);
		}
		
		protected override void Update (GameTime gameTime)
		{
			// m_Aborted makes the skip happen once; later presses during the quick fade-out are
			// ignored.
			if (!m_Aborted && UserAborted ()) {
				m_Aborted = true;
				// The rest of the normal sequence is dropped before the short fade-outs are
				// queued, so the two sequences do not both drive the same entities.
				m_Actions.Abort ();
				for (int i = 0; i < m_EntityList.Count; ++i) {
					m_Actions.QAction (m_EntityList [i].Id, new FadeAlpha (0.0f), null, 0.2);
				}
				m_Actions.QAction (m_Background, new FadeAlpha (0.0f), 0.0, 0.2);
				// Queued with 0.3 as its timing value, longer than the 0.2 fades.
				m_Actions.QFunc (() => Pop (), 0.3);
			}
		}
		
		protected override void Sleep ()
		{
		}
		
		/// <summary>
		/// Relies on Init having run, since m_EntityList is created there.
		/// </summary>
		protected override void ShutDown ()
		{
			Entity.Kill (m_Background);
			for (int i = 0; i < m_EntityList.Count; ++i) {
				Entity.Kill (m_EntityList[i].Id);
			}
		}
		
		public override string GetProfilingName ()
		{
			return "CreditsState";
		}
	}
}
