/*
 * Runs networked Capture the Hive scenarios in one process. Online owns a Frames driver, hosts and
 * joins sessions through NetworkManager.instance, keeps each session it gets so Dispose can free
 * them before the Frames, and pumps session updates until a condition holds. NetworkManager keeps
 * a single networkSession, so Host and Join read it straight after the call that sets it. Field<T>
 * reads private fields of menu states by reflection. The tests cover gamer ids and sides after a
 * join, failures on a full or vanished game, and scrolling of the found-games list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace ABB.Tests
{
    /// <summary>
    /// Sessions hosted and joined in this process through NetworkManager, as two machines would.
    /// </summary>
    sealed class Online : IDisposable
    {
        public readonly Frames frames;
        readonly List<NetworkSession> sessions = new List<NetworkSession>();

        public Online()
        {
            frames = new Frames();
        }

        public NetworkSession Host()
        {
            NetworkManager.instance.CreateSession(GameState.OnlineCTH);
            // networkSession holds only the latest session, so it is captured before another Host
            // or Join replaces it.
            sessions.Add(NetworkManager.instance.networkSession);
            return NetworkManager.instance.networkSession;
        }

        public NetworkSession Join(int index = 0)
        {
            AvailableNetworkSessionCollection found = NetworkManager.instance.FindSessions(2, GameState.JoinOnlineCTH);
            // index picks among the sessions found; BeginJoin is given no callback and its result
            // goes straight to JoinSession.
            NetworkManager.instance.JoinSession(NetworkSession.BeginJoin(found[index], null, null));
            sessions.Add(NetworkManager.instance.networkSession);
            return NetworkManager.instance.networkSession;
        }

        /// <summary>Hosts a game, joins it and has the host start it.</summary>
        public void StartGame(out NetworkSession host, out NetworkSession guest)
        {
            NetworkSession hosted = Host();
            NetworkSession joined = Join();
            // Both sides must see two gamers before the host starts the game.
            Pump(() => hosted.AllGamers.Count == 2 && joined.AllGamers.Count == 2, hosted, joined);
            hosted.StartGame();
            // The guest learns of the start only through session updates, so both sessions keep
            // being pumped until it reaches Playing.
            Pump(() => joined.SessionState == NetworkSessionState.Playing, hosted, joined);
            host = hosted;
            guest = joined;
        }

        /// <summary>Updates the sessions until done holds, for two seconds at most.</summary>
        public void Pump(Func<bool> done, params NetworkSession[] updated)
        {
            // done is tested before each round, so a condition already true returns without any
            // update; the final Assert fails the test on timeout.
            for (int i = 0; i < 400 && !done(); i++)
            {
                foreach (NetworkSession session in updated)
                {
                    session.Update();
                }
                Thread.Sleep(5);
            }
            Assert.True(done());
        }

        public static T Field<T>(object target, string name)
        {
            // A NonPublic lookup does not return private fields declared on base classes, so the
            // search climbs BaseType until it finds the name or throws MissingFieldException.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    return (T)field.GetValue(target);
                }
            }
            throw new MissingFieldException(name);
        }

        public void Dispose()
        {
            // Sessions are freed first, then the Frames.
            sessions.ForEach(s => s.Dispose());
            frames.Dispose();
        }
    }

    public class FindAndJoinTests
    {
        [Fact]
        public void AHostedGameIsFoundAndJoinedAndBothSeeBothGamers()
        {
            using (Online online = new Online())
            {
                NetworkSession host = online.Host();
                NetworkSession guest = online.Join();
                online.Pump(() => host.AllGamers.Count == 2 && guest.AllGamers.Count == 2, host, guest);

                foreach (NetworkSession session in new[] { host, guest })
                {
                    // Sorting the ids makes the check independent of list order: the host's gamer
                    // is 1 on Red, the guest's is 2 on Blue, on both machines.
                    Assert.Equal(new byte[] { 1, 2 }, session.AllGamers.Select(g => g.Id).OrderBy(id => id));
                    Assert.Equal(Entity.Side.Red, ((PlayerEntity)session.FindGamerById(1).Tag).EntitySide);
                    Assert.Equal(Entity.Side.Blue, ((PlayerEntity)session.FindGamerById(2).Tag).EntitySide);
                }
                // Each machine sees its own gamer as local and the other as remote.
                Assert.True(host.FindGamerById(1).IsLocal && guest.FindGamerById(2).IsLocal);
                Assert.False(guest.FindGamerById(1).IsLocal);

                online.frames.Run(1);
                // One frame after joining, the game has moved to the lobby.
                online.frames.State<LobbyState>();
            }
        }

        [Fact]
        public void JoiningAFullOrEndedGameFails()
        {
            using (Online online = new Online())
            {
                NetworkSession host = online.Host();
                // The host plus MaxGamers - 1 guests fill the session, so one more join must
                // throw.
                for (int i = 1; i < NetworkManager.MaxGamers; i++)
                {
                    online.Join();
                }
                Assert.ThrowsAny<Exception>(() => online.Join());

                StateManager.instance.ChangeState(GameState.JoinOnlineCTH);
                online.frames.Run(1);
                FindGamesState findGames = online.frames.State<FindGamesState>();
                // The host is gone once Find Games has listed it, so choosing it with Enter must
                // fail.
                host.Dispose();
                online.frames.Press(Keys.Enter);
                // The join outcome is polled without running frames, for up to 200 × 10 ms.
                for (int i = 0; i < 200 && Online.Field<string>(findGames, "currentMessage") != "Join Game Failed!"; i++)
                {
                    Thread.Sleep(10);
                }
                Assert.Equal("Join Game Failed!", Online.Field<string>(findGames, "currentMessage"));
                Assert.False(Online.Field<bool>(findGames, "joiningSession"));
            }
        }

        [Fact]
        public void TheListShowsThirteenRowsAndScrolls()
        {
            using (Online online = new Online())
            {
                // Fourteen hosted sessions, one more than the thirteen rows shown.
                for (int i = 0; i < 14; i++)
                {
                    online.Host();
                }
                StateManager.instance.ChangeState(GameState.JoinOnlineCTH);
                online.frames.Run(1);
                FindGamesState findGames = online.frames.State<FindGamesState>();

                for (int i = 0; i < 13; i++)
                {
                    online.frames.Press(Keys.Down);
                }
                // After 13 Down presses the selection is 12 and the window has scrolled by one,
                // rows 1 up to 14.
                Assert.Equal(12, Online.Field<int>(findGames, "currentSelection"));
                Assert.Equal(1, Online.Field<int>(findGames, "rangeBegin"));
                Assert.Equal(14, Online.Field<int>(findGames, "rangeEnd"));

                // Escape from Find Games returns, after a frame, to the online menu rather than
                // the main menu.
                online.frames.Press(Keys.Escape);
                online.frames.Run(1);
                Assert.Equal(MenuState.OnlineGameMenu, online.frames.State<MenuState>().CurrentMenu);
            }
        }
    }
}
