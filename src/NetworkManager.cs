using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Side = ABB.Entity.Side;

namespace ABB
{
    /// <summary>
    /// Hosts, finds and joins System Link sessions. Every gamer that joins gets a PlayerEntity in
    /// Tag, red and blue by turns of id; when the host starts the game every machine moves into
    /// it.
    /// </summary>
    class NetworkManager
    {
        public const int MaxGamers = 8;

        public static NetworkManager instance;

        public NetworkSession networkSession;

        /// <summary>Hosts a session of mode, kept in session property 0.</summary>
        public void CreateSession(GameState mode)
        {
            NetworkSessionProperties properties = new NetworkSessionProperties();
            properties[0] = (int)mode;
            NetworkSession session = NetworkSession.Create(NetworkSessionType.SystemLink,
                Math.Min(2, Global.instance.noOfLocalPlayers), MaxGamers, 0, properties);
            Use(session);
        }

        /// <summary>The sessions of the mode that joinType joins.</summary>
        public AvailableNetworkSessionCollection FindSessions(int maxLocalGamers, GameState joinType)
        {
            NetworkSessionProperties search = new NetworkSessionProperties();
            search[0] = (int)(joinType == GameState.JoinOnlineCTH ? GameState.OnlineCTH : joinType);
            return NetworkSession.Find(NetworkSessionType.SystemLink, maxLocalGamers, search);
        }

        /// <summary>
        /// Ends a join begun by NetworkSession.BeginJoin; runs on the network callback thread, so
        /// the lobby opens on the next frame. Throws when the join failed.
        /// </summary>
        public void JoinSession(IAsyncResult result)
        {
            Use(NetworkSession.EndJoin(result));
            StateManager.instance.ChangeState(GameState.Lobby);
        }

        public void LeaveSession()
        {
            if (networkSession != null)
            {
                networkSession.Dispose();
                networkSession = null;
            }
        }

        void Use(NetworkSession session)
        {
            session.GamerJoined += (sender, e) =>
            {
                LocalNetworkGamer local = e.Gamer as LocalNetworkGamer;
                e.Gamer.Tag = new PlayerEntity(local != null ? local.SignedInGamer.PlayerIndex : PlayerIndex.One,
                    e.Gamer.Id % 2 == 1 ? Side.Red : Side.Blue);
            };
            session.GameStarted += (sender, e) => StateManager.instance.ChangeState(GameState.OnlineCTH);
            session.SessionEnded += (sender, e) =>
            {
                // The game state handles its own disconnects; in the lobby, go back to the menu.
                if (StateManager.instance.CurrentGameState == GameState.Lobby)
                {
                    LeaveSession();
                    StateManager.instance.ChangeState(GameState.Menu, MenuState.OnlineGameMenu);
                }
            };
            networkSession = session;
        }
    }
}
