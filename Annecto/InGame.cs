using System;
using System.Collections.Generic;
using System.Linq;
using Annecto.CursedBlocks;
using DaldeDex;
using DaldeDex.Graphics;
using DaldeDex.Logic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using DaldeDex.Control;
using TimedBlock = DaldeDex.Profiler.TimedBlock;
using Control = DaldeDex.Control;
using Action = DaldeDex.Action;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Annecto
{
	// InGame represents the entire playable game
	class InGame : GameState
	{
		public override string GetProfilingName()
		{
			return "InGame";
		}

		// MAGIC CONSTANTS
		public const int NO_PLAYER = -1;
		const int NO_COMBO = 0;

		const double LEVEL_TRANSIT_TIME = 2.0;

		const double CYCLE_HIGHLIGHT_TIME = 2.0; // How long for the trail to follow the cycle path
		const double CYCLE_APPRECIATION_TIME = 1.0; // How long to display the score and bask in the light
		const double CYCLE_COMPLETION_TIME = 3.0; // How long for the blocks to fly off screen

		const double COLUMN_FALLING_TIME = 1.0; // How long for the blocks to fall into place
		const double COLUMN_STAGGER_TIME = 0.3; // Time between successive blocks in a column falling into place

		public const double MAX_BOARD_SPAWN_TIME = 8.50; // This should be longer than FALLING_TIME + COLUMN_STAGGER_TIME * GRID_HEIGHT

		public const int SPAWN_Y = 8;

		const double ROTATE_POP_OUT_DELAY = 0.0;
		const double ROTATE_POP_OUT_TIME = 0.05;
		const double ROTATE_SPIN_DELAY = ROTATE_POP_OUT_DELAY + ROTATE_POP_OUT_TIME + 0.1;
		const double ROTATE_SPIN_TIME = 0.125;
		const double ROTATE_POP_IN_DELAY = 0.375;
		const double ROTATE_POP_IN_TIME = 0.100;
		const double ROTATE_REINSERT_DELAY = 0.475;

		const double ROTATE_DOUBLE_THRESHOLD = 0.3;

		Board m_Board;
		public LevelUi LevelUi { get; private set; }
		public Tutorial Tutorial { get; private set; }
        Player[] m_Players;

		// Columns hang for 1 second after a cycle is removed
		// Maps columnX -> data about the hanging column
		Dictionary<int, HangingColumn> m_FallingColumns;
		// Cycles that are completed but whose blocks are animating out
		List<Gameplay.CompletedCycle> m_PendingCycles;

		// We model rotation direction as a queue of actions that are active during
		// the process of rotation
		Dictionary<Coord, RotatingBlock> m_RotatingBlocks;

		// Debug lines
		List<uint> m_DebugLineIds;

		// Leveling up
		bool m_LevelingUp;
		bool m_InLevelTransition;
		Gameplay.Mode m_StartingMode;
		int m_NumCyclesInProgress;
		bool m_CyclesShouldntHappen;

		// Action queues
		ActionQueue m_CycleActions;
		ActionQueue m_RotationActions;
		ActionQueue m_FallingActions;
		public RestrictedActionQueueProxy SpellActions { get { return new RestrictedActionQueueProxy(m_SpellActions); } }
		ActionQueue m_SpellActions;

		// What combo level are we giving out? NO_COMBO means it's not a combo
		int m_ActivePlayer;
		int m_ActiveComboLevel;

		// Delegate that returns a list of all cursed blocks
		DaldeDex.Logic.Block.AlternativeBlockSource m_GetCursedBlocks;

		// Lets objects know when a double-rotate has happened so they don't get confused
		public Action<int> OnDoubleRotate;

		// Lets objects know when a cycle has been awarded to a player
		public Action<int> OnCycleAwarded;

		public System.Collections.Generic.IList<Player> Players { get { return m_Players; } }

		public TimeSpan TotalActiveTime { get; private set; }

		void QuickSave()
		{
		}

		string WhatBlock()
		{
			Block b = m_Board[m_Players[Gameplay.PrimaryPlayerIndex].CursorTarget];
			if (b != null)
			{
				return string.Format("({0},{1})", b.GridPosition.x, b.GridPosition.y);
			}
			else
			{
				return string.Empty;
			}
		}

		public void PreventBlockInsertion(Block block)
		{
			block.DontInsert = true;
		}

		void ProcessCompleteCycle(ref Gameplay.CompletedCycle completedCycle)
		{
			List<uint> blocks = completedCycle.CyclePath.Blocks;

			// Create our spell pattern array so we don't have to allocate later
			completedCycle.SpellPattern = new SpellPatternNode[blocks.Count];

			// Play a sound!
			AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CycleComplete");

			// Get some visuals going.
			Vector2 nodeCursorCenter = Vector2.Zero;
			Vector2 nodeCursorCurrentPosition = Vector2.Zero;
			Color highlightColor;

			if (m_Players[completedCycle.ScoringPlayerIndex] != null)
			{
                highlightColor = m_Players[completedCycle.ScoringPlayerIndex].Color;
			}
			else
			{
				highlightColor = CycleHighlightLine.DEFAULT_COLOR;
			}

			// Create a line segment entity for every line segment in the path.
			double segmentTime = CYCLE_HIGHLIGHT_TIME / blocks.Count;
			int i;
			for (i = 0; i < blocks.Count; i++)
			{
				// Get the spell pattern while we're at it

				// 	Get this block and its neighbors
				int prevIndex = i - 1;
				// The path is a closed loop, so the neighbours wrap. For a 4-block path, index 0
				// has prev 3 and next 1, and index 3 has next 0.
				if (prevIndex < 0) { prevIndex = blocks.Count - 1; }
				int nextIndex = (i + 1) % blocks.Count;
				Block thisBlock = Block.FromId(blocks[i]);

				// 	Calculate
				completedCycle.SpellPattern[i] = Gameplay.GetSpellPatternNode(thisBlock, blocks[prevIndex], blocks[nextIndex]);

				// For any winding other than Counterclockwise, the step is overwritten to point at the previous
				// block, so the pattern reads the same direction whatever the winding.
				if (completedCycle.Winding != Block.CycleWinding.Counterclockwise)
				{
					Coord diff = Block.FromId(blocks[prevIndex]).GridPosition - thisBlock.GridPosition;
					completedCycle.SpellPattern[i].StepToNextNode = (SpellDirection)(Block.Direction)diff;
				}

				// Get the bendy polyline as a set of points
				Vector2[] poly = Gameplay.GetBlockPolyline(thisBlock, blocks[prevIndex], blocks[nextIndex]);

				// Grab our origin as we go to calculate the spell pattern center
				if (i == 0)
				{
					nodeCursorCurrentPosition = poly[0];
				}
				else if (i == blocks.Count - 1)
				{
					// Poly[0] == poly[Length - 2]
					nodeCursorCenter = poly[poly.Length - 2];
				}

				// Create a line segment between each pair of points in the polyline
				double segmentDuration = segmentTime / (poly.Length - 1);
				for (int j = 0; j < poly.Length - 1; j++)
				{
					// Drawn-order is a problem because we're messing with the alpha;
					// if added the the same frame as the root action they will
					// be drawn in a non-deterministic order with respect to the others in the line,
					// so some segments are drawn over others, with respect to the others which
					// are drawn over them.

					// To fix this, we will add the root action to some time in the future, the first segment first.

					double delay = i * segmentTime + j * segmentDuration;

					// Create and add a CycleHighlightLine
					var thisSegment = new CycleHighlightLine(
						poly[j],
						poly[j + 1],
						completedCycle.Center,
						highlightColor,
						CycleHighlightLine.DEFAULT_GLOW,
						CycleHighlightLine.DEFAULT_CREP);
					m_CycleActions.QAction(thisSegment, delay, segmentDuration);
					// Every segment is killed at CYCLE_COMPLETION_TIME, whether or not its
					// highlight has finished.
					m_CycleActions.QKill(thisSegment.LineId, CYCLE_COMPLETION_TIME);
					LifeLink.AddChild(thisSegment.LineId);
				}
			}
		}

		void OnCycleFound(Path cyclePath, List<Block> interiorBlocks, Block.CycleWinding winding)
		{
			// Match the cycle to an awarding player
			// If one player triggered the cycle, give them points
			int scoringPlayerIndex = m_ActivePlayer;
			if (scoringPlayerIndex == NO_PLAYER)
			{
				// The start value is below any tick count, so the first block inserted by a player
				// always replaces it.
				long latestInsert = -long.MaxValue;
				Block thisBlock;
				foreach (uint blockId in cyclePath.Blocks)
				{
					thisBlock = Block.FromId(blockId);
					if (thisBlock.LastInsertionTime > latestInsert && thisBlock.LastInsertionPlayer != NO_PLAYER)
					{
						latestInsert = thisBlock.LastInsertionTime;
						scoringPlayerIndex = thisBlock.LastInsertionPlayer;
					}
				}
			}
			if (scoringPlayerIndex == NO_PLAYER)
			{
				// A cycle with no player behind it is treated as a logic error, not as an unscored
				// cycle.
				throw new InvalidOperationException("Cycle completed that was not the result of a particular player's action(s)!");
			}

			// Remember this cycle for later processing
			m_PendingCycles.Add(new Gameplay.CompletedCycle(cyclePath, interiorBlocks, scoringPlayerIndex, m_ActiveComboLevel, winding));
			if (m_CyclesShouldntHappen)
			{
				throw new InvalidOperationException("Somehow got a cycle between levels!");
			}

			// Every increment here must be matched by the decrement in OnCycleResolve's delayed
			// function or in ReplaceWithPartialRandomBoard. Until the count returns to zero,
			// EndLevelChange is never called.
			m_NumCyclesInProgress++;
		}

		void OnCycleResolve(Gameplay.CompletedCycle completedCycle)
		{
			using (new TimedBlock("OnCycleResolve"))
			{
			// A cycle was found by the logical Board, make it real:

			// Collect all the blocks in the cycle path and interior
			List<Block> blocksInCycle = new List<Block>();

			// 	Extract them from the logical cycle format and score them
			int cycleScore = 0;
			foreach (uint id in completedCycle.CyclePath.Blocks)
			{
				Block b = Block.FromId(id);
				// A missing block means its entity was already killed, for example by a board
				// replace. Continuing would score blocks that no longer exist.
				if (b == null) { throw new InvalidOperationException("Looks like a cycle was completed the frame before the level ended!"); }
				blocksInCycle.Add(b);
				b.BlockState = Block.BlockGameState.CyclePath;
				// Path blocks are worth 101 and interior blocks 503. A 4-block loop with 1
				// interior block scores 4*101 + 503 = 907 before the combo multiplier.
				cycleScore += 101;
			}
			foreach (Block b in completedCycle.InteriorBlocks)
			{
				blocksInCycle.Add(b);
				b.BlockState = Block.BlockGameState.CycleInterior;
				cycleScore += 503;
			}

			// Combos multiply scores
			if (completedCycle.ComboLevel > NO_COMBO)
			{
				cycleScore *= completedCycle.ComboLevel;
			}

			// Prepare a highlight path from the pending cycle arrays
			ProcessCompleteCycle(ref completedCycle);

			// Dim the lighting
			m_CycleActions.QAction(new SlideCrepuscularEmitter(completedCycle.Center, new SineUp(), 0.0625f), LEVEL_TRANSIT_TIME, 0.75);

            // Spells are only looked for in cycles below combo level 2.
            if (completedCycle.ComboLevel < 2)
            {
                SpellDefinition spell = SpellManager.GetSpellFromCycle(completedCycle);
                if (spell != null && completedCycle.ScoringPlayerIndex != NO_PLAYER)
                {
                    completedCycle.SpellFound = true;
                    // The spell is assigned after the completion delay, together with the score,
                    // not when the cycle is detected.
                    m_CycleActions.QFunc(() =>
                        {
                            m_Players[completedCycle.ScoringPlayerIndex].SpellSlot = spell;
                            Spellbook.FoundSpell(m_Players[completedCycle.ScoringPlayerIndex], spell);
                        }, CYCLE_COMPLETION_TIME);
                }
            }

            // Do we get a reward?
            CycleRewards.Visualizer rewardVisualizer = null;
            if (completedCycle.ScoringPlayerIndex != NO_PLAYER)
            {
                rewardVisualizer = CycleRewards.Evaluate(ref completedCycle, this);
            }

            // Copy variables not in the enclosure for the visualizer
            int scoringPlayerIndex = completedCycle.ScoringPlayerIndex;
            int comboLevel = completedCycle.ComboLevel;
            Vector2 cycleCenter = completedCycle.Center;
            int cycleSize = completedCycle.CyclePath.Blocks.Count + completedCycle.InteriorBlocks.Count;

            // Do what we actually need to do to the blocks: begin fading, partially insert
            foreach (Block b in blocksInCycle)
			{

                if (Curse.IsCursed(b.OwnerId))
                {
                    Curse c = Curse.Find(b.OwnerId);

                    // A disease curse the player can see cancels the whole cycle's score, not just
                    // this block's share. The score is captured by value and awarded later, so
                    // this has to happen before the QFunc below is queued.
                    if (c is DiseaseCurse && c.ShouldBeKnownToPlayer)
                    {
                        cycleScore = 0;
                    }

                    Curse.Remove(b.OwnerId, m_Board, this, scoringPlayerIndex);
                }

				// Unsealed here, while the block is killed only after the completion delay.
				m_Board.UnSeal(b.GridPosition);
				// The column refills at combo level + 1. When refill blocks land and close another
				// cycle, that cycle scores as a combo.
				SetFallingColumn(b.GridPosition.x, CYCLE_COMPLETION_TIME, scoringPlayerIndex, comboLevel + 1);
				m_CycleActions.QKill(b.OwnerId, CYCLE_COMPLETION_TIME);
			}

			// After a little while, the track will end and we can show our nice shiny reward
			m_CycleActions.QFunc(() =>
				{
					// Score points
					if (scoringPlayerIndex != NO_PLAYER)
					{
						m_Players[scoringPlayerIndex].Score += cycleScore;
						m_Players[scoringPlayerIndex].LevelCycles += 1;
						m_Players[scoringPlayerIndex].LevelLargestCycle = Math.Max(m_Players[scoringPlayerIndex].LevelLargestCycle, cycleSize);
					}
					LevelManager.IncrementCyclesCompleted();
					AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/CycleAppreciation");

					// Award player points for the cycle
					if (rewardVisualizer != null)
					{
						rewardVisualizer(m_CycleActions, LifeLink);
					}

					LevelUi.Refresh();
					if (OnCycleAwarded != null)
					{
						OnCycleAwarded(scoringPlayerIndex);
					}

					// Decremented only when the reward fires, so a level change waits until every
					// pending cycle has finished animating.
					m_NumCyclesInProgress--;
				}, CYCLE_COMPLETION_TIME);
			} // profiler
		}

		void BeginLevelChange(int levelIndex)
		{
			m_LevelingUp = true;
		}

		void EndLevelChange()
		{
			// Grab the next level and replace the board with it
			m_InLevelTransition = true;
			// The board swap runs partway through the transition, and the two flags are cleared
			// only after the new board has been requested.
			m_FallingActions.QFunc(() =>
				{
					ReplaceWithPartialRandomBoard(null);
					m_InLevelTransition = false;
					m_LevelingUp = false;
				}, LEVEL_TRANSIT_TIME - 0.5);
			// We need to stop the timer until the new blocks fall in
			LevelUi.AcquirePause();
			m_FallingActions.QFunc(() => { LevelUi.ReleasePause(); }, MAX_BOARD_SPAWN_TIME);
			LevelTransition.Fire(MAX_BOARD_SPAWN_TIME, this);

			// Reset level-specific player stats
			foreach (Player p in Players)
			{
				if (p != null)
				{
					p.LevelScore = 0;
					p.LevelCycles = 0;
					p.LevelLargestCycle = 0;
				}
			}
		}

        internal struct PreSpawnedBlock
        {
            public uint Id;
            public System.Action OnLand;
            public PreSpawnedBlock(uint id, System.Action onLand = null)
            {
                Id = id;
                OnLand = onLand;
            }
        }

        /// <summary>
        /// blocks that are replaced HAVE TO BE in cycles, or else they won't catch the completed cycle in death
        /// </summary>
        public void ReplaceWithPartialRandomBoard(IEnumerable<KeyValuePair<Coord, PreSpawnedBlock>> desiredBlocks)
        {
            Profiler.RequestSnapshot("ReplaceBoard");
            using (new TimedBlock("ReplaceWithPartialRandomBoard"))
            {
            // Clear any curses
            Curse.ShutDownAndClear(m_Board, this);

            // Free any pending cycles
            using (new TimedBlock("RWPRB.PendingCycles"))
            {
                // Pending cycles are discarded without being resolved, so the in-progress counter
                // is decremented for each one to keep it balanced.
                foreach (Gameplay.CompletedCycle cycle in m_PendingCycles)
                {
                    foreach (uint id in cycle.CyclePath.Blocks)
                    {
                        m_Board.UnSeal(Block.FromId(id).GridPosition);
                    }
                    foreach (Block block in cycle.InteriorBlocks)
                    {
                        m_Board.UnSeal(block.GridPosition);
                    }
                    m_NumCyclesInProgress--;
                }
                m_PendingCycles.Clear();
            }

            // Blow away the level, without cycle detection
            using (new TimedBlock("RWPRB.ClearBoard"))
            {
                m_Board.Clear(killEntities: true, unsealAll: true);
            }

            using (new TimedBlock("RWPRB.LingeringBlocks"))
            foreach (Block thisBlock in Entity.AllBlocks.ToArray())
            {
                // This Select is evaluated again for every block, so its cost grows with the
                // number of blocks times the size of desiredBlocks.
                if (desiredBlocks != null && desiredBlocks.Select(delegate(KeyValuePair<Coord, PreSpawnedBlock> kvPair) { return kvPair.Value.Id; }).Contains(thisBlock.OwnerId))
                {
                    continue;
                }

                Entity.Kill(thisBlock.OwnerId);
            }

            List<PreSpawnedBlock[]> spawnedColumns = GenerateRandomBoard(desiredBlocks);

            // Refill blocks land within the 2s column delay, and any cycle found during that
            // window throws in OnCycleFound.
            m_CyclesShouldntHappen = true;
            m_FallingActions.QFunc(() =>
                {
                    m_CyclesShouldntHappen = false;
                }, 2.0);

            using (new TimedBlock("RWPRB.PreSpawnedBlocks"))
            {
            if (desiredBlocks != null)
            {
                foreach (KeyValuePair<Coord, PreSpawnedBlock> kvPair in desiredBlocks)
                {
                    PreSpawnedBlock[] blocks = spawnedColumns[kvPair.Key.x + LevelManager.LEVELED_AREA_RADIUS];
                    blocks[kvPair.Key.y + LevelManager.LEVELED_AREA_RADIUS] = kvPair.Value;
                }
            }
            }

            using (new TimedBlock("RWPRB.SetFallingColumn"))
            {
            for (int idx = 0; idx < spawnedColumns.Count; idx++)
            {
                int columnX = idx - LevelManager.LEVELED_AREA_RADIUS;
                SetFallingColumn(columnX, 2.0, NO_PLAYER, 0, spawnedColumns[idx]);
            }
            }
            }
        }

		void OnNewBlock(Block block)
		{
            using (new TimedBlock("InGame.OnNewBlock"))
            {
                // Set the visual properties for the new block
                Entity blocksEntity;
                using (new TimedBlock("InGame.OnNewBlock: owner lookup"))
                {
                    blocksEntity = block.Owner;
                }
                Gameplay.SetDrawableBlockProperties(blocksEntity);
            }
		}

		void OnDeadBlock(Block block)
		{
            using (new TimedBlock("InGame.OnDeadBlock"))
            {
                Curse.Remove(block.OwnerId, m_Board, this, NO_PLAYER);
            }
		}

		public void InsertBlock(uint blockId, Coord gridPosition, int playerIndex, int comboLevel)
		{
			Block block = Block.FromId(blockId);
			if (block != null)
			{
				InsertBlock(block, gridPosition, playerIndex, comboLevel);
			}
		}

		public void InsertBlock(Block block, Coord gridPosition, int playerIndex, int comboLevel)
		{
            using (new TimedBlock("InGame.InsertBlock"))
            {
			    // Blocks marked through PreventBlockInsertion never reach the board, so they can
			    // never close a cycle or take a player's credit.
			    if (!block.DontInsert)
			    {
				    block.LastInsertionPlayer = playerIndex;
				    block.LastInsertionTime = TotalActiveTime.Ticks;
				    // The board assignment below can fire OnCycleFound synchronously, which reads
				    // m_ActivePlayer and m_ActiveComboLevel. They are set only for the length of
				    // this assignment and then reset. This is how a cycle gets attributed to the
				    // player who caused it.
				    m_ActivePlayer = playerIndex;
				    m_ActiveComboLevel = comboLevel;

				    m_Board[gridPosition] = block;

				    // Reset so a cycle found outside an insertion falls back to the last-insertion
				    // search in OnCycleFound.
				    m_ActiveComboLevel = NO_COMBO;
				    m_ActivePlayer = NO_PLAYER;
			    }
            }
		}

		internal void RotateBlock(Player player, Block.RotationType rotationType)
		{
			if (m_Board[player.CursorTarget] != null)
			{
				// Curses advance once per successful rotate, before the block is taken off the
				// board.
				Curse.AdvanceAll(this, m_Board);

				Block block = m_Board[player.CursorTarget];
				if (block == null)
				{
					return;
				}
				Entity blockEntity = block.Owner;
				uint blockId = block.OwnerId;
				Coord blockPos = block.GridPosition;
				// Rotated blocks can't be moved, that's just cheating
				block.BlockState = Block.BlockGameState.Rotating;
				block.LogicalRotate(m_Board, rotationType, false);
				// Scaling constants
				Vector2 idleScale = Vector2.One * Gameplay.REGULAR_BLOCK_DRAW_SCALE;
				Vector2 poppedScale = Vector2.One * Gameplay.REGULAR_BLOCK_DRAW_SCALE * 1.15f;
				// Orientation is a quarter-turn index, so orientation 3 gives 3π/2 radians.
				float finalAngle = (float)Math.PI / 2 * (int)block.Orientation;

				// Create a bubbly block outline, after the action queue resolves we'll kill this one
				Entity blockOutline = Entity.Create();
				blockOutline.Attach(new Drawable());
				blockOutline.Position = blockEntity.Position;
				blockOutline.Scale = blockEntity.Scale * 1.1f;
				blockOutline.Rotation = blockEntity.Rotation;
				blockOutline.Drawable.ZOrder = 0.45f;
				blockOutline.Drawable.IsGlowMapped = true;
				blockOutline.Drawable.IsNormalMapped = false;
				blockOutline.Drawable.GlowMapName = "Textures/Misc/square_outline";
				blockOutline.Drawable.DiffuseMapName = "Textures/Misc/square_outline";
				blockOutline.Drawable.GlowColor = player.Color;
				blockOutline.Drawable.GlowCoefficient = 0;
				blockOutline.Drawable.ModulationColor = player.Color;

				// Store the ID for safety; otherwise, the entity might not exist later in the queue
				uint outlineId = blockOutline.Id;

				// Auto-clean up
				LifeLink.AddChild(outlineId);

				// Logic:
				// 1) Set the board space to null
				// 2) If the player calls again with the same axis before a state finishes, rotate backwards
				// 3) Animate rotation (translate to center of rotation arc, rotate 90, translate back)
				Action syncOutlinePosition = m_RotationActions.QAction(new Control.SyncPosition(blockId, outlineId), null, ROTATE_REINSERT_DELAY);

				// Raise block draw-priority
				m_RotationActions.QFunc(() =>
					{
						Entity.Find(blockId).Drawable.ZOrder = .75f;
						Entity.Find(outlineId).Drawable.ZOrder = .8f;
					});

				// Flash the blocks' outline in its colors
				Action outlinePulse = m_RotationActions.QAction(outlineId, new Control.PulseGlow(4, 0, 1.0), null, ROTATE_POP_IN_DELAY);

				// Rotate SFX:
				AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/BlockRotate");

				// Pop out
				m_RotationActions.QAction(blockId, new Control.Scale(poppedScale, new SineUp()), ROTATE_POP_OUT_DELAY, ROTATE_POP_OUT_TIME);
				// Outline scales slightly larger
				m_RotationActions.QAction(outlineId, new Control.Scale(poppedScale * 1.1f, new SineUp()), ROTATE_POP_OUT_DELAY, ROTATE_POP_OUT_TIME);

				// Rotate
				Action rotateBlock = m_RotationActions.QAction(blockId, new Control.Rotate(finalAngle, new SineDown()), ROTATE_SPIN_DELAY, ROTATE_SPIN_TIME);
				// Rotate outline
				Action rotateOutline = m_RotationActions.QAction(outlineId, new Control.Rotate(finalAngle, new SineDown()), ROTATE_SPIN_DELAY, ROTATE_SPIN_TIME);


				// Pop back in
				Action scaleBlock = m_RotationActions.QAction(blockId, new Control.Scale(poppedScale, idleScale, new SineUp()), ROTATE_POP_IN_DELAY, ROTATE_POP_IN_TIME);
				// Outline pops back in
				Action scaleOutline = m_RotationActions.QAction(outlineId, new Control.Scale(poppedScale * 1.1f, idleScale, new SineUp()), ROTATE_POP_IN_DELAY, ROTATE_POP_IN_TIME);

				// Insert back into the board, reset draw priority, and begin ticking
				int playerIndex = player.Index;
				Action insertReturnToGame = m_RotationActions.QFunc(() =>
					{
						Entity rotatedEntity = Entity.Find(blockId);
						// The reinsert only happens if the map still holds this same block at this
						// position. If a column fall has removed the entry, the block is not
						// reinserted here; MakeBlockFallIn handles it instead.
						if (m_RotatingBlocks.ContainsKey(blockPos) && m_RotatingBlocks[blockPos].EntityId == blockId)
						{
							if (OnDoubleRotate != null && m_RotatingBlocks[blockPos].DoubleRotated)
							{
                                OnDoubleRotate(player.Index);
							}
							m_RotatingBlocks.Remove(blockPos);
							if (rotatedEntity != null)
							{
								// Reinserted at combo level 1, which leaves the score unchanged.
								InsertBlock(rotatedEntity.Block, blockPos, playerIndex, 1);
							}
						}

						if (rotatedEntity != null)
						{
							rotatedEntity.Block.BlockState = Block.BlockGameState.Normal;
							rotatedEntity.Drawable.ZOrder = .5f;
						}

						// Kill the outline
						Entity.Kill(outlineId);
					}, ROTATE_REINSERT_DELAY);

				// Remember what's going on with this block
				m_RotatingBlocks.Add(blockPos, new RotatingBlock(blockId, rotationType, player, new Action[] { rotateBlock, rotateOutline }, new Action[] { syncOutlinePosition, outlinePulse }, new Action[] { scaleBlock, scaleOutline, insertReturnToGame }));
			}
			else if (m_RotatingBlocks.ContainsKey(player.CursorTarget))
			{
				// check for double-rotations here:

				RotatingBlock rb = m_RotatingBlocks[player.CursorTarget];

				// Valid combo criteria:
				if (!rb.DoubleRotated && rb.Direction == rotationType && rb.PlayerIndex == player.Index && rb.SecondsElapsed < ROTATE_DOUBLE_THRESHOLD)
				{
					Block blockInProgress = Block.FromId(rb.EntityId);
					// check that the rotate actions aren't done
					if (blockInProgress != null && rb.SpinActions[0].RemainingDuration > 0)
					{
						// Rotate the block and extend the actions
						blockInProgress.LogicalRotate(m_Board, rotationType, false);
						rb.DoubleRotated = true;

						// Take care of the weird typing problems; rotate is an action too
						foreach (Action a in rb.SpinActions)
						{
							// Spin and extendable actions both gain one more spin time. Delayable
							// actions are pushed back by the same amount, so pop-in and reinsert
							// still come after the longer spin.
							a.RemainingDuration += ROTATE_SPIN_TIME;
							a.TotalDuration += ROTATE_SPIN_TIME;
							((Control.Rotate)a).TargetAngle = (float)Math.PI / 2 * (int)blockInProgress.Orientation;
						}

						foreach (Action a in rb.ExtendableActions)
						{
							a.RemainingDuration += ROTATE_SPIN_TIME;
							a.TotalDuration += ROTATE_SPIN_TIME;
						}
						foreach (Action a in rb.DelayableActions)
						{
							a.RemainingDelay += ROTATE_SPIN_TIME;
						}
					}
				}
			}
			else
			{
				AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/BlockNoRotate0");
			}
		}

		/// <summary>
		/// Blocks that are off the board still occupy their cell: first rotating blocks, then
		/// cursed blocks. Column compaction therefore does not drop them into the gap.
		/// </summary>
		Block GetBlockAt(Coord c)
		{
			Block b = m_Board[c];
			if (b == null)
			{
				// Check for this coord in the dictionary of rotating blocks
				if (m_RotatingBlocks.ContainsKey(c))
				{
					b = Block.FromId(m_RotatingBlocks[c].EntityId);
				}
				else
				{
					foreach (KeyValuePair<uint, Curse> kvp in Curse.AllCursedBlocks)
					{
                        if (kvp.Value.Block != null)
                        {
                            if (kvp.Value.Block.GridPosition.Equals(c))
                            {
                                return kvp.Value.Block;
                            }
                        }
					}
				}
			}
			return b;
		}

		void MakeBlockFallIn(ActionQueue gameActions, int scoringPlayerIndex, int comboLevel, double fallDuration, int fallToX, int fallToY, Block fallingBlock, System.Action onLand, double fallDelay, double insertDelay)
		{
            // Wander to the destination
            Coord fallToHere = new Coord(fallToX, fallToY);
            uint fallingBlockId = fallingBlock.OwnerId;
            gameActions.QAction(fallingBlockId, new Control.Translate(Gameplay.BlockToWorld(fallToHere), new SineUp()), fallDelay, fallDuration);
            gameActions.QFunc(() =>
                {
                    if (Entity.Find(fallingBlockId) != null)
                    {
                        AnnectoGame.TheGame.Audio.PlaySoundOnceThisFrame("Audio/SFX/BlockLand");
                    }
                }, fallDelay + fallDuration);
            // GridPosition is set right away, while the board insert waits for insertDelay.
            fallingBlock.BlockState = Block.BlockGameState.Falling;
            fallingBlock.GridPosition = fallToHere;

            // Drop the block into the board as it lands
            gameActions.QFunc(() =>
                {
                    Entity fallingEntity = Entity.Find(fallingBlockId);
                    if (fallingEntity != null)
                    {
                        fallingEntity.Block.BlockState = Block.BlockGameState.Normal;

                        // A cursed block that suspends from the board lands without being
                        // inserted.
                        if (!Curse.IsCursed(fallingBlockId) || !Curse.Find(fallingBlockId).SuspendBlockFromBoard)
                        {
                            InsertBlock(fallingBlockId, fallToHere, scoringPlayerIndex, comboLevel);
                        }
                    }
                }, insertDelay);

            // Run onLand
            if (onLand != null)
            {
                gameActions.QFunc(() =>
                    {
                        using (var profile = new TimedBlock("MakeBlockFallIn.onLand"))
                        {
                            Entity block = Entity.Find(fallingBlockId);
                            if (block != null)
                            {
                                // onLand is skipped for blocks that have already been taken into a
                                // cycle, so its effect never applies to a block that is on its way
                                // out.
                                bool cycleInProgress = m_PendingCycles.Any
                                (
                                    cycle => cycle.CyclePath.Blocks.Contains(fallingBlockId) ||
                                    cycle.InteriorBlocks.Any(b => b.OwnerId == fallingBlockId)
                                );
                                if (!cycleInProgress)
                                {
                                    Block.BlockGameState blockState = block.Block.BlockState;
                                    if (blockState != Block.BlockGameState.CycleInterior
                                        && blockState != Block.BlockGameState.CyclePath)
                                    {
                                        onLand();
                                    }
                                }
                            }
                        }
                    }, insertDelay);
            }
		}

		internal void SetFallingColumn(int columnX, double fallDelay, int playerIndex, int comboLevel, PreSpawnedBlock[] preSpawnedBlocks)
		{
			if (!m_FallingColumns.ContainsKey(columnX))
			{
				m_FallingColumns.Add(columnX, new HangingColumn(fallDelay, playerIndex, comboLevel, preSpawnedBlocks));
			}
			else
			{
				// Keep the latest delay, the latest player/combo
				m_FallingColumns[columnX].SecondsUntilFall = Math.Max(fallDelay, m_FallingColumns[columnX].SecondsUntilFall);
				m_FallingColumns[columnX].PlayerIndex = playerIndex;
				m_FallingColumns[columnX].ComboLevel = comboLevel;
                m_FallingColumns[columnX].PreSpawnedBlocks = preSpawnedBlocks;
			}
		}

		internal void SetFallingColumn(int columnX, double fallDelay, int playerIndex, int comboLevel)
		{
			SetFallingColumn(columnX, fallDelay, playerIndex, comboLevel, null);
		}

        enum CompactingStatus { Open, NeedsCompacting }

		void ResolveFallingColumn(int columnX, HangingColumn hangingColumn)
		{
			int playerIndex = hangingColumn.PlayerIndex;
			int comboLevel = hangingColumn.ComboLevel;

			// Pour lava on this column
			CompactingStatus[] columnStatus = new CompactingStatus[LevelManager.LEVELED_AREA_RADIUS * 2 + 1];
			// Index 0 is the lowest y, -LEVELED_AREA_RADIUS. Compaction moves blocks toward index
			// 0 and leaves the gaps at the top.
			for (int yCoord = -LevelManager.LEVELED_AREA_RADIUS; yCoord <= LevelManager.LEVELED_AREA_RADIUS; yCoord++)
			{
				int arrayPos = yCoord + LevelManager.LEVELED_AREA_RADIUS;
				Block b = GetBlockAt(new Coord(columnX, yCoord));
				if (b != null)
				{
					columnStatus[arrayPos] = CompactingStatus.NeedsCompacting;
				}
				else
				{
					// Keep track of open spaces
					columnStatus[arrayPos] = CompactingStatus.Open;
				}
			}

			// Find blocks to move up, mark them for flowing as we go
			List<FallingBlock> fallingBlocks = new List<FallingBlock>();
			int writeIdx = 0;
			// This is a two-pointer pass: writeIdx counts the occupied cells already placed. With
			// statuses [N, O, N], the block at 2 moves to 1 and writeIdx ends at 2, so one new
			// block is needed.
			for (int readIdx = 0; readIdx < LevelManager.LEVELED_AREA_RADIUS * 2 + 1; readIdx++)
			{
				if (columnStatus[readIdx] == CompactingStatus.NeedsCompacting)
				{
					if (readIdx != writeIdx)
					{
						// Move this block up to the next open slot
						Coord gridPos = new Coord(columnX, readIdx - LevelManager.LEVELED_AREA_RADIUS);
						Block block = GetBlockAt(gridPos);
						if (block != null)
						{
							// A rotating block is taken out of the map instead of the board. Its
							// pending reinsert then sees the missing entry and does nothing.
							if (m_RotatingBlocks.ContainsKey(gridPos))
							{
								m_RotatingBlocks.Remove(gridPos);
							}
							else
							{
								m_Board[gridPos] = null;
							}

							fallingBlocks.Add(new FallingBlock(writeIdx - LevelManager.LEVELED_AREA_RADIUS, block));
						}
					}

					writeIdx++;
				}
			}

			// The number of empty spaces, the new blocks we have to generate
			int numNewBlocks = (LevelManager.LEVELED_AREA_RADIUS * 2 + 1) - writeIdx;

			const double STAGGER_MIN = 0.1;
			const double STAGGER_RANGE = 0.4;
			double[] staggerDist = new double[numNewBlocks];
			double staggerAccum = 0;
			for (int idx = 0; idx < numNewBlocks; idx++)
			{
				// Each gap is 0.1 to 0.5s, and the gaps add up, so new blocks arrive in order.
				// Gaps of 0.2 and 0.3 give delays of 0.2 and 0.5 and an insert at 1.5s.
				double staggerThis = (Gameplay.Rand.NextDouble()) * STAGGER_RANGE + STAGGER_MIN;
				staggerAccum += staggerThis;
				staggerDist[idx] = staggerAccum;
			}
			// Every block in the column, old or new, is inserted at the same moment, after the
			// last arrival, so a half-filled column is never checked for cycles.
			double insertDelay = staggerAccum + COLUMN_FALLING_TIME;

			// Let them all fall in!
			foreach (FallingBlock fb in fallingBlocks)
			{
				MakeBlockFallIn(m_FallingActions, playerIndex, comboLevel, 1.0, columnX, fb.FallToY, fb.Block, null, 0, insertDelay);
			}

			// Figure out where the top of this column should be so the new blocks have a place to fall from
			Coord newTopBlock = new Coord(columnX, LevelManager.LEVELED_AREA_RADIUS + 3);

			// Generate new blocks:
			for (int idx = 0; idx < numNewBlocks; idx++)
			{
				Entity newBlock;
				System.Action onLand;

				// Pre-spawned blocks fill the gaps from the bottom in array order. Any gaps left
				// over get freshly spawned blocks.
				if (hangingColumn.PreSpawnedBlocks != null && idx < hangingColumn.PreSpawnedBlocks.Length)
				{
					newBlock = Entity.Find(hangingColumn.PreSpawnedBlocks[idx].Id);
					onLand = hangingColumn.PreSpawnedBlocks[idx].OnLand;
				}
				else
				{
					newBlock = Entity.Create();
					LevelManager.SpawnBlock(newBlock, newTopBlock, new Coord(columnX, writeIdx - LevelManager.LEVELED_AREA_RADIUS), m_Board, true, out onLand);
				}

				MakeBlockFallIn(m_FallingActions, playerIndex, comboLevel, 1.0, columnX, writeIdx - LevelManager.LEVELED_AREA_RADIUS, newBlock.Block, onLand, staggerDist[idx], insertDelay);
				writeIdx++;
			}
		}

		/// <summary>
		/// The result is indexed by x + LEVELED_AREA_RADIUS, then y + LEVELED_AREA_RADIUS. Every
		/// cell but the desired blocks' is filled with a block that closes no cycle with them on
		/// the temporary board.
		/// </summary>
		List<PreSpawnedBlock[]> GenerateRandomBoard(IEnumerable<KeyValuePair<Coord, PreSpawnedBlock>> desiredBlocks)
        {
            using (new TimedBlock("GenerateRandomBoard"))
            {
			// Generates a new board with no cycles on it.

            Board generatedBoard;
            using (new TimedBlock("GRB.InitTempBoard"))
            {
                // Prepare a new temporary board to temporarily store our board in:
                generatedBoard = new Board();
                generatedBoard.Clear(killEntities: true, unsealAll: true);
            }

            List<PreSpawnedBlock[]> spawnedColumns;
            using (new TimedBlock("GRB.spawnedColumns"))
            {
                spawnedColumns = new List<PreSpawnedBlock[]>();
                for (int idxX = -LevelManager.LEVELED_AREA_RADIUS; idxX <= LevelManager.LEVELED_AREA_RADIUS; idxX++)
                {
                    spawnedColumns.Add(new PreSpawnedBlock[LevelManager.LEVELED_AREA_RADIUS * 2 + 1]);
                }
            }

            List<Coord> insertBlocksHere;
            using (new TimedBlock("GRB.insertBlocksHere"))
            {
                // The desired blocks go on first, so every cycle is closed by a generated block
                if (desiredBlocks != null)
                {
                    foreach (KeyValuePair<Coord, PreSpawnedBlock> kvPair in desiredBlocks)
                    {
                        generatedBoard[kvPair.Key] = Block.FromId(kvPair.Value.Id);
                    }
                }

                // Insert a bunch of random blocks into the temporary board and remove any cycles they make
                insertBlocksHere = new List<Coord>();
                for (int x = -LevelManager.LEVELED_AREA_RADIUS; x <= LevelManager.LEVELED_AREA_RADIUS; x++)
                {
                    for (int y = -LevelManager.LEVELED_AREA_RADIUS; y <= LevelManager.LEVELED_AREA_RADIUS; y++)
                    {
                        if (generatedBoard[new Coord(x, y)] == null)
                            insertBlocksHere.Add(new Coord(x, y));
                    }
                }
            }

			// Once a cycle is found, remove it and then keep going with the list
            List<uint> desiredIds = desiredBlocks == null ? new List<uint>() : desiredBlocks.Select(kvPair => kvPair.Value.Id).ToList();
            // Releases a block of a cycle so its cell is refilled; a desired block goes back in its
            // cell instead, as the cycle stays broken without its generated blocks
            System.Action<Block> release = thisBlock =>
            {
                if (desiredIds.Contains(thisBlock.OwnerId))
                {
                    generatedBoard[thisBlock.GridPosition] = thisBlock;
                    return;
                }
                insertBlocksHere.Add(thisBlock.GridPosition);
                generatedBoard[thisBlock.GridPosition] = null;
                Entity.Kill(thisBlock.OwnerId);
            };
            Board.CycleCallback onCycle = delegate(Path cyclePath, List<Block> interiorBlocks, Block.CycleWinding cycleWinding)
            {
                using (new TimedBlock("GRB.onCycle"))
                {
                // Free the blocks in the cycle
                foreach (uint id in cyclePath.Blocks)
                {
                    Block thisBlock = Block.FromId(id);
                    if (thisBlock != null)
                    {
                        generatedBoard.UnSeal(thisBlock.GridPosition);
                    }
                }

                // Release the blocks in the cycle, and the blocks they replace
                foreach (uint id in cyclePath.Blocks)
                {
                    Block thisBlock = Block.FromId(id);
                    if (thisBlock != null)
                    {
                        release(thisBlock);
                    }
                }

                // Release the blocks in the interior, and the blocks they replace
                foreach (Block thisBlock in interiorBlocks)
                {
                    generatedBoard.UnSeal(thisBlock.GridPosition);
                    release(thisBlock);
                }
            }
            };
            generatedBoard.OnCycle += onCycle;

            using (new TimedBlock("GRB.MainLoop"))
            {
                // Keep inserting blocks until all cycles are destroyed
                while (insertBlocksHere.Count > 0)
                {
                    Coord[] openList;
                    using (new TimedBlock("GRB.SwapOpenList"))
                    {
                        openList = insertBlocksHere.ToArray();
                        insertBlocksHere.Clear();
                    }

                    foreach (Coord openCoord in openList)
                    {
                        Entity colorBlock;
                        System.Action onLand;
                        using (new TimedBlock("GRB.CreateBlock"))
                        {
                            colorBlock = Entity.Create();
                            LevelManager.SpawnBlock(colorBlock, new Coord(openCoord.x, SPAWN_Y), openCoord, generatedBoard, false, out onLand);
                        }
                        using (new TimedBlock("GRB.InsertBlock"))
                        {
                            generatedBoard[openCoord] = colorBlock.Block;
                        }
                        // A refill overwrites the entry for its cell, so each cell ends up holding
                        // the last block that survived.
                        spawnedColumns[openCoord.x + LevelManager.LEVELED_AREA_RADIUS][openCoord.y + LevelManager.LEVELED_AREA_RADIUS] = new PreSpawnedBlock(colorBlock.Id, onLand);
                    }
                }
            }

            // Cleanup
            using (new TimedBlock("GRB.CleanupTempBoard"))
            {
                // The handler is detached before Clear so clearing the temporary board does not
                // start the removal logic again.
                generatedBoard.OnCycle -= onCycle;
                generatedBoard.Clear();
            }
            return spawnedColumns;
            }
        }

		bool IsGamerPrimary(Gamer g)
		{
			return ((SignedInGamer)g).PlayerIndex == (PlayerIndex)Gameplay.PrimaryPlayerIndex;
		}

		// Initial game state, pass the specific mode you want to start the game in here
		public InGame(Gameplay.Mode mode)
		{
			m_StartingMode = mode;
		}

		protected override void Init()
		{
		Profiler.RequestSnapshot("InGameInit");
		using (new TimedBlock("InGame.Init"))
		{
			Gameplay.CurrentMode = m_StartingMode;

			TotalActiveTime = new TimeSpan(0);

			// Debounce sound effects:
			AnnectoGame.TheGame.Audio.SetSoundLimit("Audio/SFX/BlockLand", TimeSpan.FromMilliseconds(66));

			// The DebugLines thingie:
			m_DebugLineIds = new List<uint>();

			// Players are indexed by controller PlayerIndex, from 0 to 3. Unused slots stay null,
			// and every loop over players skips them.
			m_Players = new Player[4];

			// Create players if there are players:
			if (Gamer.SignedInGamers.Count > 0)
			{
				if (Gameplay.CurrentMode == Gameplay.Mode.SinglePlayer)
				{
					m_Players[Gameplay.PrimaryPlayerIndex] = new Player(Gameplay.GamerForPlayerIndex(Gameplay.PrimaryPlayerIndex));
					m_Players[Gameplay.PrimaryPlayerIndex].Init();
				}
				else
				{
					foreach (SignedInGamer sig in Gamer.SignedInGamers)
					{
						int idx = (int)sig.PlayerIndex;
						m_Players[idx] = new Player(sig);
						m_Players[idx].Init();
					}
				}
			}
			else
			{
				// With no signed-in gamer the state pops itself, but setup below still runs.
				GameState.Pop();
			}

			m_CycleActions = new ActionQueue();
			m_RotationActions = new ActionQueue();
			m_FallingActions = new ActionQueue();
			m_SpellActions = new ActionQueue();
			m_PendingCycles = new List<Gameplay.CompletedCycle>();
			m_FallingColumns = new Dictionary<int, HangingColumn>();
			m_RotatingBlocks = new Dictionary<Coord, RotatingBlock>();

			m_LevelingUp = false;
			m_InLevelTransition = false;
			m_NumCyclesInProgress = 0;

			// Deal with new blocks in particular ways
			Block.OnAttach += OnNewBlock;
			Block.OnDetach += OnDeadBlock;

			m_ActivePlayer = NO_PLAYER;
			m_ActiveComboLevel = NO_COMBO;

			// Instantiate the LevelUi:
			LevelUi = new LevelUi();
			// Initialize it properly
			LevelUi.Init();

			// Set up the tutorial
			using (new TimedBlock("Tutorial.Init"))
			{
				Tutorial = new Tutorial();
				Tutorial.Init(this);
			}



			// Set up the game levels and UI
			m_Board = new Board();
			m_Board.OnCycle += OnCycleFound;

			// Set up the level manager
			LevelManager.OnLevelChange += BeginLevelChange;
			LevelManager.Reset();

			// Instantiate the delegate that gets cursed entities
			m_GetCursedBlocks = delegate
				{
					List<Block> cursedBlocks = new List<Block>();
					Block b;
					foreach (KeyValuePair<uint, Curse> kvp in Curse.AllCursedBlocks)
					{
						b = kvp.Value.Block;
						if (b != null)
						{
							cursedBlocks.Add(b);
						}
					}
					return cursedBlocks;
				};
			// Associate it with the board
			m_Board.GetAlternativeBlocks = m_GetCursedBlocks;
		}
		}

		protected override void Wake()
		{
			// Listen for block attach/detach events again
			Block.OnAttach += OnNewBlock;
			Block.OnDetach += OnDeadBlock;

			// Restore level change events:
			LevelTransition.Wake();
		}

		// Viva el update!
		protected override void Update(GameTime gameTime)
		{
			TotalActiveTime += gameTime.ElapsedGameTime;

			// Only update players if there's no ongoing level change
			if (!m_LevelingUp)
			{
				for (int idx = 0; idx < 4; idx++)
				{
					if (m_Players[idx] != null)
					{
						// Pass off the logical board so we can find blocks under the target
						m_Players[idx].Update(gameTime, m_Board, this);
					}
				}
			}

			using (new TimedBlock("InGame.AQ"))
			{
				// Process all the action queues
				using (new TimedBlock("InGame.m_CycleActions"))
				{
					m_CycleActions.Update(gameTime);
				}
				using (new TimedBlock("InGame.m_RotationActions"))
				{
					m_RotationActions.Update(gameTime);
				}
				using (new TimedBlock("InGame.m_FallingActions"))
				{
					m_FallingActions.Update(gameTime);
				}
				using (new TimedBlock("InGame.m_SpellActions"))
				{
					m_SpellActions.Update(gameTime);
				}
			}

			// Burble
			Curse.UpdateAll(gameTime);

            if (!m_LevelingUp)
			{
                // Update level time on the ui
                LevelUi.Update(gameTime);

                // If clock finally expired, the level is over!
                if (LevelUi.SecondsRemaining <= 0 && m_CycleActions.Count == 0)
                {
                    GameState.Push(new GameOver(Players));
                }
			}

			// Update the tutorial if applicable
			if (m_StartingMode == Gameplay.Mode.SinglePlayer)
			{
				Tutorial.Update(gameTime, this);
			}

			// Update level change events:
			LevelTransition.Update(gameTime);

			// (!!!) Process the completion events we've queued up
			// Left over from old code that put a delay between the logical cycle and the visible cycle,
			// meaning we had to remember each cycle from the start of the highlight action to the end
			// so we could fade out its blocks.
			foreach (Gameplay.CompletedCycle completedCycle in m_PendingCycles)
			{
				OnCycleResolve(completedCycle);
			}
			m_PendingCycles.Clear();

			// Update falling columns
			using (new TimedBlock("InGame.Update.m_FallingColumns"))
			{
			// While leveling up, hanging columns are neither counted down nor resolved.
			if (!m_LevelingUp && m_FallingColumns.Count > 0)
			{
				List<int> fallingColumnFadeOut = new List<int>();
				foreach (KeyValuePair<int, HangingColumn> keyVal in m_FallingColumns)
				{
					if (keyVal.Value.SecondsUntilFall <= 0)
					{
						ResolveFallingColumn(keyVal.Key, keyVal.Value);
						fallingColumnFadeOut.Add(keyVal.Key);
					}
					else
					{
						m_FallingColumns[keyVal.Key].SecondsUntilFall -= gameTime.ElapsedGameTime.TotalSeconds;
					}
				}
				foreach (int idx in fallingColumnFadeOut)
				{
					m_FallingColumns.Remove(idx);
				}
			}
			}

			// Tick any rotating blocks
			foreach (KeyValuePair<Coord, RotatingBlock> keyVal in m_RotatingBlocks)
			{
				keyVal.Value.SecondsElapsed += gameTime.ElapsedGameTime.TotalSeconds;
			}

            // See if the level is over:
			if (m_LevelingUp && !m_InLevelTransition && m_NumCyclesInProgress < 1)
			{
				EndLevelChange();
			}

			// Globalize my lights
			AnnectoGame.TheGame.Graphics.GlobalLights[0].Color = Colors.Light0;
			AnnectoGame.TheGame.Graphics.GlobalLights[1].Color = Colors.Light1;
			AnnectoGame.TheGame.Graphics.GlobalLights[2].Color = Colors.Light2;
			AnnectoGame.TheGame.Graphics.GlobalLights[3].Color = Colors.Light3;
			AnnectoGame.TheGame.Graphics.GlobalLights[0].Attenuation = 1.00f;
			AnnectoGame.TheGame.Graphics.GlobalLights[1].Attenuation = 1.00f;
			AnnectoGame.TheGame.Graphics.GlobalLights[2].Attenuation = 1.00f;
			AnnectoGame.TheGame.Graphics.GlobalLights[3].Attenuation = 1.00f;
		}

		protected override void Sleep()
		{
			// Darken the scene with the curtain
			Entity curtain = Entity.Create();
			curtain.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
			curtain.Drawable.IsDiffuseMapped = true;
			curtain.Drawable.IsGlowMapped = false;
			curtain.Drawable.IsLit = false;
			curtain.Drawable.IsNormalMapped = false;
			curtain.Drawable.EmitGodRays = false;
			curtain.Drawable.DiffuseMapName = "Textures/Misc/White1x1";
			curtain.Drawable.ModulationColor = Color.Black;
			curtain.Drawable.ZOrder = 0.501f;
			curtain.Drawable.Alpha = 0f;
			curtain.Position = Gameplay.BlockToWorld(Coord.Zero);
			curtain.Scale = Vector2.One * 100;

			Gameplay.UiActions.QAction(curtain, new FadeAlpha(0.9f), 0, ROTATE_SPIN_TIME);

			LifeLink.AddChild(curtain);
			uint curtainId = curtain.Id;

			// The curtain fade-out is queued on the spell queue, so it runs when that queue runs
			// next.
			m_SpellActions.QFunc(() =>
				{
					Gameplay.UiActions.QAction(curtainId, new FadeAlpha(0.0f), 0, ROTATE_SPIN_TIME);
					Gameplay.UiActions.QKill(curtainId, ROTATE_SPIN_TIME);
				});

			// Dissociate
			Block.OnAttach -= OnNewBlock;
			Block.OnDetach -= OnDeadBlock;

			LevelTransition.Sleep();
		}

		protected override void ShutDown()
		{
			Curse.ShutDownAndClear(m_Board, this);
			foreach (uint id in m_DebugLineIds)
			{
				AnnectoGame.TheGame.Graphics.RemoveDebugTextLine(id);
			}
			foreach (Player p in m_Players)
			{
				if (p != null)
				{
					p.ShutDown();
				}
			}
			Block.OnAttach -= OnNewBlock;
			Block.OnDetach -= OnDeadBlock;

			// Stop listening for new LevelNodes and "lose" any ongoing level transitions
			LevelManager.OnLevelChange -= BeginLevelChange;

			m_Board.Clear();

			LevelTransition.Abort();

			LevelUi.ShutDown();

			Tutorial.ShutDown();

			// Clean up all dead blocks
			foreach (Block b in Entity.AllBlocks.ToArray())
			{
				Entity.Kill(b.OwnerId);
			}
		}

		// Represents a cycle in progress animating its highlight line
		public class CycleHighlightLine : Action
		{
			public static Color DEFAULT_COLOR = Color.OrangeRed;
			public const float WIDTH = 0.0625f;
			public const float DEFAULT_GLOW = 0.7f;
			public const float DEFAULT_CREP = 1.0f;

			uint m_LineId;
			Vector2 m_Start, m_End, m_Direction;
			float m_FullLength;
			Color m_Color;
			float m_GlowCoeff, m_CrepCoeff;
			Vector2? m_CycleCenter;

			public CycleHighlightLine(Vector2 p0, Vector2 p1, Vector2? cycleCenter) : this(p0, p1, cycleCenter, DEFAULT_COLOR, DEFAULT_GLOW, DEFAULT_CREP)
			{
			}

			public CycleHighlightLine(Vector2 p0, Vector2 p1, Vector2? cycleCenter, Color color, float glow, float crep)
			{
				m_Start = p0; m_End = p1;
				m_FullLength = (m_End - m_Start).Length();
				m_Direction = ((m_End - m_Start) / m_FullLength);
				m_LineId = Entity.Create().Id;
				m_Color = color;
				m_GlowCoeff = glow;
				m_CrepCoeff = crep;
				m_CycleCenter = cycleCenter;
			}

			public uint LineId { get { return m_LineId; } }

			public override void Init()
			{
				Gameplay.CreateGlowyLineSegment(m_LineId, m_Start, m_End, 0.52f, m_Color, WIDTH, m_GlowCoeff, m_CrepCoeff);
				// update it forcibly to its latest position
				Update(0);
			}

			public override void Update(double t)
			{
				Entity lineEntity = Entity.Find(m_LineId);
				if (lineEntity != null)
				{
					// Scale it down to "show" the non-representable end
					float lengthNow = (float)(t * m_FullLength);
					lineEntity.Scale = new Vector2(lengthNow, WIDTH);
					// Pull it back into place since we're scaling around the center
					lineEntity.Position = m_Start + m_Direction * lengthNow * 0.5f;
					if (m_CycleCenter != null)
					{
						Vector2 lerpPoint = m_Start + m_Direction * lengthNow;
						Vector2 offset = lerpPoint - m_CycleCenter.Value;
						if (offset.LengthSquared() > 0.0001f) { offset.Normalize(); }
						// The ray emitter follows a point 2.5 units from the center, on the side
						// opposite the tip, and eases toward it at rate WIDTH each update.
						Vector2 rayTarget = m_CycleCenter.Value - offset * 2.5f;
						AnnectoGame.TheGame.Graphics.CrepuscularRayEmissionPosition = Vector2.Lerp(AnnectoGame.TheGame.Graphics.CrepuscularRayEmissionPosition, rayTarget, WIDTH);
					}
				}
			}

			public override void ShutDown()
			{
				// Snap it to its destination.
				Update(1);
			}

			public override bool RequiresSubject
			{
				get { return false; }
			}

			public override string Name
			{
				get { return "CycleHighlightLine"; }
			}
		}

		// Slides the crepuscular rays to a destination
		public class SlideCrepuscularEmitter : Action
		{
			Vector2 m_Destination, m_Start;
			Interpolation m_Interp;
			float m_LerpStrength;

			public SlideCrepuscularEmitter(Vector2 dest, Interpolation controller, float lerpStrength)
			{
				m_Destination = dest;
				m_Interp = controller;
				m_LerpStrength = lerpStrength;
			}

			public override void Init()
			{
				m_Start = AnnectoGame.TheGame.Graphics.CrepuscularRayEmissionPosition;
			}

			public override void Update(double t)
			{
				Vector2 posNow = m_Interp.Evaluate(t, m_Start, m_Destination);

				AnnectoGame.TheGame.Graphics.CrepuscularRayEmissionPosition = Vector2.Lerp(AnnectoGame.TheGame.Graphics.CrepuscularRayEmissionPosition, posNow, m_LerpStrength);
			}

			public override void ShutDown()
			{
			}

			public override bool RequiresSubject
			{
				get { return false; }
			}

			public override string Name
			{
				get { return "SlideCrepuscularEmitter"; }
			}
		}

		struct FallingBlock
		{
			public int FallToY;
			public Block Block;

			public FallingBlock(int fallToY, Block block)
			{
				FallToY = fallToY;
				Block = block;
			}
		}

		class HangingColumn
		{
			// The time at which this falling column collapses fully and completes the cycle it represents
			public double SecondsUntilFall;
			// The player whose cycle this column represents
			public int PlayerIndex;
			public int ComboLevel;
			public PreSpawnedBlock[] PreSpawnedBlocks;

			public HangingColumn(double delay, int playerIndex, int comboLevel, PreSpawnedBlock[] preSpawnedBlocks)
			{
				SecondsUntilFall = delay;
				PlayerIndex = playerIndex;
				ComboLevel = comboLevel;
                PreSpawnedBlocks = preSpawnedBlocks;
			}
		}

		class RotatingBlock
		{
			uint m_Id;
			Block.RotationType m_Type;
			int m_PlayerIndex;
			Action[] m_SpinActions;
			Action[] m_ExtendableActions;
			Action[] m_DelayableActions;

			public double SecondsElapsed;
			public bool DoubleRotated;

			public RotatingBlock(uint id, Block.RotationType rotationType, Player player, Action[] spinActions, Action[] extendableActions, Action[] delayableActions)
			{
				m_Id = id;
				m_Type = rotationType;
				m_PlayerIndex = player.Index;
				m_SpinActions = spinActions;
				m_ExtendableActions = extendableActions;
				m_DelayableActions = delayableActions;
				SecondsElapsed = 0;
				DoubleRotated = false;
			}

			public uint EntityId { get { return m_Id; } }
			public Block.RotationType Direction { get { return m_Type; } }
			public int PlayerIndex { get { return m_PlayerIndex; } }
			public Action[] SpinActions { get { return m_SpinActions; } }
			public Action[] ExtendableActions { get { return m_ExtendableActions; } }
			public Action[] DelayableActions { get { return m_DelayableActions; } }
		}
	}
}
