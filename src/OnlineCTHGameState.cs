/*
 * Runs the networked Capture-the-Hive round. Each frame it updates hives, level and particles,
 * sends every local avatar's state to the session, and applies the packets that arrive from other
 * machines. The round ends on a score limit, a time limit or a team with no players. The host owns
 * the team scores and the spawn choices: clients report pollen deposits as message 4, the host
 * answers every score change with message 5, and it announces respawn placements as message 1.
 * Message numbers 0 to 5 select the payload layout, so every write sequence and its matching read
 * sequence must stay in the same order. After a round ends, a ten-second timer calls EndRound and
 * the host ends the game; the session's GameEnded event then builds the post-game table, while
 * SessionEnded disposes the session and returns to the join screen.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using Side = ABB.Entity.Side;

namespace ABB
{
    /// <summary>
    /// Captcha the Hive online game state
    /// </summary>
    class OnlineCTHGameState : CTHGameState
    {
        #region Fields
        //This local refrence to Networksession is used as there are some occasions in which networkSession can become 
        //null such as in the event of an error and WIll cause an unhandled exception if accessed statically like NetworkManager.instance.networkSession.
        NetworkSession networkSession;

        /// <summary>
        /// Team head-counts rebuilt from AllGamers on each Game frame. They are reset to zero right
        /// after being tested, so they never carry over between frames.
        /// </summary>
        int redPlayers;//number of players on red side
        int bluePlayers;//number of players on blue side

        /// <summary>
        /// One reader is reused for every incoming packet, and each ReceiveData call refills it. A
        /// handler must read exactly the fields its sender wrote, in the same order, or every later
        /// read in that packet goes out of step.
        /// </summary>
        PacketReader packetReader = new PacketReader();
        /// <summary>
        /// One writer is shared by every outgoing message. SendData sends what has been written and
        /// leaves the writer empty, so each run of Write calls followed by a single SendData forms
        /// exactly one packet.
        /// </summary>
        PacketWriter packetWriter = new PacketWriter();
        #endregion

        #region Initialisation Methods
        /// <summary>
        /// Constructor
        /// </summary>
        public OnlineCTHGameState()
            : base()
        {

        }

        /// <summary>
        /// Initialises the game state
        /// </summary>
        /// <param name="serv">The service that the game state should use</param>
        /// <param name="levelName">The name of the level that will be displayed</param>
        public override void Initialise(IServiceProvider serv, string levelName)
        {
            //--- Initialises the shared variables -----------------------------------------------
            base.Initialise(serv, levelName);

            // Copied from the manager so the handlers in this class can set only this state's
            // reference to null after disposing the session. Update, UpdatePaused and Draw test
            // this copy before touching the session.
            networkSession = NetworkManager.instance.networkSession;

            //setting the bulletManager to be online
            bulletManager.isOnline = true;

            // Loads the font asset at this content path into the inherited field.
            testFont = contentManager.Load<SpriteFont>("Fonts/TempFont");


            // Both handlers are attached to this session instance. UnloadState detaches them while
            // the reference is still set, so Initialise and UnloadState are meant to be called as
            // a pair.
            networkSession.GameEnded += new EventHandler<GameEndedEventArgs>(networkSession_GameEnded); //Events need to know when a game has finished
            networkSession.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(networkSession_SessionEnded);//Or when

            // The limits are read once from the global settings. The score limit is compared with
            // redScore and blueScore on each Game frame, and the time limit selects a round length
            // of 150, 300 or 600 seconds in the update methods.
            roundTimeLimit = Global.instance.RoundTimeLimit;
            roundScoreLimit = Global.instance.RoundScoreLimit;

            // Gives the HUD the same time limit that the update methods test against roundTimer.
            hud.SetSettings(true, true, roundTimeLimit);
        }

        /// <summary>
        /// Handles the session ending for any reason, including a network error. The session is
        /// disposed once and the local reference is nulled, so Update and Draw stop at their null
        /// checks. The state then switches to the online join screen before any message box is
        /// shown.
        /// </summary>
        void networkSession_SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            if (networkSession != null)
            {
                networkSession.Dispose();
                networkSession = null;
            }
            StateManager.instance.ChangeState(GameState.JoinOnlineCTH);
            // If a network error occurs while a Guide dialog is visible
            // (for example, if a user is looking up their Gamer Profile),
            // then it is possible the game might be running a zero-player
            // session even after it has returned to the matchmaking lobby.
            // To avoid this, we only display the network error message box
            // if the Guide is currently disappeared from view.

            if (!Guide.IsVisible)
            {
                // The box is asynchronous and is shown for the menu user with a single OK button;
                // focus index 0 makes that button the default. No callback is passed, so nothing
                // runs when the box closes.
                Guide.BeginShowMessageBox(Global.instance.MenuUser,
                                          "Avatar Battle Bees",
                                          "You have been disconnected from the Network Session.",
                                          new string[] { "OK" },
                                          0, MessageBoxIcon.Warning,
                                          null, null);
            }
        }

        /// <summary>
        /// Raised on every machine when the host calls EndGame from EndRound. It copies the final
        /// scores and gamers into a fresh PostGameData, stores it globally and moves to the online
        /// post-game state.
        /// </summary>
        void networkSession_GameEnded(object sender, GameEndedEventArgs e)
        {
            PostGameData postGameData = new PostGameData();
            // The mode label is a fixed string stored with the results.
            postGameData.gameMode = "POLLINATION";

            // The higher team score wins, and equal scores give Side.Neutral. For example, red 4
            // and blue 4 falls through to the third branch, which is the only case left at that
            // point.
            if (redScore > blueScore)
            {
                postGameData.winningSide = Side.Red;
            }
            else if (redScore < blueScore)
            {
                postGameData.winningSide = Side.Blue;
            }
            else if (redScore == blueScore)
            {
                postGameData.winningSide = Side.Neutral;
            }
            postGameData.redScore = redScore;
            postGameData.blueScore = blueScore;

            // Every gamer is added, local and remote. Each gamer's Tag must hold its PlayerEntity,
            // because the sort below reads it without a null check.
            foreach (NetworkGamer gamer in networkSession.AllGamers) //Produce a list of all the online gamers
            {
                postGameData.gamerList.Add(gamer);
            }

            // Negating CompareTo sorts by player score from highest to lowest, so scores 3, 7 and
            // 5 come out as 7, 5, 3. Players with equal scores have no guaranteed order, because
            // List.Sort is not stable.
            postGameData.gamerList.Sort((p1, p2) =>
            {
                PlayerEntity playerOne = p1.Tag as PlayerEntity;
                PlayerEntity playerTwo = p2.Tag as PlayerEntity;

                //Comparison is reversed so that the highest score comes first
                return -playerOne.Score.CompareTo(playerTwo.Score);
            });

            // Stored globally before the state changes.
            Global.instance.postGameData = postGameData;

            StateManager.instance.ChangeState(GameState.OnlinePostGame);
        }

        /// <summary>
        /// Detaches both session handlers before the base class unloads the rest. Removing with a
        /// newly created delegate works because two delegates compare equal when they name the same
        /// method on the same object.
        /// </summary>
        public override void UnloadState()
        {
            if (networkSession != null)
            {
                networkSession.GameEnded -= new EventHandler<GameEndedEventArgs>(networkSession_GameEnded);
                networkSession.SessionEnded -= new EventHandler<NetworkSessionEndedEventArgs>(networkSession_SessionEnded);
            }

            base.UnloadState();
        }

        #endregion

        #region Update and Draw
        /// <summary>
        /// Called when the game is paused. Used to update the score screen and to start/end a game.
        /// </summary>
        public void UpdatePaused(GameTime gameTime)
        {
            // A cut-down Update: it keeps the session, the world and incoming packets moving, but
            // sends no local avatar state and runs no hive pickups. When the round ends it sets
            // each local avatar's win or lose animation. timeDelta is the seconds since the last
            // frame, about 0.0167 at 60 frames per second.
            float timeDelta = (float)gameTime.ElapsedGameTime.TotalSeconds;
            #region Networking Update Work
            //Network update work
            try
            {
                // Pumps the session so that packets are delivered and gamers can join or leave.
                // Any exception here disposes the session, and the null check below then ends the
                // frame.
                networkSession.Update();   //generally does nothing, until you invite someone to your game
            }
            catch (Exception)
            {
                if (networkSession != null)
                {
                    networkSession.Dispose();
                    networkSession = null;
                }
            }
            if (networkSession == null)
            {
                return;
            }

            // Hives, host respawns, the level and particles are updated in the same order as in
            // Update.
            for (int i = 0; i < hives.Count; i++)
            {
                hives[i].Update(gameTime);
            }

            //If you are the host, check your maintain the level and reinitialise any empty spawnpoints
            if (networkSession.IsHost)
            {
                // Only the host chooses spawn points; clients learn each choice from message 1.
                DoRespawns(gameTime);
            }

            //Level Needs to be updated for skybox spin ETC
            level.Update(gameTime);

            ParticleManager.instance.Update(gameTime);



            #endregion

            #region Update Remote Animations

            //Allow the updating of all PlayerEntity animations
            foreach (NetworkGamer remoteGamer in networkSession.RemoteGamers)
            {
                // Remote avatars only advance their animation here. Their position and state come
                // from message 0 packets.
                PlayerEntity remoteAvatar = remoteGamer.Tag as PlayerEntity;  //Set each avatar as the method of updating changes

                remoteAvatar.UpdateRemoteAnims(gameTime);
            }

            #endregion

            #region Update Round Over
            // Local avatars run their round-over update only after the round has ended; during
            // Game this method does not update them at all.
            foreach (LocalNetworkGamer localGamer in networkSession.LocalGamers)
            {
                PlayerEntity localAvatar = localGamer.Tag as PlayerEntity;


                if (gameplayState == GameplayState.RoundOver)
                {
                    localAvatar.UpdateRoundOver(gameTime);
                }
            }

            #endregion

            #region Update Packet Reader

            foreach (LocalNetworkGamer localGamer in networkSession.LocalGamers)
            {
                // Drains every packet queued for this local gamer before moving on, so a burst of
                // several packets is all handled in one frame.
                while (localGamer.IsDataAvailable)
                {
                    NetworkGamer remoteGamer;
                    localGamer.ReceiveData(packetReader, out remoteGamer);
                    // The first int selects the layout of the rest of the packet, and each branch
                    // below reads its fields in the order the sender wrote them.
                    int messageType = packetReader.ReadInt32();

                    // Packets whose sender is on this machine are skipped, since local gamers
                    // already hold their own state. Their payload is left unread, which does no
                    // harm because the next ReceiveData refills the reader.
                    if (!remoteGamer.IsLocal)
                    {
                        PlayerEntity player = remoteGamer.Tag as PlayerEntity;

                        // Message 0 is the per-frame avatar state: position, rotation, both
                        // trigger values, the shoot flag, the killer id, the respawn flag, the
                        // score and the carry flag. This matches the writes at the end of each
                        // local avatar's pass in Update.
                        if (messageType == 0)
                        {
                            Vector3 pos = packetReader.ReadVector3();
                            Vector3 rot = packetReader.ReadVector3();
                            float lTrigger = packetReader.ReadSingle();
                            float rTrigger = packetReader.ReadSingle();
                            bool shoot = packetReader.ReadBoolean();
                            byte killerid = packetReader.ReadByte();
                            bool needRespawn = packetReader.ReadBoolean();
                            int score = packetReader.ReadInt32();
                            bool isCarrying = packetReader.ReadBoolean();

                            Entity killer;
                            // A killer id of 0 means no killer. A nonzero id whose gamer has
                            // already left the session also gives null.
                            if (killerid != 0)
                            {
                                NetworkGamer killerGamer = networkSession.FindGamerById(killerid);
                                killer = killerGamer != null ? killerGamer.Tag as PlayerEntity : null;
                            }
                            else
                            {
                                killer = null;
                            }

                            // Incoming state is not applied while this machine still holds the
                            // remote avatar as waiting to respawn.
                            if (!player.needRespawn)
                            {
                                player.UpdateRemote(pos, rot, lTrigger, rTrigger, shoot, killer, needRespawn, score, isCarrying);
                            }
                        }
                        else if (messageType == 1)
                        {
                            // Message 1 is a spawn placement from the host: the spawn point index
                            // followed by the gamer id. SpawnPlayer ignores an unknown gamer or an
                            // index outside the spawn list.
                            int index = packetReader.ReadInt32();
                            byte id = packetReader.ReadByte();

                            NetworkGamer targetGamer = networkSession.FindGamerById(id);

                            SpawnPlayer(targetGamer, index);
                        }
                        else if (messageType == 2)
                        {
                            // Message 2 has no payload; it tells this machine that the sender's
                            // avatar has died.
                            player.DoDeathStuff();
                        }
                        else if (messageType == 3)
                        {
                            // Message 3 is a kill credit addressed only to the killer, so the
                            // local gamer that received it is the one given a point.
                            PlayerEntity gamer = localGamer.Tag as PlayerEntity;
                            gamer.AddToScore(1);
                        }
                        else if (messageType == 4)//If a message type 4 is received
                        {
                            // Message 4 is a pollen deposit reported by a client. Only the host
                            // counts it: it adds one to the sender's team and then broadcasts both
                            // totals as message 5. A sender on neither side leaves the scores
                            // unchanged but still triggers the broadcast.
                            if (networkSession.IsHost)
                            {
                                Side playerSide = (remoteGamer.Tag as PlayerEntity).EntitySide;
                                if (playerSide == Side.Red)
                                {
                                    redScore += 1;
                                }
                                else if (playerSide == Side.Blue)
                                {
                                    blueScore += 1;
                                }

                                packetWriter.Write(5); //Write message type
                                packetWriter.Write(redScore);
                                packetWriter.Write(blueScore);
                                ///Every player updates the score each time a a set of scores is received
                                networkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable);
                            }
                        }
                        else if (messageType == 5)
                        {
                            // Message 5 carries both team totals from the host, and each client
                            // overwrites its own copy. For example, receiving 3 and 2 sets red to
                            // 3 and blue to 2 whatever the client held before, so host and clients
                            // converge.
                            if (!networkSession.IsHost)
                            {
                                redScore = packetReader.ReadInt32();
                                blueScore = packetReader.ReadInt32();
                            }
                        }
                        ///--- END OF IF MSG TYPE 4
                    }
                    ///--- END OF IF LOCAL
                }
                ///--- End of if data available
            }
            ///---End of Foreach Local gamer
            #endregion

            #region Update Bullet Manager

            bulletManager.Update(gameTime);

            // Bullet hits are only tested during Game; after RoundOver the remaining bullets still
            // move.
            if (gameplayState == GameplayState.Game)
            {
                bulletManager.DoOnlineCollision();
            }

            #endregion

            #region Game State Checking for Each Player
            // During Game the round ends on a score limit, a time limit or an empty team. In any
            // other gameplay state, the else branch at the end counts down to EndRound instead.
            if (gameplayState == GameplayState.Game)
            {
                // Reaching the limit is enough to end the round. For example, with a limit of 5,
                // red at 5 and blue at 3 ends it.
                if (redScore >= roundScoreLimit || blueScore >= roundScoreLimit)
                {
                    gameplayState = GameplayState.RoundOver;
                    SoundManager.instance.PlaySound("RoundEnd");
                    // Each local avatar on a team that reached the limit plays the win animation,
                    // and each avatar on the other team plays the lose animation. An avatar on
                    // neither side gets no animation.
                    for (int x = 0; x < networkSession.LocalGamers.Count; x++)
                    {
                        PlayerEntity plyr = networkSession.LocalGamers[x].Tag as PlayerEntity;
                        if (plyr.EntitySide == Side.Red && redScore >= roundScoreLimit)
                        {
                            plyr.SetWinAnimation();
                        }
                        else if (plyr.EntitySide == Side.Red && blueScore >= roundScoreLimit)
                        {
                            plyr.SetLoseAnimation();
                        }
                        else if (plyr.EntitySide == Side.Blue && redScore >= roundScoreLimit)
                        {
                            plyr.SetLoseAnimation();
                        }
                        else if (plyr.EntitySide == Side.Blue && blueScore >= roundScoreLimit)
                        {
                            plyr.SetWinAnimation();
                        }
                    }
                }

                // roundTimer only advances during Game, including the frame in which the score
                // limit has just ended the round.
                roundTimer += timeDelta;
                hud.Update(roundTimer, redScore, blueScore);

                // Each time-limit setting maps to a fixed length: FreeForAll to 150 seconds,
                // FiveMins to 300 and TenMins to 600. Any other value never ends the round on
                // time.
                if (roundTimeLimit == RoundTimeLimits.FreeForAll)
                {
                    if (roundTimer >= 150f)
                    {
                        gameplayState = GameplayState.RoundOver;
                        SoundManager.instance.PlaySound("RoundEnd");
                        for (int x = 0; x < networkSession.LocalGamers.Count; x++)
                        {
                            PlayerEntity plyr = networkSession.LocalGamers[x].Tag as PlayerEntity;
                            // The team with the higher score wins. A draw, for example 4 against
                            // 4, gives every local avatar the win animation.
                            if (plyr.EntitySide == Side.Red && redScore > blueScore)
                            {
                                plyr.SetWinAnimation();
                            }
                            else if (plyr.EntitySide == Side.Red && blueScore > redScore)
                            {
                                plyr.SetLoseAnimation();
                            }
                            else if (plyr.EntitySide == Side.Blue && redScore > blueScore)
                            {
                                plyr.SetLoseAnimation();
                            }
                            else if (plyr.EntitySide == Side.Blue && blueScore > redScore)
                            {
                                plyr.SetWinAnimation();
                            }
                            else if (blueScore == redScore)
                            {
                                plyr.SetWinAnimation();
                            }
                        }
                    }
                }
                else if (roundTimeLimit == RoundTimeLimits.FiveMins)
                {
                    // Same outcome rules as the 150-second case, with a 300-second limit.
                    if (roundTimer >= 300f)
                    {
                        gameplayState = GameplayState.RoundOver;
                        SoundManager.instance.PlaySound("RoundEnd");
                        for (int x = 0; x < networkSession.LocalGamers.Count; x++)
                        {
                            PlayerEntity plyr = networkSession.LocalGamers[x].Tag as PlayerEntity;
                            if (plyr.EntitySide == Side.Red && redScore > blueScore)
                            {
                                plyr.SetWinAnimation();
                            }
                            else if (plyr.EntitySide == Side.Red && blueScore > redScore)
                            {
                                plyr.SetLoseAnimation();
                            }
                            else if (plyr.EntitySide == Side.Blue && redScore > blueScore)
                            {
                                plyr.SetLoseAnimation();
                            }
                            else if (plyr.EntitySide == Side.Blue && blueScore > redScore)
                            {
                                plyr.SetWinAnimation();
                            }
                            else if (blueScore == redScore)
                            {
                                plyr.SetWinAnimation();
                            }
                        }
                    }
                }
                else if (roundTimeLimit == RoundTimeLimits.TenMins)
                {
                    // Same outcome rules again, with a 600-second limit.
                    if (roundTimer >= 600f)
                    {
                        gameplayState = GameplayState.RoundOver;
                        SoundManager.instance.PlaySound("RoundEnd");
                        for (int x = 0; x < networkSession.LocalGamers.Count; x++)
                        {
                            PlayerEntity plyr = networkSession.LocalGamers[x].Tag as PlayerEntity;
                            if (plyr.EntitySide == Side.Red && redScore > blueScore)
                            {
                                plyr.SetWinAnimation();
                            }
                            else if (plyr.EntitySide == Side.Red && blueScore > redScore)
                            {
                                plyr.SetLoseAnimation();
                            }
                            else if (plyr.EntitySide == Side.Blue && redScore > blueScore)
                            {
                                plyr.SetLoseAnimation();
                            }
                            else if (plyr.EntitySide == Side.Blue && blueScore > redScore)
                            {
                                plyr.SetWinAnimation();
                            }
                            else if (blueScore == redScore)
                            {
                                plyr.SetWinAnimation();
                            }
                        }
                    }
                }
                #region Calculates The Winner Of The Round At The End Of The Game.
                // Counts the players on each team across all gamers, local and remote, on every
                // Game frame.
                for (int x = 0; x < networkSession.AllGamers.Count; x++)
                {
                    PlayerEntity plyr = networkSession.AllGamers[x].Tag as PlayerEntity;
                    ///count the players on the blue team
                    if (plyr.EntitySide == Side.Blue)
                    {
                        bluePlayers += 1;
                    }
                    ///count the players on the red team
                    else if (plyr.EntitySide == Side.Red)
                    {
                        redPlayers += 1;
                    }

                }
                ///The variables are then used to calculate whether there are enough players for 
                ///one of the teams to win.
                if (redPlayers == 0 || bluePlayers == 0)
                {
                    // If a team has no players left, for example because the only blue player left
                    // the session, the round ends here without setting any win or lose animation.
                    gameplayState = GameplayState.RoundOver;
                    SoundManager.instance.PlaySound("RoundEnd");
                }
                // Reset so the next frame counts from zero.
                redPlayers = 0;
                bluePlayers = 0;
            }

            #endregion

            else
            {
                // After the round ends, 10 seconds of round-over time pass before EndRound is
                // called. EndRound only acts on the host, so clients keep adding to roundEndTimer
                // until the GameEnded event changes their state.
                roundEndTimer += timeDelta;
                if (roundEndTimer >= 10f)
                {
                    EndRound();
                }
            }

            #endregion
        }

        /// <summary>
        /// Called when the gameState is an online game
        /// </summary>
        /// <param name="gameTime">gameTime for updating</param>
        public override void Update(GameTime gameTime)
        {
            // The main per-frame update, used in Game and RoundOver. The world and host respawns
            // run first, then each local avatar is updated and its state sent. After that come
            // incoming packets, remote animations, bullets, hive interaction and the round-end
            // checks.
            float timeDelta = (float)gameTime.ElapsedGameTime.TotalSeconds;

            #region Networking Update
            //Network update work
            //--- Make sure the networkSession exists.
            if (networkSession == null)
            {
                return;
            }

            for (int i = 0; i < hives.Count; i++)
            {
                hives[i].Update(gameTime);
            }

            //If you are the host, check your maintain the level and reinitialise any empty spawnpoints
            if (networkSession.IsHost)
            {
                // The host chooses spawn points here, and DoRespawns broadcasts each choice as
                // message 1.
                DoRespawns(gameTime);
            }

            //Level Needs to be updated for skybox spin ETC
            level.Update(gameTime);

            ParticleManager.instance.Update(gameTime);
            #endregion

            #region Update All local avatars
            /// And then write and sort local input/data into a packetWriter
            for (int _index = 0; _index < networkSession.LocalGamers.Count; _index++)
            {
                // Each local gamer's Tag must be its PlayerEntity, because it is used below
                // without a null check.
                PlayerEntity currentLocalAvatar = networkSession.LocalGamers[_index].Tag as PlayerEntity;

                if (gameplayState == GameplayState.Game)
                {
                    // Only one local avatar runs level collision each frame, taking turns. With
                    // two local players, one frame tests index 0, the next tests index 1, and then
                    // collisionCount wraps back to 0.
                    if (collisionCount == _index)
                    {
                        currentLocalAvatar.DoOnlineCollision(level);
                    }

                    // An avatar waiting to respawn is not updated, but its state is still sent
                    // below.
                    if (!currentLocalAvatar.needRespawn)
                    {
                        currentLocalAvatar.Update(gameTime);
                    }

                    // Sends the death notice once per death: hasSentDeathMessage stops repeats on
                    // later frames while needRespawn stays set.
                    if (currentLocalAvatar.needRespawn && !currentLocalAvatar.hasSentDeathMessage)
                    {
                        // Message 2 goes to every gamer and has no payload.
                        packetWriter.Write(2);
                        networkSession.LocalGamers[_index].SendData(packetWriter, SendDataOptions.Reliable);

                        // A killer who has left the session is not found and gets no credit.
                        if (currentLocalAvatar.lastKillerID != 0 && networkSession.FindGamerById(currentLocalAvatar.lastKillerID) != null)
                        {
                            // Message 3 is addressed only to the killer's gamer.
                            packetWriter.Write(3);
                            networkSession.LocalGamers[_index].SendData(packetWriter, SendDataOptions.Reliable, networkSession.FindGamerById(currentLocalAvatar.lastKillerID));

                            // A killer on this machine would skip the packet because its sender is
                            // local, so the point is added here directly.
                            if (networkSession.FindGamerById(currentLocalAvatar.lastKillerID).IsLocal)
                            {
                                (networkSession.FindGamerById(currentLocalAvatar.lastKillerID).Tag as PlayerEntity).AddToScore(1);
                            }
                        }
                        // Set even when no kill credit was sent, so each death produces exactly
                        // one message 2.
                        currentLocalAvatar.hasSentDeathMessage = true;
                    }

                    // Keeps the avatar within the level's height and width bounds on each Game
                    // frame.
                    currentLocalAvatar.ClampHeight(level.MaxHeight);
                    currentLocalAvatar.ClampWidth(level.MaxWidth);
                }
                else if (gameplayState == GameplayState.RoundOver)
                {
                    // In RoundOver the avatar runs its round-over update instead of normal play,
                    // and its state is still sent below.
                    currentLocalAvatar.UpdateRoundOver(gameTime);
                }
                // Message 0 is sent for every local avatar on every frame. The field order must
                // match the reads in both packet handlers, and currentTargetID is read back as a
                // byte.
                packetWriter.Write(0);
                packetWriter.Write(currentLocalAvatar.GetPosition());
                packetWriter.Write(currentLocalAvatar.GetRotation());
                packetWriter.Write(InputState.instance.GetAnalogueTriggers(currentLocalAvatar.playerIndex, PadButtons.LeftTrigger));
                packetWriter.Write(InputState.instance.GetAnalogueTriggers(currentLocalAvatar.playerIndex, PadButtons.RightTrigger));
                packetWriter.Write(InputState.instance.IsPadButtonHit(currentLocalAvatar.playerIndex, PadButtons.A));
                packetWriter.Write(currentLocalAvatar.currentTargetID);
                packetWriter.Write(currentLocalAvatar.needRespawn);
                packetWriter.Write(currentLocalAvatar.Score);
                packetWriter.Write(currentLocalAvatar.isCarryingPollen);
                // SendDataOptions.None allows a packet to be lost or reordered; a lost packet is
                // replaced by the next frame's.
                networkSession.LocalGamers[_index].SendData(packetWriter, SendDataOptions.None);
            }
            // Advances the round-robin collision index. With noOfLocalPlayers at 3 it runs 0, 1,
            // 2, 0.
            collisionCount++;
            if (collisionCount == Global.instance.noOfLocalPlayers)
            {
                collisionCount = 0;
            }
            #endregion

            #region Update Packet Reader
            //then handle packet reder.
            try
            {
                // Pumps the session after the local state has been queued. On an exception the
                // session is disposed and the frame ends at the check below.
                networkSession.Update();   //generally does nothing, until you invite someone to your game
            }
            catch (Exception)
            {
                networkSession.Dispose();
                networkSession = null;
            }

            if (networkSession == null)
            {
                return;
            }

            // Same dispatch as in UpdatePaused: 0 is avatar state, 1 a spawn, 2 a death, 3 a kill
            // credit, 4 a pollen deposit for the host, and 5 the score totals for clients.
            foreach (LocalNetworkGamer localGamer in networkSession.LocalGamers)
            {
                while (localGamer.IsDataAvailable)
                {
                    NetworkGamer remoteGamer;
                    localGamer.ReceiveData(packetReader, out remoteGamer);
                    int messageType = packetReader.ReadInt32();

                    if (!remoteGamer.IsLocal)
                    {
                        PlayerEntity player = remoteGamer.Tag as PlayerEntity;

                        if (messageType == 0)
                        {
                            Vector3 pos = packetReader.ReadVector3();
                            Vector3 rot = packetReader.ReadVector3();
                            float lTrigger = packetReader.ReadSingle();
                            float rTrigger = packetReader.ReadSingle();
                            bool shoot = packetReader.ReadBoolean();
                            byte killerid = packetReader.ReadByte();
                            bool needRespawn = packetReader.ReadBoolean();
                            int score = packetReader.ReadInt32();
                            bool isCarrying = packetReader.ReadBoolean();

                            Entity killer;
                            if (killerid != 0)
                            {
                                NetworkGamer killerGamer = networkSession.FindGamerById(killerid);
                                killer = killerGamer != null ? killerGamer.Tag as PlayerEntity : null;
                            }
                            else
                            {
                                killer = null;
                            }

                            // A remote avatar that this machine holds as waiting to respawn
                            // ignores incoming state.
                            if (!player.needRespawn)
                            {
                                player.UpdateRemote(pos, rot, lTrigger, rTrigger, shoot, killer, needRespawn, score, isCarrying);
                            }
                        }
                        else if (messageType == 1)
                        {
                            int index = packetReader.ReadInt32();
                            byte id = packetReader.ReadByte();

                            NetworkGamer targetGamer = networkSession.FindGamerById(id);

                            SpawnPlayer(targetGamer, index);
                        }
                        else if (messageType == 2)
                        {
                            player.DoDeathStuff();
                        }
                        else if (messageType == 3)
                        {
                            PlayerEntity gamer = localGamer.Tag as PlayerEntity;
                            gamer.AddToScore(1);
                        }
                        else if (messageType == 4)
                        {
                            // The host applies a client's deposit to that client's team and
                            // broadcasts the totals. The host's own deposits are scored directly
                            // in the hive loop below.
                            if (networkSession.IsHost)
                            {
                                Side playerSide = (remoteGamer.Tag as PlayerEntity).EntitySide;
                                //--- If the gamer who sent the score is on red side, update the Red Score Int
                                if (playerSide == Side.Red)
                                {
                                    redScore += 1;
                                }
                                //--- Else If the gamer who sent the score is on blue side, update the blue Score Int
                                else if (playerSide == Side.Blue)
                                {
                                    blueScore += 1;
                                }
                                packetWriter.Write(5); //Write message type
                                packetWriter.Write(redScore);
                                packetWriter.Write(blueScore);
                                ///Every player updates the score each time a a set of scores is received
                                networkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable);
                            }
                        }
                        else if (messageType == 5)
                        {
                            // Only clients copy the totals, because the host's values are the
                            // source.
                            if (!networkSession.IsHost)
                            {
                                redScore = packetReader.ReadInt32();
                                blueScore = packetReader.ReadInt32();
                            }
                        }
                        //END OF IF MSG TYPE 4
                    }
                    //--- End of if local
                }
                //--- End of while data available
            }
            //--- End of foreach remote Gamer

            #region Update All Remote Avatars
            foreach (NetworkGamer remoteGamer in networkSession.RemoteGamers)
            {
                // Remote avatars are animated after this frame's packets have been read, so they
                // use the newest state received.
                PlayerEntity remotePlayerEntity = remoteGamer.Tag as PlayerEntity;

                remotePlayerEntity.UpdateRemoteAnims(gameTime);
            }
            #endregion
            #endregion

            #region Update Bullet Manager

            bulletManager.Update(gameTime);

            if (gameplayState == GameplayState.Game)
            {
                bulletManager.DoOnlineCollision();
            }

            #endregion

            #region Check if players are within hive radius
            // Hive interaction runs only for local players and only during Game. Each machine
            // handles its own players and reports their deposits.
            if (gameplayState == GameplayState.Game)
            {
                ///Loops through each local player
                for (int x = 0; x < networkSession.LocalGamers.Count; x++)
                {
                    PlayerEntity plyr = networkSession.LocalGamers[x].Tag as PlayerEntity;

                    // Hives are tested in list order, and the loop stops at the first hive within
                    // hiveRadius. So isInRangeOfHive ends true only if some hive is in range.
                    for (int i = 0; i < hives.Count; i++)
                    {
                        ///If the players side does NOT match the hive it is near.
                        if (plyr.EntitySide != hives[i].HiveSide)
                        {
                            // At an enemy hive, pressing X picks up pollen, but only if the avatar
                            // is not already carrying any and is not waiting to respawn.
                            if (Vector3.Distance(plyr.GetPosition(), hives[i].HivePosition) <= hiveRadius)
                            {
                                plyr.isInRangeOfHive = true;

                                if (InputState.instance.IsPadButtonHit(plyr.playerIndex, PadButtons.X) && !plyr.isCarryingPollen && !plyr.needRespawn)
                                {
                                    plyr.isCarryingPollen = true;
                                    SoundManager.instance.PlaySound("Pollen_Collect");
                                }
                                break;
                            }
                            else
                            {
                                plyr.isInRangeOfHive = false;
                            }
                        }
                        ///else if the players side does match the hive its near.
                        else
                        {
                            if (Vector3.Distance(plyr.GetPosition(), hives[i].HivePosition) <= hiveRadius)
                            {
                                plyr.isInRangeOfHive = true;

                                ///If the player interacts with the correct hive while carrying a pollen.
                                if (InputState.instance.IsPadButtonHit(plyr.playerIndex, PadButtons.X)
                                    && plyr.isCarryingPollen && !plyr.needRespawn)
                                {
                                    // Depositing at the team's own hive clears the carry flag; how
                                    // the score is then updated depends on whether this machine is
                                    // the host.
                                    plyr.isCarryingPollen = false;
                                    SoundManager.instance.PlaySound("Pollen_Deposit");

                                    //--- If you are not the host, send a command to the server
                                    if (!networkSession.IsHost)
                                    {
                                        // A client reports the deposit as message 4 with no
                                        // payload. Its own score copy only changes when the host's
                                        // message 5 arrives.
                                        packetWriter.Write(4);
                                        networkSession.LocalGamers[x].SendData(packetWriter, SendDataOptions.Reliable);
                                    }
                                    //--- else treat it as if the host deposited a pollen
                                    else
                                    {
                                        // The host scores its own deposit directly and broadcasts
                                        // both totals as message 5. For example, with red at 2, a
                                        // red deposit sends 3 and the current blue total.
                                        if (plyr.EntitySide == Side.Red)
                                        {
                                            redScore += 1;
                                        }
                                        else if (plyr.EntitySide == Side.Blue)
                                        {
                                            blueScore += 1;
                                        }
                                        packetWriter.Write(5); //Write message type
                                        packetWriter.Write(redScore);
                                        packetWriter.Write(blueScore);
                                        ///Update the score for all players
                                        networkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable);
                                    }
                                }
                                break;
                            }
                            else
                            {
                                plyr.isInRangeOfHive = false;
                            }
                        }
                    }

                }

                // Same score-limit test as in UpdatePaused, but no win or lose animations are set
                // here.
                if (redScore >= roundScoreLimit || blueScore >= roundScoreLimit)
                {
                    gameplayState = GameplayState.RoundOver;
                    SoundManager.instance.PlaySound("RoundEnd");
                }

                // The HUD shows the running round time together with both totals.
                roundTimer += timeDelta;
                hud.Update(roundTimer, redScore, blueScore);

                // The round lengths are the same as in UpdatePaused: 150, 300 or 600 seconds.
                if (roundTimeLimit == RoundTimeLimits.FreeForAll)
                {
                    if (roundTimer >= 150f)
                    {
                        gameplayState = GameplayState.RoundOver;
                        SoundManager.instance.PlaySound("RoundEnd");
                    }
                }
                else if (roundTimeLimit == RoundTimeLimits.FiveMins)
                {
                    if (roundTimer >= 300f)
                    {
                        gameplayState = GameplayState.RoundOver;
                        SoundManager.instance.PlaySound("RoundEnd");
                    }
                }
                else if (roundTimeLimit == RoundTimeLimits.TenMins)
                {
                    if (roundTimer >= 600f)
                    {
                        gameplayState = GameplayState.RoundOver;
                        SoundManager.instance.PlaySound("RoundEnd");
                    }
                }

                // Same team count as in UpdatePaused; a team with zero gamers ends the round.
                for (int x = 0; x < networkSession.AllGamers.Count; x++)
                {
                    PlayerEntity plyr = networkSession.AllGamers[x].Tag as PlayerEntity;
                    ///count the players on the blue team
                    if (plyr.EntitySide == Side.Blue)
                    {
                        bluePlayers += 1;
                    }
                    ///count the players on the red team
                    else if (plyr.EntitySide == Side.Red)
                    {
                        redPlayers += 1;
                    }

                }
                ///The variables are then used to calculate whether there are enough players for 
                ///one of the teams to win.
                if (redPlayers == 0 || bluePlayers == 0)
                {
                    gameplayState = GameplayState.RoundOver;
                    SoundManager.instance.PlaySound("RoundEnd");
                }
                // Reset so the next frame counts from zero.
                redPlayers = 0;
                bluePlayers = 0;
            }
            else
            {
                // Once 10 seconds have passed after the round ended, EndRound is called on every
                // frame until the state changes.
                roundEndTimer += timeDelta;
                if (roundEndTimer >= 10f)
                {
                    EndRound();
                }
            }
            #endregion
        }

        /// <summary>
        /// Only the host, and only while the session is Playing, ends the game. That raises
        /// GameEnded on every machine, and its handler moves each one to the post-game state. Once
        /// the session has left Playing, repeated calls do nothing.
        /// </summary>
        public override void EndRound()
        {
            if (networkSession.IsHost && networkSession.SessionState == NetworkSessionState.Playing)
            {
                networkSession.EndGame();
            }
        }

        /// <summary>
        /// Places a gamer at a spawn point. The host calls it after choosing a point, and clients
        /// call it when message 1 arrives.
        /// </summary>
        public void SpawnPlayer(NetworkGamer gamer, int index)
        {
            // Ignores an unknown gamer and any index outside the spawn list. For example, with
            // five points, index 5 is rejected.
            if (gamer == null || index < 0 || index >= level.spawnPoints.Count)
            {
                return;
            }

            PlayerEntity player = gamer.Tag as PlayerEntity;

            // Only an avatar still waiting to respawn is reset, so a repeated or late message 1
            // for a living avatar has no effect.
            if (player != null && player.needRespawn)
            {
                player.Reset(level.spawnPoints[index].position);
                // Restarts the respawn timer from the round setting and marks the point as taken,
                // so DoRespawns picks another point for the next player.
                player.respawnTimer = roundRespawnSetting;
                level.spawnPoints[index].occupyingEntity = player;
                level.spawnPoints[index].inUse = true;
            }
        }

        /// <summary>
        /// Does all the respawn stuff for online multiplayer
        /// </summary>
        /// <param name="gameTime">gameTime for updating</param>
        public override void DoRespawns(GameTime gameTime)
        {
            // Runs on the host only. It counts down each dead player's timer, picks a random free
            // spawn point on that player's side and announces it. Afterwards it frees any point
            // whose occupant has died or moved away.
            float timeDelta = (float)gameTime.ElapsedGameTime.TotalSeconds;

            foreach (NetworkGamer gamer in networkSession.AllGamers)
            {
                PlayerEntity player = gamer.Tag as PlayerEntity;

                if (player.needRespawn)
                {
                    player.respawnTimer -= timeDelta;
                    // The timer loses one second per second of play, so a timer of 3 reaches zero
                    // after three seconds of frames.
                    if (player.respawnTimer <= 0)
                    {
                        // available is set when a free spawn point exists on the player's side;
                        // when none is free, the next gamer is tried.
                        bool available = false;

                        for (int i = 0; i < level.spawnPoints.Count; i++)
                        {
                            if (!level.spawnPoints[i].inUse && level.spawnPoints[i].side == player.EntitySide)
                            {
                                available = true;
                            }
                        }

                        // With no free point, the timer stays at or below zero, so the player is
                        // tried again on the next frame.
                        if (!available)
                        {
                            continue;
                        }

                        bool havePlaced = false;
                        int index = -1;

                        // Random indices are drawn until one is free and on the player's side. The
                        // check above ensures at least one such point exists, so the loop can end.
                        while (!havePlaced)
                        {
                            index = Global.instance.random.Next(level.spawnPoints.Count);

                            if (!level.spawnPoints[index].inUse && level.spawnPoints[index].side == player.EntitySide)
                            {
                                // Message 1 carries the index and the gamer id and goes to all
                                // gamers. The host then places the player itself, because
                                // receivers skip packets from local senders.
                                packetWriter.Write(1);
                                packetWriter.Write(index);
                                packetWriter.Write(gamer.Id);
                                networkSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.Reliable);
                                havePlaced = true;
                                SpawnPlayer(gamer, index);
                            }
                        }
                    }
                }
            }

            // Releases spawn points. A point whose occupant has died is freed but keeps the
            // occupant recorded; a point whose living occupant is more than 40 units away is freed
            // and its occupant cleared.
            for (int i = 0; i < level.spawnPoints.Count; i++)
            {
                SpawnPoint spawn = level.spawnPoints[i];

                if (spawn.occupyingEntity != null && spawn.inUse)
                {
                    if (spawn.occupyingEntity.needRespawn)
                    {
                        spawn.inUse = false;
                    }
                    else
                    {
                        // For example, an occupant 41 units from the point releases it, while one
                        // at 40 units or less keeps it reserved.
                        float distance = Vector3.Distance(spawn.position, spawn.occupyingEntity.GetPosition());
                        if (distance > 40f)
                        {
                            spawn.inUse = false;
                            spawn.occupyingEntity = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the online Capture the Hive game display
        /// </summary>
        /// <param name="gameTime">gameTime for drawing</param>
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // Starts from the full-screen viewport, which is changed below to each local player's
            // own viewport.
            graphicsDevice.Viewport = Global.instance.defaultViewport;
            #region Networking Drawing work
            //Network update work
            if (networkSession == null)
            {
                return;
            }

            //Draw 3d stuff if the server is connected.
            foreach (LocalNetworkGamer localGamer in networkSession.LocalGamers)
            {
                // Depth testing is reset before each 3D pass, because SpriteBatch in the 2D pass
                // below turns it off.
                graphicsDevice.DepthStencilState = DepthStencilState.Default;
                PlayerEntity localAvatar = localGamer.Tag as PlayerEntity;

                // Only avatars marked as in game get a 3D view, each drawn into its own
                // split-screen viewport with its own camera and frustum.
                if (localAvatar.IsInGame)
                {
                    graphicsDevice.Viewport = localAvatar.PlayerViewport;
                    DrawScene(gameTime, spriteBatch, localAvatar.GetViewMatrix(), localAvatar.GetProjectionMatrix(), localAvatar.GetPosition(), localAvatar.GetBoundingFrustum());
                }
            }

            #endregion

            //---2D drawing. SpriteBatch will turn off any 
            //---depth and blending settings, and for our spritefont
            //---will need to restore renderstates after drawing text.
            foreach (LocalNetworkGamer localGamer in networkSession.LocalGamers)
            {
                // The HUD is drawn for each local gamer in that gamer's viewport: the normal HUD
                // during Game, and the round-over HUD in any other gameplay state.
                PlayerEntity localAvatar = localGamer.Tag as PlayerEntity;

                Global.instance.graphicsDevice.Viewport = localAvatar.PlayerViewport;

                spriteBatch.Begin();
                if (gameplayState == GameplayState.Game)
                {
                    hud.Draw(gameTime, spriteBatch, localAvatar);
                }
                else
                {
                    hud.DrawRoundOver(gameTime, spriteBatch, localAvatar);
                }

                spriteBatch.End();
            }
        }

        /// <summary>
        /// Draws the shared world once per camera: the level, the hives, then every visible player,
        /// bullets during Game, and particles.
        /// </summary>
        public override void DrawScene(GameTime gameTime, SpriteBatch spriteBatch, Matrix viewMatrix, Matrix projectionMatrix, Vector3 currentPlayerPos, BoundingFrustum boundingFrustum)
        {
            level.Draw(gameTime, viewMatrix, projectionMatrix, currentPlayerPos);

            for (int i = 0; i < hives.Count; i++)
            {
                hives[i].Draw(gameTime, spriteBatch, viewMatrix, projectionMatrix);
            }

            // Every gamer's Tag must be its PlayerEntity, because it is read below without a null
            // check.
            foreach (NetworkGamer gamer in networkSession.AllGamers)
            {
                PlayerEntity player = gamer.Tag as PlayerEntity;
                //--- Only draw objects when they're required to be drawn.
                if (player.IsInGame && !player.needRespawn)
                {
                    // Players who are not in game or are waiting to respawn are skipped, whether
                    // local or remote.
                    player.Draw(gameTime, spriteBatch, viewMatrix, projectionMatrix, boundingFrustum);
                }
            }

            if (gameplayState == GameplayState.Game)
            {
                bulletManager.Draw(gameTime, viewMatrix, projectionMatrix);
            }

            ParticleManager.instance.Draw(gameTime, viewMatrix, projectionMatrix);

            // Leaves alpha blending switched on for whatever is drawn next.
            graphicsDevice.BlendState = BlendState.AlphaBlend;
        }
        #endregion
    }
}
