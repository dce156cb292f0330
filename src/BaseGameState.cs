/*
 * Runs the shared match loop that other gameplay modes derive from. It owns the level, bullet
 * manager and HUD, steps every signed-in player and AI fighter each frame, and renders one scene
 * per in-game player into that player's viewport. Initialise must run before Update or Draw,
 * because it creates the content manager, level and bullet manager they use. Each Update handles
 * respawns first, then the level, particles, players, AI separation and bullets, and gameplayState
 * decides whether entities take their normal or round-over update. Respawns claim spawn points in
 * level.spawnPoints, and DoRespawns releases them.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Content;

namespace ABB
{
    //A "base" to derive all other gameplay states from, contains the details of the single player gameplay
    //so that other states don't have to repeat it
    class BaseGameState : State
    {
        /// <summary>
        /// Starts in Game; derived states move it through Countdown and RoundOver, and both Update
        /// and DrawScene branch on it.
        /// </summary>
        protected GameplayState gameplayState = GameplayState.Game;

        protected HUD hud = new HUD();

        protected GraphicsDevice graphicsDevice;
        protected Level level;
        protected BulletManager bulletManager;

        protected float roundTimer;
        /// <summary>
        /// Seconds accumulated during Countdown; WaveDefenseGameState starts play once this reaches
        /// 5.
        /// </summary>
        protected float roundBeginTimer;
        /// <summary>
        /// Guards the round-start sound so it plays only once per countdown.
        /// </summary>
        protected bool countdownStarted;
        /// <summary>
        /// Seconds accumulated during RoundOver before the round is ended.
        /// </summary>
        protected float roundEndTimer;
        /// <summary>
        /// Seconds a dead entity waits before it respawns; derived states set it, and it is loaded
        /// back into respawnTimer after every respawn.
        /// </summary>
        protected float roundRespawnSetting;

        protected SpriteFont testFont;

        /// <summary>
        /// Index of the one local player whose level collision runs this frame; it cycles from 0 to
        /// noOfLocalPlayers - 1.
        /// </summary>
        protected int collisionCount;

        public float RoundTimer 
        { 
            get { return roundTimer; }
        }

        public BaseGameState()
        {

        }

        /// <summary>
        /// Calls base.Initialise first because it creates contentManager, which the level, bullet
        /// manager and HUD all load from. The level must exist before the bullet manager, because
        /// the bullet manager is handed it.
        /// </summary>
        public virtual void Initialise(IServiceProvider serv, String levelName)
        {
            base.Initialise(serv);
            graphicsDevice = Global.instance.graphicsDevice;

            level = new Level(graphicsDevice);
            level.Initialise(contentManager, LevelManager.instance.GetLevelDetails(levelName));

            bulletManager = new BulletManager();
            bulletManager.Initialise(contentManager, level);

            hud.Initialise(contentManager);
        }

        /// <summary>
        /// Stops the level's ambient track before base.UnloadState releases the state's content.
        /// </summary>
        public override void UnloadState()
        {
            if (level.ambientTrack != null && level.ambientTrack.IsPlaying)
            {
                SoundManager.instance.StopSound(level.ambientTrack);
            }

            base.UnloadState();
        }

        public override void Update(GameTime gameTime)
        {
            // Respawns run first so that spawn point changes are in place before any entity moves
            // this frame.
            DoRespawns(gameTime);
                                                        
            level.Update(gameTime);

            ParticleManager.instance.Update(gameTime);

            // Each signed-in gamer carries its PlayerEntity in Tag; players who are out of the
            // game or waiting to respawn are skipped.
            for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
            {
                PlayerEntity player = Gamer.SignedInGamers[i].Tag as PlayerEntity;

                if (player.IsInGame && !player.needRespawn)
                {
                    if (gameplayState == GameplayState.Game)
                    {
                        // Level collision for players is spread across frames: only the player
                        // whose index equals collisionCount is tested against the level. With two
                        // local players, frame 0 checks player 0, frame 1 checks player 1, and
                        // frame 2 checks player 0 again.
                        if (collisionCount == i)
                        {
                            player.DoCollision(level);
                        }

                        // Movement and clamping to the level bounds still run for every active
                        // player on every frame.
                        player.Update(gameTime);
                        player.ClampHeight(level.MaxHeight);
                        player.ClampWidth(level.MaxWidth);
                    }
                    else if (gameplayState == GameplayState.RoundOver)
                    {
                        player.UpdateRoundOver(gameTime);
                    }
                }
            }

            // Advance the round-robin index and wrap it at the local player count.
            collisionCount++;
            if (collisionCount == Global.instance.noOfLocalPlayers)
            {
                collisionCount = 0;
            }

            // Unlike players, AI fighters get level collision on every frame.
            foreach (FighterAI ai in Global.instance.enemyEntities)
            {
                if (!ai.needRespawn)
                {
                    if (gameplayState == GameplayState.Game)
                    {
                        ai.DoCollision(level);
                        ai.Update(gameTime);
                        ai.ClampHeight(level.MaxHeight);
                        ai.ClampWidth(level.MaxWidth);
                    }
                    else if (gameplayState == GameplayState.RoundOver)
                    {
                        ai.UpdateRoundOver(gameTime);
                    }
                }

                // Pushes overlapping AI fighters apart. This runs for every fighter, including
                // those waiting to respawn, and each pair is met once from each side per frame.
                for (int i = 0; i < Global.instance.enemyEntities.Count; i++)
                {
                    if (ai != Global.instance.enemyEntities[i])
                    {
                        Vector3 first = ai.GetPosition();
                        Vector3 second = Global.instance.enemyEntities[i].GetPosition();

                        Vector3 dir = second - first;

                        // When two fighters share a spot, dir is zero; normalising it would divide
                        // by a zero length, so it stays zero and the push has no direction.
                        if (dir != Vector3.Zero)
                        {
                            dir.Normalize();
                        }

                        float currentSize = Entity.Radius;

                        float currentDistance = Vector3.Distance(first, second);

                        // Two fighters of Entity.Radius touch when their centres are twice the
                        // radius apart. With Radius 10 and centres 15 apart, the overlap is 20 -
                        // 15 = 5, so each fighter is pushed 5 along the line between them, in
                        // opposite directions.
                        float overlapToEject = (currentSize * 2) - currentDistance;

                        if (overlapToEject >= 0)
                        {
                            Global.instance.enemyEntities[i].DoCollision(overlapToEject, dir);
                            ai.DoCollision(overlapToEject, -dir);
                        }
                    }
                }
            
            }
            
            // Bullets keep moving in every state but collide only during Game.
            bulletManager.Update(gameTime);
            if (gameplayState == GameplayState.Game)
            {
                bulletManager.DoCollision();
            }
        }

        /// <summary>
        /// Counts down each dead entity's respawnTimer; at zero the entity is placed on a random
        /// free spawn point. Afterwards, points whose occupants died or walked away are released.
        /// </summary>
        public virtual void DoRespawns(GameTime gameTime)
        {
            float timePassed = (float)gameTime.ElapsedGameTime.TotalSeconds;

            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                PlayerEntity player = gamer.Tag as PlayerEntity;
                if (player.IsInGame && player.needRespawn)
                {
                    player.respawnTimer -= timePassed;
                    if (player.respawnTimer <= 0.0f)
                    {
                        // In the LocalCTH and OnlineCTH modes a player may use only points whose
                        // side matches its EntitySide.
                        if (StateManager.instance.CurrentGameState == GameState.LocalCTH || StateManager.instance.CurrentGameState == GameState.OnlineCTH)
                        {
                            // The scan runs first so the random search below is entered only when
                            // a matching free point exists; without one, that search would never
                            // end.
                            bool available = false;

                            for (int i = 0; i < level.spawnPoints.Count; i++)
                            {
                                if (!level.spawnPoints[i].inUse && level.spawnPoints[i].side == player.EntitySide)
                                {
                                    available = true;
                                }
                            }

                            // continue goes on to the next player, who may have a free point
                            // on the other side.
                            if (!available)
                            {
                                continue;
                            }

                            bool respawned = false;
                            int usedIndex = -1;

                            while (respawned == false)
                            {
                                // The random retries end because the scan above found at least one
                                // matching free point.
                                usedIndex = Global.instance.random.Next(level.spawnPoints.Count);
                                if (!level.spawnPoints[usedIndex].inUse && level.spawnPoints[usedIndex].side == player.EntitySide)
                                {
                                    player.Reset(level.spawnPoints[usedIndex].position);
                                    player.respawnTimer = roundRespawnSetting;
                                    // Claiming the point stops another entity from spawning onto
                                    // it until the release pass below frees it.
                                    level.spawnPoints[usedIndex].occupyingEntity = player;
                                    level.spawnPoints[usedIndex].inUse = true;
                                    respawned = true;
                                }
                            }
                        }
                        else
                        {
                            bool available = false;

                            for (int i = 0; i < level.spawnPoints.Count; i++)
                            {
                                if (!level.spawnPoints[i].inUse)
                                {
                                    available = true;
                                }
                            }

                            // break leaves the player loop, so later players' timers are not
                            // decremented this frame; this player's timer stays at or below zero
                            // and is tried again next frame.
                            if (!available)
                            {
                                break;
                            }

                            bool respawned = false;
                            int usedIndex = -1;

                            while (respawned == false)
                            {
                                usedIndex = Global.instance.random.Next(level.spawnPoints.Count);
                                if (!level.spawnPoints[usedIndex].inUse)
                                {
                                    player.Reset(level.spawnPoints[usedIndex].position);
                                    player.respawnTimer = roundRespawnSetting;
                                    level.spawnPoints[usedIndex].occupyingEntity = player;
                                    level.spawnPoints[usedIndex].inUse = true;
                                    respawned = true;
                                }
                            }
                        }
                    }
                }
            }

            // AI fighters follow the same rules with no side restriction, and break likewise ends
            // AI respawning for this frame.
            foreach (FighterAI ai in Global.instance.enemyEntities)
            {
                if (ai.needRespawn)
                {
                    ai.respawnTimer -= timePassed;
                    if (ai.respawnTimer <= 0.0f)
                    {
                        bool available = false;

                        for (int i = 0; i < level.spawnPoints.Count; i++)
                        {
                            if (!level.spawnPoints[i].inUse)
                            {
                                available = true;
                            }
                        }

                        if (!available)
                        {
                            break;
                        }

                        bool respawned = false;
                        int usedIndex = -1;

                        while (respawned == false)
                        {
                            usedIndex = Global.instance.random.Next(level.spawnPoints.Count);
                            if (!level.spawnPoints[usedIndex].inUse)
                            {
                                ai.Reset(level.spawnPoints[usedIndex].position);
                                ai.respawnTimer = roundRespawnSetting;
                                level.spawnPoints[usedIndex].occupyingEntity = ai;
                                level.spawnPoints[usedIndex].inUse = true;
                                respawned = true;
                            }
                        }
                    }
                }
            }

            // Releases claimed points. A point is freed when its occupant is waiting to respawn,
            // or when the occupant has moved more than 40 units from it. In the first case
            // occupyingEntity stays set, but the inUse check keeps the point out of this pass
            // until it is claimed again.
            for (int i = 0; i < level.spawnPoints.Count; i++)
            {
                SpawnPoint point = level.spawnPoints[i];
                if (point.occupyingEntity != null && point.inUse)
                {
                    if (point.occupyingEntity.needRespawn)
                    {
                        point.inUse = false;
                    }
                    else
                    {
                        float currentDistance = Vector3.Distance(point.position, point.occupyingEntity.GetPosition());

                        if (currentDistance > 40.0f)
                        {
                            point.inUse = false;
                            point.occupyingEntity = null;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Renders the scene once per in-game player, each from that player's camera into that
        /// player's own viewport.
        /// </summary>
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            graphicsDevice.Viewport = Global.instance.defaultViewport;
            
            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                // Depth state is reset before each player's pass rather than once, so each
                // viewport starts from the default.
                graphicsDevice.DepthStencilState = DepthStencilState.Default;

                PlayerEntity entity = gamer.Tag as PlayerEntity;

                if (entity.IsInGame)
                {
                    graphicsDevice.Viewport = entity.PlayerViewport;
                    DrawScene(gameTime, spriteBatch, entity.GetViewMatrix(), entity.GetProjectionMatrix(), entity.GetPosition(), entity.GetBoundingFrustum());
                }
            }
        }

        /// <summary>
        /// Draws one viewpoint in order: the level, living players and AI fighters, bullets only
        /// during Game, then particles. Every in-game player is drawn, including the one whose
        /// camera is in use. Blend state is left at AlphaBlend for whatever draws next.
        /// </summary>
        public virtual void DrawScene(GameTime gameTime, SpriteBatch spriteBatch, Matrix viewMatrix, Matrix projectionMatrix, Vector3 currentPlayerPos, BoundingFrustum boundingFrustum)
        {
            level.Draw(gameTime, viewMatrix, projectionMatrix, currentPlayerPos);

            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                PlayerEntity player = gamer.Tag as PlayerEntity;

                if (player.IsInGame && !player.needRespawn)
                {
                    player.Draw(gameTime, spriteBatch, viewMatrix, projectionMatrix, boundingFrustum);
                }
            }

            foreach (FighterAI ai in Global.instance.enemyEntities)
            {
                if (!ai.needRespawn)
                {
                    ai.Draw(gameTime, spriteBatch, viewMatrix, projectionMatrix, boundingFrustum);
                }
            }

            if (gameplayState == GameplayState.Game)
            {
                bulletManager.Draw(gameTime, viewMatrix, projectionMatrix);
            }

            ParticleManager.instance.Draw(gameTime, viewMatrix, projectionMatrix);

            graphicsDevice.BlendState = BlendState.AlphaBlend;
        }
    }
}
