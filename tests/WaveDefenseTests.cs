/*
 * Checks the flow of a Wave Defense round: wave timing and size, how WaveManager counts waves,
 * fighters left once the last wave is cleared, and the screen shown after the round, plus tests of
 * the upsell and results screens. Waves bring 2, 4 and 6 fighters after five-second breaks, and
 * ShootDownEveryWave kills each fighter as soon as it appears in Global.instance.enemyEntities.
 * Guide.SimulateTrialMode is process-wide, so tests that clear it set it back to true in finally
 * blocks.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ABB.Tests
{
    public class WaveDefenseTests
    {
        static Frames StartWaveDefense()
        {
            Frames frames = new Frames();
            // Enter on the main menu's first entry starts Wave Defense, and one frame lets the
            // change take effect.
            frames.Press(Keys.Enter);
            frames.Run(1);
            return frames;
        }

        /// <summary>Shoots down every fighter of the three waves as soon as it is placed; the
        /// round is over on the next frame.</summary>
        static void ShootDownEveryWave(Frames frames)
        {
            PlayerEntity player = (PlayerEntity)Gamer.SignedInGamers[0].Tag;
            int shotDown = 0;
            // The loop stops at 2 + 4 + 6 = 12 kills, the three wave sizes, or after 60 * 60 =
            // 3600 frames.
            for (int frame = 0; frame < 60 * 60 && shotDown < 2 + 4 + 6; frame++)
            {
                frames.Run(1);
                // needRespawn marks fighters already dead, so each fighter is counted once; the
                // list is copied before TakeDamage runs.
                foreach (FighterAI fighter in Global.instance.enemyEntities.Where(f => !f.needRespawn).ToList())
                {
                    fighter.TakeDamage(1000, player, false);
                    shotDown++;
                }
            }
            frames.Run(1);
        }

        [Fact]
        public void TheLastWaveEndsTheRoundAndTenSecondsLaterTheUpsellOrTheResults()
        {
            try
            {
                using (Frames frames = StartWaveDefense())
                {
                    ShootDownEveryWave(frames);
                    // The next screen comes ten seconds after the round ends: still Wave Defense
                    // at 9.8 s and gone by 10.1 s.
                    frames.RunSeconds(9.8);
                    frames.State<WaveDefenseGameState>();
                    frames.RunSeconds(0.3);
                    // In trial mode the round leads to the upsell, and the score equals the twelve
                    // kills.
                    frames.State<UpsellState>();
                    Assert.Equal(2 + 4 + 6, ((PlayerEntity)Gamer.SignedInGamers[0].Tag).Score);
                }

                // With trial mode off, the same round end leads straight to the results for the
                // menu user alone.
                Guide.SimulateTrialMode = false;
                using (Frames frames = StartWaveDefense())
                {
                    ShootDownEveryWave(frames);
                    frames.RunSeconds(10.1);
                    frames.State<PostGameState>();
                    Assert.Equal("WAVE DEFENSE", Global.instance.postGameData.gameMode);
                    Assert.Same(Gamer.SignedInGamers[Global.instance.MenuUser], Global.instance.postGameData.gamerList.Single());
                }
            }
            finally
            {
                Guide.SimulateTrialMode = true;
            }
        }

        [Fact]
        public void FightersStillInPlayTurnOnceTheRoundIsOver()
        {
            using (Frames frames = StartWaveDefense())
            {
                ShootDownEveryWave(frames);
                FighterAI fighter = new FighterAI();
                fighter.Reset(new Vector3(0, 450, 600));
                Global.instance.enemyEntities.Add(fighter);
                // Placed once the round is over, the fighter turns: 30 frames add 0.5 to its yaw,
                // compared to three decimals.
                float yaw = fighter.GetRotation().Y;
                frames.Run(30);
                Assert.Equal(yaw + 0.5f, fighter.GetRotation().Y, 3);
            }
        }

        [Fact]
        public void WavesComeAfterFiveSecondBreaksAndGrow()
        {
            using (Frames frames = StartWaveDefense())
            {
                // No fighters 4.9 s into the round and the first wave's 2 by 5.1 s; killing them
                // starts another five-second break before 4 arrive.
                frames.RunSeconds(4.9);
                Assert.Empty(Global.instance.enemyEntities);
                frames.RunSeconds(0.2);
                Assert.Equal(2, Global.instance.enemyEntities.Count);

                Global.instance.enemyEntities.ForEach(f => f.TakeDamage(1000, null, false));
                frames.RunSeconds(4.9);
                Assert.Empty(Global.instance.enemyEntities);
                frames.RunSeconds(0.2);
                Assert.Equal(4, Global.instance.enemyEntities.Count);
            }
        }

        [Fact]
        public void WaveNumbersCountFromZeroAndTheLastWaveCompletesAll()
        {
            using (Frames frames = new Frames())
            {
                WaveManager waves = new WaveManager();
                // WaveManager runs here outside a game; after Initialise, waveComplete is already
                // true, so the first wave can start.
                waves.Initialise(null);
                Assert.True(waves.waveComplete);
                for (int wave = 0; wave < 3; wave++)
                {
                    waves.StartNextWave();
                    Assert.Equal(wave, waves.currentWaveNo);
                    Assert.False(waves.waveComplete);
                    // Each fighter is revived with Reset before the 1000-damage kill, and one
                    // Update then marks the wave complete.
                    Global.instance.enemyEntities.ForEach(f => { f.Reset(Vector3.Zero); f.TakeDamage(1000, null, false); });
                    waves.Update(new GameTime());
                    Assert.True(waves.waveComplete);
                    // Only the third wave, number 2, sets allWavesComplete.
                    Assert.Equal(wave == 2, waves.allWavesComplete);
                }
            }
        }
    }

    public class UpsellAndResultsTests
    {
        static Frames OpenUpsell()
        {
            Frames frames = new Frames();
            // Results data for one gamer are prepared as a finished round would leave them, then
            // Upsell is opened directly.
            Global.instance.postGameData = new PostGameData { gameMode = "WAVE DEFENSE" };
            Global.instance.postGameData.gamerList.Add(Gamer.SignedInGamers[0]);
            StateManager.instance.ChangeState(GameState.Upsell);
            frames.Run(1);
            frames.State<UpsellState>();
            return frames;
        }

        [Fact]
        public void UpsellXKeepsTheTrialAndAGoesToTheResults()
        {
            using (Frames frames = OpenUpsell())
            {
                // X keeps the trial: five frames later the upsell is still shown and trial mode is
                // still on.
                frames.Press(Keys.X);
                frames.Run(5);
                frames.State<UpsellState>();
                Assert.True(Global.instance.IsInTrialMode);

                // Enter moves on to the local results at once, without an extra frame.
                frames.Press(Keys.Enter);
                frames.State<PostGameState>();
                Assert.Equal(GameState.LocalPostGame, StateManager.instance.CurrentGameState);
            }
        }

        [Fact]
        public void UpsellMovesOnByItselfOnceTheTrialEnds()
        {
            try
            {
                using (Frames frames = OpenUpsell())
                {
                    // Leaving trial mode while the upsell is shown makes it move on to results by
                    // itself within two frames.
                    Guide.SimulateTrialMode = false;
                    frames.Run(2);
                    frames.State<PostGameState>();
                }
            }
            finally
            {
                Guide.SimulateTrialMode = true;
            }
        }

        [Fact]
        public void ResultsShowTheGameAndAReturnsToTheMenu()
        {
            using (Frames frames = OpenUpsell())
            {
                // With a winning side set, results are told apart from the upsell by pixel 0 and
                // by white pixels in the drawing.
                Global.instance.postGameData.winningSide = Entity.Side.Red;
                Color[] upsell = frames.Draw();
                frames.Press(Keys.Enter);
                frames.State<PostGameState>();
                Color[] results = frames.Draw();
                Assert.NotEqual(upsell[0], results[0]);
                Assert.Contains(results, c => c == Color.White);

                // Enter on the results returns, after a frame, to the main menu.
                frames.Press(Keys.Enter);
                frames.Run(1);
                Assert.Equal(MenuState.MainMenu, frames.State<MenuState>().CurrentMenu);
            }
        }
    }
}
