/*
 * Tests the online Capture the Hive game over local System Link sessions: scoring, how a remote
 * player's state reaches other machines, kill credit, a player leaving mid-game, and pausing.
 * Match sets up two machines in one process, each with its own OnlineCTHGameState. It steps both
 * together under one keyboard and reads their private fields by name. The other tests drive the
 * whole game through Online.frames, and each test disposes its sessions so the next can start
 * afresh.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace ABB.Tests
{
    public class CaptureTheHiveTests
    {
        /// <summary>
        /// A started game between a host and a guest machine, each with its own game state, and
        /// both players spawned.
        /// </summary>
        sealed class Match : IDisposable
        {
            public readonly Online online = new Online();
            public readonly NetworkSession host;
            public readonly NetworkSession guest;
            public readonly OnlineCTHGameState hostState = new OnlineCTHGameState();
            public readonly OnlineCTHGameState guestState = new OnlineCTHGameState();
            /// <summary>
            /// The clock never advances: every frame passes a total of zero and an elapsed time of
            /// one sixtieth of a second.
            /// </summary>
            GameTime time = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1.0 / 60));

            public Match(int scoreLimit = 5)
            {
                // The round score limit is a global setting, so each Match sets it again before
                // the game starts.
                Global.instance.RoundScoreLimit = scoreLimit;
                online.StartGame(out host, out guest);

                // The shared NetworkManager session is switched before each Initialise so each
                // state is set up against its own machine's session. Because the guest goes
                // second, the guest's session is still the current one afterwards.
                NetworkManager.instance.networkSession = host;
                hostState.Initialise(online.frames.game.Services, StateManager.DefaultLevel);
                NetworkManager.instance.networkSession = guest;
                guestState.Initialise(online.frames.game.Services, StateManager.DefaultLevel);
                // Construction fails through the assertion in RunUntil if both players haven't
                // spawned within 300 frames.
                RunUntil(() => !HostPlayer.needRespawn && !GuestPlayer.needRespawn);
            }

            public PlayerEntity HostPlayer { get { return (PlayerEntity)host.LocalGamers[0].Tag; } }
            public PlayerEntity GuestPlayer { get { return (PlayerEntity)guest.LocalGamers[0].Tag; } }
            /// <summary>
            /// The host's copy of the guest player, found by gamer id 2; HostOnGuest below is the
            /// guest's copy of the host, id 1.
            /// </summary>
            public PlayerEntity GuestOnHost { get { return (PlayerEntity)host.FindGamerById(2).Tag; } }
            public PlayerEntity HostOnGuest { get { return (PlayerEntity)guest.FindGamerById(1).Tag; } }

            public void Frame(params Keys[] held)
            {
                // InputState is a single instance, so both machines see the same held keys in a
                // frame, and the host updates before the guest.
                InputState.instance.Update(new KeyboardState(held));
                hostState.Update(time);
                guestState.Update(time);
                // The short sleep gives packets time to pass between the two sessions before the
                // next frame.
                Thread.Sleep(1);
            }

            public void RunUntil(Func<bool> done, int frames = 300)
            {
                // The loop stops as soon as done holds. If it runs out of frames, the final check
                // fails the test, so 300 frames allow five simulated seconds.
                for (int i = 0; i < frames && !done(); i++)
                {
                    Frame();
                }
                Assert.True(done());
            }

            public static T Get<T>(object state, string field)
            {
                // Reads a field by name through Online.Field, which lets tests check game state
                // that has no public accessor.
                return Online.Field<T>(state, field);
            }

            public void Dispose()
            {
                hostState.UnloadState();
                guestState.UnloadState();
                online.Dispose();
            }
        }

        [Fact]
        public void AGuestsPollenScoresOnBothMachinesAndTheHostEndsTheGameForBoth()
        {
            // A score limit of 1 means the single capture below ends the round.
            using (Match match = new Match(scoreLimit: 1))
            {
                // The guest is placed carrying pollen and holds X for one frame; its own machine
                // drops the pollen at once.
                match.GuestPlayer.Reset(new Vector3(900, 60, 50));
                match.GuestPlayer.isCarryingPollen = true;
                match.Frame(Keys.X);
                Assert.False(match.GuestPlayer.isCarryingPollen);

                // The capture counts toward blueScore on both machines, which puts the guest on
                // the blue side.
                match.RunUntil(() => Match.Get<int>(match.hostState, "blueScore") == 1 && Match.Get<int>(match.guestState, "blueScore") == 1);
                Assert.Equal(0, Match.Get<int>(match.hostState, "redScore"));
                Assert.Equal(GameplayState.RoundOver, Match.Get<GameplayState>(match.hostState, "gameplayState"));
                Assert.Equal(GameplayState.RoundOver, Match.Get<GameplayState>(match.guestState, "gameplayState"));

                // Runs 590 frames, just under ten seconds. The guest is still Playing after them,
                // and both sessions must reach the Lobby within 60 more frames.
                for (int i = 0; i < 60 * 10 - 10; i++)
                {
                    match.Frame();
                }
                Assert.Equal(NetworkSessionState.Playing, match.guest.SessionState);
                match.RunUntil(() => match.guest.SessionState == NetworkSessionState.Lobby && match.host.SessionState == NetworkSessionState.Lobby, 60);

                PostGameData results = Global.instance.postGameData;
                Assert.Equal(Entity.Side.Blue, results.winningSide);
                Assert.Equal(1, results.blueScore);
                Assert.Equal(2, results.gamerList.Count);
                // One more frame of the full game is needed to move into the post-game state.
                match.online.frames.Run(1);
                match.online.frames.State<PostGameState>();
                Assert.Equal(GameState.OnlinePostGame, StateManager.instance.CurrentGameState);
            }
        }

        [Fact]
        public void ARemotePlayersStateArrivesFieldByField()
        {
            using (Match match = new Match())
            {
                match.GuestPlayer.Reset(new Vector3(300, 200, -100));
                match.GuestPlayer.AddToScore(3);
                match.GuestPlayer.isCarryingPollen = true;
                // Waits until the host's copy holds the guest's position; rotation, score, pollen
                // and respawn flag are then checked against the guest's own values.
                match.RunUntil(() => match.GuestOnHost.GetPosition() == match.GuestPlayer.GetPosition());
                Assert.Equal(match.GuestPlayer.GetRotation(), match.GuestOnHost.GetRotation());
                Assert.Equal(3, match.GuestOnHost.Score);
                Assert.True(match.GuestOnHost.isCarryingPollen);
                Assert.False(match.GuestOnHost.needRespawn);
            }
        }

        [Fact]
        public void AKillIsCreditedToTheKillerOnceAndTheDeadRespawnOnTheirOwnSide()
        {
            using (Match match = new Match())
            {
                // The guest is killed on its own machine, with the guest's copy of the host as
                // killer, so the recorded killer id is 1.
                match.GuestPlayer.TakeDamage(1000, match.HostOnGuest, true);
                Assert.Equal(1, match.GuestPlayer.lastKillerID);
                match.RunUntil(() => match.HostPlayer.Score == 1 && match.GuestOnHost.needRespawn);
                // The 30 extra frames check that the kill is credited only once: the host's score
                // stays 1 on both machines and the guest's stays 0.
                for (int i = 0; i < 30; i++)
                {
                    match.Frame();
                }
                Assert.Equal(1, match.HostPlayer.Score);
                Assert.Equal(1, match.HostOnGuest.Score);
                Assert.Equal(0, match.GuestPlayer.Score);

                // Allows up to 240 frames for the respawn; the guest must then stand on exactly
                // one spawn point, and that point must be on the blue side.
                match.RunUntil(() => !match.GuestPlayer.needRespawn, 60 * 4);
                Level level = Match.Get<Level>(match.guestState, "level");
                SpawnPoint point = level.spawnPoints.Single(p => p.position == match.GuestPlayer.GetPosition());
                Assert.Equal(Entity.Side.Blue, point.side);
            }
        }

        [Fact]
        public void TheGameGoesOnWhenTheKillerLeavesBeforeTheDeathIsSent()
        {
            using (Online online = new Online())
            {
                NetworkSession host = online.Host();
                NetworkSession teamMate = online.Join();
                NetworkSession killer = online.Join();
                NetworkSession victim = online.Join();
                // Waits until both the victim and the killer see all four gamers.
                online.Pump(() => victim.AllGamers.Count == 4 && killer.AllGamers.Count == 4, host, killer, teamMate, victim);
                host.StartGame();
                online.Pump(() => victim.SessionState == NetworkSessionState.Playing, host, killer, teamMate, victim);
                online.frames.Run(1);
                PlayerEntity player = (PlayerEntity)victim.LocalGamers[0].Tag;
                player.Reset(new Vector3(0, 450, 800));

                // The victim is killed by the gamer with id 3. P pauses this machine, and the
                // killer's session is then disposed while the game is paused.
                player.TakeDamage(1000, (PlayerEntity)victim.FindGamerById(3).Tag, true);
                Assert.Equal(3, player.lastKillerID);
                online.frames.Press(Keys.P);
                killer.Dispose();
                // Only the host's session and the game are stepped here, for up to 100 frames,
                // until the victim sees three gamers.
                for (int i = 0; i < 100 && victim.AllGamers.Count == 4; i++)
                {
                    host.Update();
                    online.frames.Run(1);
                    Thread.Sleep(5);
                }
                Assert.Equal(3, victim.AllGamers.Count);
                online.frames.Press(Keys.P);
                online.frames.Run(1);

                // After unpausing, the victim is still in the game and the death message counts as
                // sent.
                online.frames.State<OnlineCTHGameState>();
                Assert.True(player.hasSentDeathMessage);
            }
        }

        [Fact]
        public void StartPausesThisMachineAndAHostThatQuitsSendsTheGuestBackToFindGames()
        {
            using (Online online = new Online())
            {
                NetworkSession host, guest;
                online.StartGame(out host, out guest);
                online.frames.Run(1);
                online.frames.State<OnlineCTHGameState>();
                PlayerEntity player = (PlayerEntity)guest.LocalGamers[0].Tag;
                player.Reset(new Vector3(0, 450, 800));

                // While paused, 30 frames of holding W leave the player where it was; after
                // unpausing, the same keys move it.
                online.frames.Press(Keys.P);
                online.frames.Run(30, Keys.W);
                Assert.Equal(new Vector3(0, 450, 800), player.GetPosition());
                online.frames.Press(Keys.P);
                online.frames.Run(30, Keys.W);
                Assert.NotEqual(new Vector3(0, 450, 800), player.GetPosition());

                host.Dispose();
                // Once the host quits, the guest's game must reach JoinOnlineCTH within 100
                // frames, and its current state is then FindGamesState.
                for (int i = 0; i < 100 && StateManager.instance.CurrentGameState != GameState.JoinOnlineCTH; i++)
                {
                    online.frames.Run(1);
                    Thread.Sleep(5);
                }
                online.frames.State<FindGamesState>();
            }
        }
    }
}
