/*
 * A block curse that takes a fixed score penalty from every non-null player on each Advance and
 * shoots a short-lived lightning bolt from the block to that player's status panel. The nested
 * LightningBolt action creates an outer and an inner glowy segment. It swaps their textures at
 * random on each update to make them flicker, and it kills both entities on ShutDown. Init fades
 * the curse overlay in.
 */
using System;
using System.Collections.Generic;
using DaldeDex;
using Microsoft.Xna.Framework;
using DaldeDex.Graphics;
using DaldeDex.Logic;
using DaldeDex.Control;

namespace Annecto.CursedBlocks
{
	class SpiteCurse : Curse
	{
		private const int SPITEFUL_SCORE_PENALTY = 10;
		private const double ZAP_DURATION = 0.5;

		private static readonly string[] LIGHTNING_FRAMES = new string[]
		{
			"Textures/Lightning/light1",
			"Textures/Lightning/light2",
			"Textures/Lightning/light3",
			"Textures/Lightning/light4"
		};

		class LightningBolt : DaldeDex.Action
		{
			uint m_OuterBoltId;
			uint m_InnerBoltId;
			Vector2 m_P0;
			Vector2 m_P1;
			int m_FrameIndex;

			public LightningBolt(Vector2 p0, Vector2 p1)
			{
				m_P0 = p0;
				m_P1 = p1;
			}

			private void SetTextures(uint id)
			{
				// Apply the current lightning frame (for flicker effect)
				string texMap = LIGHTNING_FRAMES[m_FrameIndex];
				var ent = Entity.Find(id);
				if (ent != null)
				{
					var drawable = ent.Drawable;
					if (drawable != null)
					{
						drawable.CrepuscularMapName = texMap;
						drawable.DiffuseMapName = texMap;
						drawable.GlowMapName = texMap;
					}
				}
			}

			public override void Init()
			{
				m_OuterBoltId = Gameplay.CreateGlowyLineSegment(m_P0, m_P1, 0.98f, Color.Cyan, 0.3f, 0.65f, 0f);
				m_InnerBoltId = Gameplay.CreateGlowyLineSegment(m_P0, m_P1, 1f, Color.White, 0.125f);
				m_FrameIndex = 0;
				SetTextures(m_OuterBoltId);
				SetTextures(m_InnerBoltId);
			}

			public override void Update(double t)
			{
				base.Update(t);
				// Frames are picked independently on each update, so the same frame can repeat;
				// Init shows frame 0 until the first update.
				m_FrameIndex = Gameplay.Rand.Next(LIGHTNING_FRAMES.Length);
				SetTextures(m_OuterBoltId);
				SetTextures(m_InnerBoltId);
			}

			public override void ShutDown()
			{
				Entity.Kill(m_OuterBoltId);
				Entity.Kill(m_InnerBoltId);
			}

			public override bool RequiresSubject { get { return false; } }
			public override string Name { get { return "LightningBolt"; } }
		}

		public SpiteCurse(uint blockId) : base(blockId) { }

		protected override string OverlayTextureDiffuse { get { return "Textures/Blocks/spite"; } }
		protected override string OverlayTextureGlow { get { return "Textures/Blocks/spiteglow"; } }

		public override bool SuspendBlockFromBoard { get { return false; } }

		void Zap(Player player)
		{
			player.Score -= SPITEFUL_SCORE_PENALTY;

			var start = player.StatusPanelCenter;
			var end = BlockEntity.Position;
			// With start.X 100 and end.X 300, sign is -1 and end.X becomes 300 - 0.5 *
			// BLOCK_SCALE; a panel at the same X gives sign 0 and leaves the end at the block's
			// position.
			var sign = Math.Sign((start - end).X);
			// Moves the end point toward the player's side of the block by half a block.
			end.X += sign * Gameplay.BLOCK_SCALE * 0.5f;

			// The bolt runs from the shifted block point to the panel and is queued without a
			// subject, which matches its RequiresSubject of false.
			Actions.QAction(new LightningBolt(end, start), null, ZAP_DURATION);
		}

		public override void Advance(InGame inGameState, Board board, KeyValuePair<Coord, uint>[] boardBlocks)
		{
			foreach (var player in inGameState.Players)
			{
				if (player == null)
					continue;

				Zap(player);
			}
		}

		public override void Init()
		{
			// Initialize geometry
			base.Init();

			// Overlay begins in this state
			OverlayDrawable.Alpha = 0f;
			// Alpha starts at 0 to match the fades queued below, which take both alpha and glow
			// from 0 to 1.
			OverlayDrawable.GlowColor = Color.Red;

			// Timed fade-in
			Actions.QAction(OverlayEntity, new FadeAlpha(0f, 1f), null, 1.0);
			Actions.QAction(OverlayEntity, new FadeGlow(0f, 1f), 1.0, 1.0);
		}
	}
}
