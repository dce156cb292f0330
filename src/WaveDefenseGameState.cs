/*
 * Runs wave defense on top of the shared match loop. A state machine in Update moves from
 * Countdown to Game to RoundOver, feeds waves from the WaveManager with a five-second break
 * between them, and then hands over to the post-game or upsell screen. Its own logic runs before
 * base.Update, so a state change made this frame already shapes how entities update in that same
 * frame. Draw adds a per-player HUD on top of the shared scene.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Side = ABB.Entity.Side;

namespace ABB
{
    class WaveDefenseGameState : BaseGameState
    {
        WaveManager waveManager;

        /// <summary>
        /// Seconds of break left before the next wave starts; it is reset to 5 each time a wave
        /// begins.
        /// </summary>
        float roundBreakTimer = 5.0f;

        public WaveDefenseGameState()
        {
            waveManager = new WaveManager();
        }

        public override void Initialise(IServiceProvider serv, String levelName)
        {
            // Base goes first because it creates contentManager, which the wave manager and font
            // load from.
            base.Initialise(serv, levelName);

            waveManager.Initialise(contentManager);

            testFont = contentManager.Load<SpriteFont>("Fonts/TempFont");

            // In this mode, dead players and fighters wait 2 seconds before respawning.
            roundRespawnSetting = 2.0f;

            hud.SetSettings(true);
        }

        public override void UnloadState()
        {
            // Clears the shared enemy list from the back so that removals don't shift entries not
            // yet visited; players are then returned to the Neutral side.
            for (int i = Global.instance.enemyEntities.Count - 1; i >= 0; i--)
            {
                Global.instance.enemyEntities.RemoveAt(i);
            }

            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                PlayerEntity entity = gamer.Tag as PlayerEntity;
                entity.EntitySide = Side.Neutral;
            }

            base.UnloadState();
        }

        public override void Update(GameTime gameTime)
        {
            float timePassed = (float)gameTime.ElapsedGameTime.TotalSeconds;

            switch (gameplayState)
            {
                case GameplayState.Countdown:
                    roundBeginTimer += timePassed;

                    // countdownStarted keeps the start sound from repeating; play begins after 5
                    // seconds of countdown.
                    if (roundBeginTimer >= 5.0f && !countdownStarted)
                    {
                        countdownStarted = true;
                        SoundManager.instance.PlaySound("RoundStart");
                        gameplayState = GameplayState.Game;
                    }
                    break;
                case GameplayState.Game:

                    // Between waves the break timer runs down, and the next wave starts on the
                    // first frame it is at or below zero, after which the timer is refilled. The
                    // wave manager itself updates only while a wave is in progress.
                    if (waveManager.waveComplete)
                    {
                        if (roundBreakTimer > 0.0f)
                        {
                            roundBreakTimer -= timePassed;
                        }
                        else
                        {
                            waveManager.StartNextWave();
                            roundBreakTimer = 5.0f;
                            hud.ShowNextMessage();
                        }
                    }
                    else
                    {
                        waveManager.Update(gameTime);
                    }


                    // After the final wave the round ends at once and every in-game player plays
                    // its win animation; base.Update then gives them round-over updates in this
                    // same frame.
                    if (waveManager.allWavesComplete)
                    {
                        gameplayState = GameplayState.RoundOver;
                        SoundManager.instance.PlaySound("RoundEnd");

                        for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
                        {
                            PlayerEntity player = Gamer.SignedInGamers[i].Tag as PlayerEntity;

                            if (player.IsInGame)
                            {
                                player.SetWinAnimation();
                            }
                        }
                    }
                    break;
                case GameplayState.RoundOver:
                    roundEndTimer += timePassed;

                    // Round-over lasts ten seconds before the state is left.
                    if (roundEndTimer >= 10.0f)
                    {
                        EndRound();
                    }

                    break;
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Records the mode name and only the menu user's gamer for the post-game screen, then
        /// moves to that screen, or to Upsell in trial mode.
        /// </summary>
        public void EndRound()
        {
            PostGameData data = new PostGameData();

            data.gameMode = "WAVE DEFENSE";
            data.gamerList.Add(Gamer.SignedInGamers[Global.instance.MenuUser]);

            Global.instance.postGameData = data;

            if (!Global.instance.IsInTrialMode)
            {
                StateManager.instance.ChangeState(GameState.LocalPostGame);
            }
            else
            {
                StateManager.instance.ChangeState(GameState.Upsell);
            }
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            graphicsDevice.Viewport = Global.instance.defaultViewport;
            
            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                graphicsDevice.DepthStencilState = DepthStencilState.Default;

                PlayerEntity entity = gamer.Tag as PlayerEntity;

                if (entity.IsInGame)
                {
                    graphicsDevice.Viewport = entity.PlayerViewport;
                    DrawScene(gameTime, spriteBatch, entity.GetViewMatrix(), entity.GetProjectionMatrix(), entity.GetPosition(), entity.GetBoundingFrustum());
                }
            }


            // The HUD pass runs after all 3D scenes, with one sprite batch per in-game player
            // inside that player's viewport.
            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                PlayerEntity entity = gamer.Tag as PlayerEntity;
                if (entity.IsInGame)
                {
                    Global.instance.graphicsDevice.Viewport = entity.PlayerViewport;
                    spriteBatch.Begin();

                    if (gameplayState == GameplayState.Game)
                    {
                        // Shows currentWaveNo + 1, so wave index 0 appears as wave 1.
                        hud.DrawWD(gameTime, spriteBatch, entity, waveManager.currentWaveNo + 1);
                    }
                    else
                    {
                        hud.DrawRoundOver(gameTime, spriteBatch, entity);
                    }

                    spriteBatch.End();
                }
            }


        }

    }
}
