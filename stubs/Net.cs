// Stand-in for XNA's Microsoft.Xna.Framework.Net (System Link), which MonoGame does not have.
// A small working replacement between game processes: the host of NetworkSession.Create listens
// on TCP and relays every packet; Find asks each port of the ABB_SYSTEM_LINK setting
// ("host:firstPort-lastPort", this machine by default) for its session. Joins, leaves, game
// start and end, session end and received data are queued by the socket threads and handed to
// the game in order by Update(), on the caller's (main) thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType { SystemLink }

    public enum NetworkSessionState { Lobby, Playing, Ended }

    /// <summary>
    /// Only two reasons exist in this stub; XNA also has ClientSignedOut and RemovedByHost.
    /// </summary>
    public enum NetworkSessionEndReason { HostEndedSession, Disconnected }

    /// <summary>
    /// Sending ignores these options in this stub. Every packet goes over TCP or straight into a
    /// local inbox, so all packets arrive reliably and in order. In XNA, packets sent with None or
    /// InOrder may be lost.
    /// </summary>
    [Flags]
    public enum SendDataOptions { None = 0, Reliable = 1, InOrder = 2, ReliableInOrder = 3 }

    /// <summary>
    /// Carries only a message here; XNA's exception also gives a JoinError value saying why the
    /// join failed.
    /// </summary>
    public class NetworkSessionJoinException : Exception
    {
        public NetworkSessionJoinException(string message) : base(message) { }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public GamerLeftEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GameStartedEventArgs : EventArgs { }

    public class GameEndedEventArgs : EventArgs { }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        public NetworkSessionEndedEventArgs(NetworkSessionEndReason reason) { EndReason = reason; }
        public NetworkSessionEndReason EndReason { get; private set; }
    }

    /// <summary>Eight integer slots that describe a session and filter Find.</summary>
    public class NetworkSessionProperties
    {
        readonly int?[] values = new int?[8];

        public int? this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }

        internal void Write(BinaryWriter writer)
        {
            foreach (int? value in values)
            {
                writer.Write(value.HasValue);
                writer.Write(value ?? 0);
            }
        }

        internal static NetworkSessionProperties Read(BinaryReader reader)
        {
            NetworkSessionProperties properties = new NetworkSessionProperties();
            for (int i = 0; i < 8; i++)
            {
                bool has = reader.ReadBoolean();
                int value = reader.ReadInt32();
                properties[i] = has ? value : null;
            }
            return properties;
        }

        /// <summary>True when every slot set in search holds the same value here.</summary>
        internal bool Matches(NetworkSessionProperties search)
        {
            for (int i = 0; i < 8; i++)
            {
                if (search != null && search[i].HasValue && search[i] != values[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }

        public void Write(Vector3 value)
        {
            Write(value.X);
            Write(value.Y);
            Write(value.Z);
        }

        /// <summary>Returns what was written and empties the writer.</summary>
        internal byte[] TakeData()
        {
            Flush();
            MemoryStream stream = (MemoryStream)BaseStream;
            byte[] data = stream.ToArray();
            stream.SetLength(0);
            return data;
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }

        public Vector3 ReadVector3()
        {
            return new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        }

        internal void Load(byte[] data)
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            stream.SetLength(0);
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
        }
    }

    public class NetworkGamer : Gamer
    {
        internal readonly NetworkSession session;

        internal NetworkGamer(NetworkSession session, byte id, string gamertag, bool isHost)
        {
            this.session = session;
            Id = id;
            Gamertag = gamertag;
            IsHost = isHost;
        }

        /// <summary>Unique in the session, from 1 upward.</summary>
        public byte Id { get; private set; }

        public bool IsHost { get; private set; }

        public bool IsLocal
        {
            get { return this is LocalNetworkGamer; }
        }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        internal readonly Queue<KeyValuePair<byte, byte[]>> inbox = new Queue<KeyValuePair<byte, byte[]>>();

        internal LocalNetworkGamer(NetworkSession session, byte id, SignedInGamer signedInGamer, bool isHost)
            : base(session, id, signedInGamer.Gamertag, isHost)
        {
            SignedInGamer = signedInGamer;
        }

        public SignedInGamer SignedInGamer { get; private set; }

        public bool IsDataAvailable
        {
            get { return inbox.Count > 0; }
        }

        /// <summary>Sends to every gamer in the session, this machine's included.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            // options is not used here; see SendDataOptions.
            session.Send(this, null, data.TakeData());
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            session.Send(this, recipient, data.TakeData());
        }

        /// <summary>Loads the oldest packet into data and returns its length.</summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            KeyValuePair<byte, byte[]> packet = inbox.Dequeue();
            data.Load(packet.Value);
            sender = session.FindGamerById(packet.Key);
            return packet.Value.Length;
        }
    }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : NetworkGamer
    {
        internal GamerCollection(List<T> list) : base(list) { }
    }

    public class AvailableNetworkSession
    {
        internal int port;
        internal int maxLocalGamers;

        public string HostGamertag { get; internal set; }

        public int CurrentGamerCount { get; internal set; }

        public NetworkSessionProperties SessionProperties { get; internal set; }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        internal AvailableNetworkSessionCollection(List<AvailableNetworkSession> list) : base(list) { }
    }

    /// <summary>Where sessions are hosted and looked for: ABB_SYSTEM_LINK="host:first-last".</summary>
    static class SystemLink
    {
        internal static string Host = "localhost";
        internal static int FirstPort = 31000;
        internal static int LastPort = 31007;

        static SystemLink()
        {
            string setting = Environment.GetEnvironmentVariable("ABB_SYSTEM_LINK");
            if (!string.IsNullOrEmpty(setting))
            {
                int colon = setting.LastIndexOf(':');
                string[] ports = setting.Substring(colon + 1).Split('-');
                Host = setting.Substring(0, colon);
                FirstPort = int.Parse(ports[0]);
                LastPort = int.Parse(ports[ports.Length - 1]);
            }
        }

        internal static IPAddress Address
        {
            get { return Dns.GetHostAddresses(Host).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First(); }
        }
    }

    /// <summary>One TCP connection carrying length-prefixed frames: a kind byte and its fields.</summary>
    class Link
    {
        internal const byte Query = 1, QueryReply = 2, Join = 3, Joined = 4, Refused = 5, GamerJoined = 6,
            GamerLeft = 7, GameStarted = 8, GameEnded = 9, Data = 10;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly BinaryReader reader;
        internal readonly List<byte> gamerIds = new List<byte>();

        internal Link(TcpClient client)
        {
            this.client = client;
            client.NoDelay = true;
            stream = client.GetStream();
            reader = new BinaryReader(stream);
        }

        internal static Link Connect(int port, int timeoutMs)
        {
            TcpClient client = new TcpClient(SystemLink.Address.AddressFamily);
            if (!client.ConnectAsync(SystemLink.Address, port).Wait(timeoutMs))
            {
                client.Dispose();
                throw new SocketException((int)SocketError.TimedOut);
            }
            return new Link(client);
        }

        internal void Send(byte kind, Action<BinaryWriter> fields)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            writer.Write(kind);
            if (fields != null)
            {
                fields(writer);
            }
            writer.Flush();
            byte[] frame = new byte[4 + body.Length];
            BitConverter.GetBytes((int)body.Length).CopyTo(frame, 0);
            body.ToArray().CopyTo(frame, 4);
            lock (this)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>Blocks for the next frame; its reader is positioned after the kind byte.</summary>
        internal BinaryReader Receive(out byte kind)
        {
            int length = reader.ReadInt32();
            byte[] body = reader.ReadBytes(length);
            if (body.Length < length || length < 1)
            {
                throw new EndOfStreamException();
            }
            kind = body[0];
            BinaryReader frame = new BinaryReader(new MemoryStream(body));
            frame.ReadByte();
            return frame;
        }

        internal void Close()
        {
            client.Close();
        }
    }

    public sealed class NetworkSession : IDisposable
    {
        readonly object sync = new object();
        readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
        readonly List<NetworkGamer> allGamers = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        readonly List<NetworkGamer> remoteGamers = new List<NetworkGamer>();
        readonly bool isHost;
        readonly int maxGamers;

        // The host's side: the listener, one link per joined machine, and every gamer's id,
        // gamertag and owning link (null for the host's own), kept under sync by socket threads.
        TcpListener listener;
        readonly List<Link> clients = new List<Link>();
        readonly List<Tuple<byte, string, Link>> roster = new List<Tuple<byte, string, Link>>();
        byte nextId = 1;

        // A joined machine's side: its link to the host.
        Link hostLink;

        NetworkSession(bool isHost, int maxGamers, NetworkSessionProperties properties)
        {
            this.isHost = isHost;
            this.maxGamers = maxGamers;
            SessionProperties = properties ?? new NetworkSessionProperties();
            AllGamers = new GamerCollection<NetworkGamer>(allGamers);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(localGamers);
            RemoteGamers = new GamerCollection<NetworkGamer>(remoteGamers);
        }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
        public NetworkSessionState SessionState { get; private set; }
        public bool IsDisposed { get; private set; }

        public bool IsHost
        {
            get { return isHost; }
        }

        #region Hosting
        /// <summary>Hosts a session on the first free port of the setting's range, with the first
        /// maxLocalGamers signed-in gamers in it.</summary>
        public static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers,
            int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            // sessionType and privateGamerSlots are ignored in this stub, and every session is a
            // TCP one found by port. XNA also has Local, PlayerMatch and Ranked sessions and holds
            // private slots back for invited gamers.
            NetworkSession session = new NetworkSession(true, maxGamers, sessionProperties);
            for (int port = SystemLink.FirstPort; port <= SystemLink.LastPort && session.listener == null; port++)
            {
                TcpListener listener = new TcpListener(SystemLink.Address, port);
                try
                {
                    listener.Start();
                    session.listener = listener;
                }
                catch (SocketException)
                {
                }
            }
            if (session.listener == null)
            {
                throw new InvalidOperationException("No free System Link port from " + SystemLink.FirstPort + " to " + SystemLink.LastPort);
            }

            foreach (SignedInGamer signedIn in Gamer.SignedInGamers.Take(maxLocalGamers))
            {
                byte id = session.nextId++;
                session.roster.Add(Tuple.Create(id, signedIn.Gamertag, (Link)null));
                session.AddGamer(new LocalNetworkGamer(session, id, signedIn, id == 1));
            }

            Thread accept = new Thread(session.AcceptLoop) { IsBackground = true };
            accept.Start();
            return session;
        }

        void AcceptLoop()
        {
            while (!IsDisposed)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Thread thread = new Thread(() => Serve(new Link(client))) { IsBackground = true };
                thread.Start();
            }
        }

        /// <summary>Answers a query, or admits a joining machine and relays its frames until it
        /// goes.</summary>
        void Serve(Link link)
        {
            try
            {
                byte kind;
                BinaryReader frame = link.Receive(out kind);
                if (kind == Link.Query)
                {
                    lock (sync)
                    {
                        link.Send(Link.QueryReply, w =>
                        {
                            w.Write(roster[0].Item2);
                            w.Write(roster.Count);
                            w.Write((int)SessionState);
                            SessionProperties.Write(w);
                        });
                    }
                    link.Close();
                    return;
                }
                if (kind != Link.Join || !Admit(link, frame))
                {
                    link.Close();
                    return;
                }
                while (true)
                {
                    frame = link.Receive(out kind);
                    if (kind == Link.Data)
                    {
                        Relay(link, frame.ReadByte(), frame.ReadByte(), frame.ReadBytes(frame.ReadInt32()));
                    }
                }
            }
            catch (Exception)
            {
                Drop(link);
            }
        }

        bool Admit(Link link, BinaryReader frame)
        {
            int count = frame.ReadInt32();
            List<string> gamertags = new List<string>();
            for (int i = 0; i < count; i++)
            {
                gamertags.Add(frame.ReadString());
            }

            lock (sync)
            {
                string refusal = null;
                if (IsDisposed || SessionState != NetworkSessionState.Lobby)
                {
                    refusal = "The session is not taking gamers.";
                }
                else if (roster.Count + count > maxGamers)
                {
                    refusal = "The session is full.";
                }
                if (refusal != null)
                {
                    link.Send(Link.Refused, w => w.Write(refusal));
                    return false;
                }

                List<NetworkGamer> joined = new List<NetworkGamer>();
                foreach (string gamertag in gamertags)
                {
                    byte id = nextId++;
                    link.gamerIds.Add(id);
                    roster.Add(Tuple.Create(id, gamertag, link));
                    joined.Add(new NetworkGamer(this, id, gamertag, false));
                    foreach (Link other in clients)
                    {
                        other.Send(Link.GamerJoined, w => { w.Write(id); w.Write(gamertag); });
                    }
                }
                clients.Add(link);
                link.Send(Link.Joined, w =>
                {
                    w.Write(link.gamerIds.Count);
                    link.gamerIds.ForEach(w.Write);
                    w.Write(roster.Count);
                    foreach (Tuple<byte, string, Link> entry in roster)
                    {
                        w.Write(entry.Item1);
                        w.Write(entry.Item2);
                    }
                });
                events.Enqueue(() => joined.ForEach(AddGamer));
            }
            return true;
        }

        /// <summary>Hands a joined machine's packet to this machine's gamers and to the other
        /// machines it is for.</summary>
        void Relay(Link from, byte senderId, byte recipientId, byte[] data)
        {
            events.Enqueue(() => Deliver(senderId, recipientId, data));
            lock (sync)
            {
                foreach (Link other in clients)
                {
                    if (other != from && (recipientId == 0 || other.gamerIds.Contains(recipientId)))
                    {
                        SendDataFrame(other, senderId, recipientId, data);
                    }
                }
            }
        }

        void Drop(Link link)
        {
            lock (sync)
            {
                // Closed under the lock, so no other thread sends on it while it is still listed.
                link.Close();
                if (!clients.Remove(link))
                {
                    return;
                }
                roster.RemoveAll(entry => entry.Item3 == link);
                foreach (byte id in link.gamerIds)
                {
                    foreach (Link other in clients)
                    {
                        other.Send(Link.GamerLeft, w => w.Write(id));
                    }
                    events.Enqueue(() => RemoveGamer(id));
                }
            }
        }

        public void StartGame()
        {
            Broadcast(Link.GameStarted);
            events.Enqueue(RaiseGameStarted);
        }

        public void EndGame()
        {
            Broadcast(Link.GameEnded);
            events.Enqueue(RaiseGameEnded);
        }

        void Broadcast(byte kind)
        {
            lock (sync)
            {
                // Set under the lock, so no machine is admitted after a start it would miss.
                SessionState = kind == Link.GameStarted ? NetworkSessionState.Playing : NetworkSessionState.Lobby;
                foreach (Link other in clients)
                {
                    try
                    {
                        other.Send(kind, null);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
        #endregion

        #region Finding and joining
        /// <summary>Asks every port of the setting's range for its session; those whose set
        /// properties match searchProperties are returned.</summary>
        public static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, int maxLocalGamers,
            NetworkSessionProperties searchProperties)
        {
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            // sessionType is ignored here, and every search is a scan of the port range, each
            // unreachable port taking up to half a second. XNA searches for sessions of the type
            // given.
            for (int port = SystemLink.FirstPort; port <= SystemLink.LastPort; port++)
            {
                try
                {
                    Link link = Link.Connect(port, 500);
                    try
                    {
                        link.Send(Link.Query, null);
                        byte kind;
                        BinaryReader reply = link.Receive(out kind);
                        AvailableNetworkSession session = new AvailableNetworkSession
                        {
                            port = port,
                            maxLocalGamers = maxLocalGamers,
                            HostGamertag = reply.ReadString(),
                            CurrentGamerCount = reply.ReadInt32(),
                        };
                        reply.ReadInt32();
                        session.SessionProperties = NetworkSessionProperties.Read(reply);
                        if (kind == Link.QueryReply && session.SessionProperties.Matches(searchProperties))
                        {
                            found.Add(session);
                        }
                    }
                    finally
                    {
                        link.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            return new AvailableNetworkSessionCollection(found);
        }

        /// <summary>Joins on a worker thread; the callback runs there too.</summary>
        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            // asyncState is dropped: the IAsyncResult returned is a Task.Run task, whose
            // AsyncState is null. XNA gives asyncState back through AsyncState.
            Task<NetworkSession> task = Task.Run(() => JoinCore(availableSession));
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }

        /// <summary>Returns the joined session, or throws why the join failed.</summary>
        public static NetworkSession EndJoin(IAsyncResult result)
        {
            return ((Task<NetworkSession>)result).GetAwaiter().GetResult();
        }

        static NetworkSession JoinCore(AvailableNetworkSession available)
        {
            List<SignedInGamer> signedIn = Gamer.SignedInGamers.Take(available.maxLocalGamers).ToList();
            Link link = Link.Connect(available.port, 2000);
            byte kind;
            BinaryReader reply;
            try
            {
                link.Send(Link.Join, w =>
                {
                    w.Write(signedIn.Count);
                    signedIn.ForEach(g => w.Write(g.Gamertag));
                });
                reply = link.Receive(out kind);
            }
            catch (Exception)
            {
                link.Close();
                throw;
            }
            if (kind != Link.Joined)
            {
                link.Close();
                throw new NetworkSessionJoinException(kind == Link.Refused ? reply.ReadString() : "No answer from the host.");
            }

            NetworkSession session = new NetworkSession(false, 0, available.SessionProperties);
            session.hostLink = link;
            List<byte> mine = new List<byte>();
            for (int count = reply.ReadInt32(); count > 0; count--)
            {
                mine.Add(reply.ReadByte());
            }
            for (int count = reply.ReadInt32(); count > 0; count--)
            {
                byte id = reply.ReadByte();
                string gamertag = reply.ReadString();
                int local = mine.IndexOf(id);
                session.AddGamer(local >= 0 ? new LocalNetworkGamer(session, id, signedIn[local], false)
                    : new NetworkGamer(session, id, gamertag, id == 1));
            }

            Thread thread = new Thread(session.ListenToHost) { IsBackground = true };
            thread.Start();
            return session;
        }

        void ListenToHost()
        {
            try
            {
                while (true)
                {
                    byte kind;
                    BinaryReader frame = hostLink.Receive(out kind);
                    if (kind == Link.GamerJoined)
                    {
                        NetworkGamer gamer = new NetworkGamer(this, frame.ReadByte(), frame.ReadString(), false);
                        events.Enqueue(() => AddGamer(gamer));
                    }
                    else if (kind == Link.GamerLeft)
                    {
                        byte id = frame.ReadByte();
                        events.Enqueue(() => RemoveGamer(id));
                    }
                    else if (kind == Link.GameStarted)
                    {
                        events.Enqueue(RaiseGameStarted);
                    }
                    else if (kind == Link.GameEnded)
                    {
                        events.Enqueue(RaiseGameEnded);
                    }
                    else if (kind == Link.Data)
                    {
                        byte senderId = frame.ReadByte();
                        byte recipientId = frame.ReadByte();
                        byte[] data = frame.ReadBytes(frame.ReadInt32());
                        events.Enqueue(() => Deliver(senderId, recipientId, data));
                    }
                }
            }
            catch (Exception)
            {
                // Any failure of the host link, a lost connection included, ends the session with
                // HostEndedSession in this stub. XNA reports Disconnected when the connection is
                // lost.
                events.Enqueue(() =>
                {
                    SessionState = NetworkSessionState.Ended;
                    if (SessionEnded != null)
                    {
                        SessionEnded(this, new NetworkSessionEndedEventArgs(NetworkSessionEndReason.HostEndedSession));
                    }
                });
            }
        }
        #endregion

        #region Data
        internal void Send(LocalNetworkGamer sender, NetworkGamer recipient, byte[] data)
        {
            byte recipientId = recipient == null ? (byte)0 : recipient.Id;
            if (recipient == null || recipient.IsLocal)
            {
                Deliver(sender.Id, recipientId, data);
            }
            if (recipient != null && recipient.IsLocal || IsDisposed)
            {
                return;
            }
            try
            {
                if (isHost)
                {
                    lock (sync)
                    {
                        foreach (Link other in clients)
                        {
                            if (recipient == null || other.gamerIds.Contains(recipientId))
                            {
                                SendDataFrame(other, sender.Id, recipientId, data);
                            }
                        }
                    }
                }
                else
                {
                    SendDataFrame(hostLink, sender.Id, recipientId, data);
                }
            }
            catch (IOException)
            {
                // A dropped link is reported by its reading thread.
            }
        }

        static void SendDataFrame(Link link, byte senderId, byte recipientId, byte[] data)
        {
            link.Send(Link.Data, w =>
            {
                w.Write(senderId);
                w.Write(recipientId);
                w.Write(data.Length);
                w.Write(data);
            });
        }

        /// <summary>Queues a packet for this machine's gamers it is for, while its sender is in
        /// the session.</summary>
        void Deliver(byte senderId, byte recipientId, byte[] data)
        {
            if (FindGamerById(senderId) == null)
            {
                return;
            }
            foreach (LocalNetworkGamer gamer in localGamers)
            {
                if (recipientId == 0 || recipientId == gamer.Id)
                {
                    gamer.inbox.Enqueue(new KeyValuePair<byte, byte[]>(senderId, data));
                }
            }
        }
        #endregion

        public NetworkGamer FindGamerById(byte gamerId)
        {
            return allGamers.Find(g => g.Id == gamerId);
        }

        void AddGamer(NetworkGamer gamer)
        {
            allGamers.Add(gamer);
            if (gamer is LocalNetworkGamer local)
            {
                localGamers.Add(local);
            }
            else
            {
                remoteGamers.Add(gamer);
            }
            events.Enqueue(() =>
            {
                if (GamerJoined != null)
                {
                    GamerJoined(this, new GamerJoinedEventArgs(gamer));
                }
            });
        }

        void RemoveGamer(byte id)
        {
            NetworkGamer gamer = FindGamerById(id);
            if (gamer == null)
            {
                return;
            }
            allGamers.Remove(gamer);
            remoteGamers.Remove(gamer);
            foreach (LocalNetworkGamer local in localGamers)
            {
                // Packets the leaver sent and nobody has read are dropped with it.
                Queue<KeyValuePair<byte, byte[]>> kept = new Queue<KeyValuePair<byte, byte[]>>(local.inbox.Where(p => p.Key != id));
                local.inbox.Clear();
                foreach (KeyValuePair<byte, byte[]> packet in kept)
                {
                    local.inbox.Enqueue(packet);
                }
            }
            if (GamerLeft != null)
            {
                GamerLeft(this, new GamerLeftEventArgs(gamer));
            }
        }

        void RaiseGameStarted()
        {
            SessionState = NetworkSessionState.Playing;
            if (GameStarted != null)
            {
                GameStarted(this, new GameStartedEventArgs());
            }
        }

        void RaiseGameEnded()
        {
            SessionState = NetworkSessionState.Lobby;
            if (GameEnded != null)
            {
                GameEnded(this, new GameEndedEventArgs());
            }
        }

        /// <summary>Raises, in order, what happened since the last call.</summary>
        public void Update()
        {
            Action next;
            while (!IsDisposed && events.TryDequeue(out next))
            {
                next();
            }
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            SessionState = NetworkSessionState.Ended;
            if (isHost)
            {
                listener.Stop();
                lock (sync)
                {
                    clients.ForEach(c => c.Close());
                    clients.Clear();
                }
            }
            else
            {
                hostLink.Close();
            }
        }
    }
}
