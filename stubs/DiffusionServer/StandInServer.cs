// Stand-in for the message server, for tests and the example.
// StandInServer.cs: the settings, the in-process API, and what the server does with each message:
// topics and their state, subscriptions, aliases, publishers, acks, pings, fetch, credentials,
// topic removal, fragmentation and encodings. Everything it sends is computed from what
// clients and publishers send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace DiffusionServerStandIn
{
    /// <summary>Everything the stand-in can be told at start. Ports: 0 picks a free port, -1 turns the port off.</summary>
    public sealed class StandInSettings
    {
        public int DptPort = 8080;
        public int DptsPort = 8081;
        public int HttpPort = 8082;
        public int HttpsPort = 8083;
        public int WsPort = 8084;
        public int WssPort = 8085;

        /// <summary>user name to password; empty means anyone may connect.</summary>
        public Dictionary<string, string> Users = new Dictionary<string, string>();
        /// <summary>Interval of the server's own pings (25) to clients; 0 = off.</summary>
        public int PingIntervalMs;
        /// <summary>Topic message bodies longer than this go to clients in fragments; 0 = off.</summary>
        public int FragmentSize;
        /// <summary>Give topic aliases (name!alias) to clients on the binary transports (TCP, TLS TCP, HTTP).</summary>
        public bool UseAliases = true;
        /// <summary>Pause after the handshake reply before anything else is sent (the client reads the reply in one receive).</summary>
        public int HandshakeSettleMs = 50;
        /// <summary>Send the accepting handshake reply in two writes this many ms apart, as a reply split across
        /// TCP segments arrives; 0 = one write.</summary>
        public int SplitReplyMs;

        public List<ServiceTopicSettings> ServiceTopics = new List<ServiceTopicSettings>();
        public List<PagedTopicSettings> PagedTopics = new List<PagedTopicSettings>();
        public List<string> NotifyTopics = new List<string>();

        /// <summary>A .pfx for the TLS ports; null uses the self-signed one built into the assembly.</summary>
        public string CertificateFile;
        public string CertificatePassword = "standin";

        /// <summary>Where the one-line log goes; null = silent.</summary>
        public Action<string> Log = Console.WriteLine;

        /// <summary>All ports picked free (0): what an in-process test wants.</summary>
        public static StandInSettings AnyFreePorts()
        {
            return new StandInSettings { DptPort = 0, DptsPort = 0, HttpPort = 0, HttpsPort = 0, WsPort = 0, WssPort = 0 };
        }
    }

    /// <summary>A service topic: answers requests of the listed types (all types if none listed) with their data echoed back.</summary>
    public sealed class ServiceTopicSettings
    {
        public string Name;
        public string ServiceType = "SV";
        public List<string> RequestTypes = new List<string>();
    }

    /// <summary>A paged topic whose lines are read from a text file; Records pages them as records (fields split at ',').</summary>
    public sealed class PagedTopicSettings
    {
        public string Name;
        public string File;
        public bool Records;
    }

    /// <summary>One message received from a client or publisher, with its topic resolved and its body decoded.</summary>
    public sealed class ReceivedMessage
    {
        public string ClientId;
        public string Transport;
        public bool FromPublisher;
        public int Type;
        public string TypeName;
        /// <summary>Resolved topic for topic messages and commands; the topic set for subscribe, unsubscribe and fetch.</summary>
        public string Topic;
        /// <summary>All headers as received (fixed and user).</summary>
        public IList<string> Headers;
        public byte[] Body;
        /// <summary>The encoding byte as received (the body is already decoded).</summary>
        public int Encoding;
        public DateTime Time;

        public string BodyText => System.Text.Encoding.UTF8.GetString(Body);

        public override string ToString() => string.Format("{0} {1} {2}({3}) {4} \"{5}\"", ClientId, Transport, TypeName, Type, Topic, BodyText);
    }

    /// <summary>A client's Ack (32) of a message the server sent with an ack id.</summary>
    public sealed class AckRecord
    {
        public string ClientId;
        public string AckId;
        public string Topic;
    }

    /// <summary>A client's echo of a server ping (25).</summary>
    public sealed class PingEcho
    {
        public string ClientId;
        public long Timestamp;
        public long RoundTripMs;
    }

    /// <summary>A connection after its handshake.</summary>
    public sealed class ConnectionInfo
    {
        public string ClientId;
        public string Transport;
        public bool IsPublisher;
        public int Capabilities;
        public string User;
        public IList<string> Subscriptions;
    }

    /// <summary>The stand-in server. Start() binds the loopback ports; Stop() sends Close to everyone and ends.</summary>
    public sealed class StandInServer : IDisposable
    {
        private static readonly string[] theSchemes = { "dpt", "dpts", "http", "https", "ws", "wss" };

        private readonly object theLock = new object();
        private readonly object theLogLock = new object();
        private readonly object theRecordLock = new object();
        private readonly List<TcpListener> theListeners = new List<TcpListener>();
        private readonly Dictionary<string, int> thePorts = new Dictionary<string, int>();
        private readonly List<Connection> theAccepted = new List<Connection>();
        private readonly List<Connection> theConnections = new List<Connection>();
        private readonly Dictionary<string, TopicState> theTopics = new Dictionary<string, TopicState>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> theAliases = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> theAliasTopics = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, CommandTopic> theCommandTopics = new Dictionary<string, CommandTopic>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> theDeparted = new Dictionary<string, List<string>>();
        private readonly HashSet<string> theIssuedIds = new HashSet<string>();
        private readonly Dictionary<string, string> thePendingAcks = new Dictionary<string, string>();
        private readonly List<ReceivedMessage> theReceived = new List<ReceivedMessage>();
        private readonly List<AckRecord> theAcks = new List<AckRecord>();
        private readonly List<PingEcho> thePingEchoes = new List<PingEcho>();
        private Timer thePingTimer;
        private int theClientCounter;
        private int theAckCounter;
        private int theAliasCounter;
        private int theCorrelationCounter;

        public StandInSettings Settings { get; private set; }
        public bool IsRunning { get; private set; }
        internal X509Certificate2 Certificate { get; private set; }

        /// <summary>Raised for each message received (on the connection's thread).</summary>
        public event Action<ReceivedMessage> MessageReceived;
        /// <summary>Raised when a client acknowledges a message the server sent with an ack id.</summary>
        public event Action<AckRecord> AckReceived;
        /// <summary>Raised when a client echoes a server ping.</summary>
        public event Action<PingEcho> PingEchoReceived;

        public StandInServer(StandInSettings settings = null)
        {
            Settings = settings ?? new StandInSettings();
        }

        // ================================================================ in-process API

        /// <summary>Loads the certificate, builds the command topics and binds the loopback ports.</summary>
        public void Start()
        {
            if (IsRunning)
            {
                return;
            }
            Certificate = LoadCertificate();
            foreach (ServiceTopicSettings service in Settings.ServiceTopics)
            {
                theCommandTopics[service.Name] = new ServiceTopic(service);
            }
            foreach (PagedTopicSettings paged in Settings.PagedTopics)
            {
                theCommandTopics[paged.Name] = new PagedTopic(paged);
            }
            foreach (string notify in Settings.NotifyTopics)
            {
                theCommandTopics[notify] = new NotifyTopic(notify);
            }
            int[] ports = { Settings.DptPort, Settings.DptsPort, Settings.HttpPort, Settings.HttpsPort, Settings.WsPort, Settings.WssPort };
            for (int i = 0; i < theSchemes.Length; i++)
            {
                if (ports[i] < 0)
                {
                    continue;
                }
                var listener = new TcpListener(IPAddress.Loopback, ports[i]);
                listener.Start();
                theListeners.Add(listener);
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                thePorts[theSchemes[i]] = port;
                bool tls = theSchemes[i] == "dpts" || theSchemes[i] == "https" || theSchemes[i] == "wss";
                new Thread(() => AcceptLoop(listener, tls)) { IsBackground = true, Name = "stand-in accept " + port }.Start();
                Log(string.Format("LISTEN {0} 127.0.0.1:{1}", theSchemes[i], port));
            }
            foreach (CommandTopic topic in theCommandTopics.Values)
            {
                Log(string.Format("COMMAND TOPIC {0} category={1} type={2}", topic.Name, topic.Category, topic.DataType));
            }
            if (Settings.PingIntervalMs > 0)
            {
                thePingTimer = new Timer(_ => PingClients(), null, Settings.PingIntervalMs, Settings.PingIntervalMs);
            }
            IsRunning = true;
        }

        /// <summary>Sends Close (29) to every connection, waits up to 1 s for them to go, closes the rest and the ports.</summary>
        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }
            IsRunning = false;
            thePingTimer?.Dispose();
            theListeners.ForEach(listener => listener.Stop());
            theListeners.Clear();
            List<Connection> all;
            lock (theLock)
            {
                all = theAccepted.ToList();
                theConnections.ForEach(connection => connection.Send(WireMessage.Control(MessageType.Close)));
            }
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(1000);
            foreach (Connection connection in all)
            {
                connection.Thread.Join(TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks)));
                connection.Close();
                connection.Thread.Join(500);
            }
            Log("STOPPED");
        }

        public void Dispose() => Stop();

        /// <summary>The bound port of a scheme (dpt, dpts, http, https, ws, wss), or -1 when it is off.</summary>
        public int Port(string scheme)
        {
            int port;
            return thePorts.TryGetValue(scheme, out port) ? port : -1;
        }

        /// <summary>The URL a client uses for a scheme, e.g. dpt://127.0.0.1:8080.</summary>
        public string Url(string scheme) => scheme + "://127.0.0.1:" + Port(scheme);

        /// <summary>Publishes as a publisher would: keeps the state and sends a load or delta to subscribers.</summary>
        public void Publish(string topic, string body, params string[] headers)
        {
            Publish(topic, System.Text.Encoding.UTF8.GetBytes(body ?? ""), headers);
        }

        /// <summary>
        /// Publishes a message to a topic. asLoad sends a load (state reset) to every subscriber;
        /// ackRequired makes clients get 30/31 with a new ack id; encodingRequest 0x01 encrypt,
        /// 0x02 compress, 0x03 base64 is applied for each client whose capabilities allow it.
        /// </summary>
        public void Publish(string topic, byte[] body, IList<string> headers = null, bool asLoad = false,
                            bool ackRequired = false, byte encodingRequest = 0)
        {
            lock (theLock)
            {
                PublishLocked(null, topic, body ?? new byte[0], headers == null ? new List<string>() : headers.ToList(),
                    asLoad, ackRequired, encodingRequest);
            }
        }

        /// <summary>Removes a topic; its subscribers get TopicStatus (35) "R". False if there was no such topic.</summary>
        public bool RemoveTopic(string topic)
        {
            lock (theLock)
            {
                return RemoveTopicLocked(topic);
            }
        }

        /// <summary>The names of the published topics.</summary>
        public IList<string> TopicNames { get { lock (theLock) { return theTopics.Keys.ToList(); } } }

        /// <summary>The current body of a topic, or null if it does not exist.</summary>
        public byte[] TopicBody(string topic)
        {
            lock (theLock)
            {
                TopicState state;
                return theTopics.TryGetValue(topic, out state) ? state.Body : null;
            }
        }

        /// <summary>Sends a server ping (25 [timestamp]) to every client (not to publishers).</summary>
        public void PingClients()
        {
            lock (theLock)
            {
                string now = Now().ToString();
                foreach (Connection connection in theConnections.Where(c => !c.IsPublisher))
                {
                    connection.Send(WireMessage.Control(MessageType.PingClient, now));
                }
            }
        }

        /// <summary>Sends Close (29) to every client (not to publishers); each is dropped after 2 s if it does not go.</summary>
        public void CloseClients()
        {
            EndClients(MessageType.Close);
        }

        /// <summary>Sends Abort (28) to every client (not to publishers); each is dropped after 2 s if it does not go.</summary>
        public void AbortClients()
        {
            EndClients(MessageType.Abort);
        }

        /// <summary>Appends a line to a paged topic; open pagers get "A" (line on their page) or "S" (status).</summary>
        public void AddPagedLine(string topic, string line)
        {
            lock (theLock)
            {
                PagedCommandTopic(topic).AddLine(this, line);
            }
        }

        /// <summary>Replaces line index (0-based) of a paged topic; pagers showing it get "U".</summary>
        public void UpdatePagedLine(string topic, int index, string line)
        {
            lock (theLock)
            {
                PagedCommandTopic(topic).UpdateLine(this, index, line);
            }
        }

        /// <summary>Snapshots of what has been recorded, and of the connections after their handshake.</summary>
        public IList<ReceivedMessage> Received { get { lock (theRecordLock) { return theReceived.ToList(); } } }
        public IList<AckRecord> Acks { get { lock (theRecordLock) { return theAcks.ToList(); } } }
        public IList<PingEcho> PingEchoes { get { lock (theRecordLock) { return thePingEchoes.ToList(); } } }
        public IList<ConnectionInfo> Connections { get { lock (theLock) { return theConnections.Select(Info).ToList(); } } }

        /// <summary>Forgets the received messages, acks and ping echoes recorded so far.</summary>
        public void ClearRecords()
        {
            lock (theRecordLock)
            {
                theReceived.Clear();
                theAcks.Clear();
                thePingEchoes.Clear();
            }
        }

        /// <summary>Polls the condition until it holds or the time is up.</summary>
        public bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Waits for a received message that matches; null if none came in time.</summary>
        public ReceivedMessage WaitForMessage(Func<ReceivedMessage, bool> match, int timeoutMs = 5000)
        {
            ReceivedMessage found = null;
            WaitFor(() => (found = Received.FirstOrDefault(match)) != null, timeoutMs);
            return found;
        }

        // ================================================================ connections

        private void AcceptLoop(TcpListener listener, bool tls)
        {
            while (true)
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
                var connection = new Connection(this, client, tls);
                lock (theLock)
                {
                    theAccepted.Add(connection);
                }
                connection.Thread.Start();
            }
        }

        /// <summary>Checks the credentials and gives the client id: a new one, or the old one when a known id comes back.</summary>
        internal string Admit(Connection connection, Handshake handshake, out bool reconnected, out List<string> restored)
        {
            reconnected = false;
            restored = null;
            if (!CredentialsMatch(handshake.HasCredentials ? handshake.User : null, handshake.Password))
            {
                return null;
            }
            lock (theLock)
            {
                string id = handshake.ClientId;
                if (id == null && handshake.LoneItemMayBeClientId && theIssuedIds.Contains(handshake.Topics))
                {
                    id = handshake.Topics;
                    handshake.Topics = "";
                }
                if (id != null && theIssuedIds.Contains(id))
                {
                    reconnected = true;
                    Connection old = theConnections.FirstOrDefault(c => c.ClientId == id);
                    if (old != null)
                    {
                        old.Superseded = true;
                        restored = old.Subscriptions.ToList();
                        UnregisterLocked(old);
                        old.Close();
                    }
                    else if (theDeparted.TryGetValue(id, out restored))
                    {
                        theDeparted.Remove(id);
                    }
                    return id;
                }
                id = "C" + (++theClientCounter);
                theIssuedIds.Add(id);
                return id;
            }
        }

        /// <summary>After the handshake: the connection takes part; its handshake and restored topics are subscribed.</summary>
        internal void Register(Connection connection, string topics, List<string> restored)
        {
            lock (theLock)
            {
                if (connection.IsClosed)
                {
                    return;
                }
                theConnections.Add(connection);
                if (!connection.IsPublisher)
                {
                    SubscribeLocked(connection, (restored ?? new List<string>()).Concat(topics.Split(',')));
                }
            }
        }

        internal void Unregister(Connection connection)
        {
            bool removed;
            lock (theLock)
            {
                theAccepted.Remove(connection);
                removed = UnregisterLocked(connection);
            }
            if (removed)
            {
                Log(string.Format("CLOSE {0} {1}", connection.ClientId, connection.Transport));
            }
        }

        private bool UnregisterLocked(Connection connection)
        {
            if (!theConnections.Remove(connection))
            {
                return false;
            }
            foreach (CommandTopic topic in theCommandTopics.Values)
            {
                topic.Forget(connection);
            }
            if (connection.IsPublisher)
            {
                foreach (string name in theTopics.Values.Where(t => t.Owner == connection).Select(t => t.Name).ToList())
                {
                    RemoveTopicLocked(name);
                }
            }
            else if (!connection.Superseded)
            {
                theDeparted[connection.ClientId] = connection.Subscriptions.ToList();
            }
            return true;
        }

        private void EndClients(byte type)
        {
            lock (theLock)
            {
                foreach (Connection connection in theConnections.Where(c => !c.IsPublisher).ToList())
                {
                    connection.Send(WireMessage.Control(type));
                    connection.CloseSoon(2000);
                }
            }
        }

        private bool CredentialsMatch(string user, string password)
        {
            if (Settings.Users.Count == 0)
            {
                return true;
            }
            string expected;
            return user != null && Settings.Users.TryGetValue(user, out expected) && expected == (password ?? "");
        }

        // ================================================================ messages from connections

        /// <summary>Acts on one received message; false ends the connection (Close).</summary>
        internal bool Handle(Connection connection, WireMessage message)
        {
            byte type = message.Type;
            byte baseType = (byte)(type & ~MessageType.FragmentBit);
            bool fragment = type != baseType && MessageType.IsTopicData(baseType);
            bool topicData = MessageType.IsTopicData(type);
            bool ack = type == MessageType.LoadAck || type == MessageType.DeltaAck;
            Require(message, ack || type == MessageType.Command ? 2 : type == MessageType.Close || type == MessageType.Credentials ? 0 : 1);

            // Topic messages and commands: topic resolved, body decoded. Subscribe, unsubscribe, fetch: the topic set.
            bool addressed = topicData || fragment || type == MessageType.Command;
            string topic = addressed ? ResolveTopic(message.Headers[0])
                : type == MessageType.Subscribe || type == MessageType.Unsubscribe || type == MessageType.Fetch ? message.Headers[0] : null;
            byte[] body = addressed ? BodyEncoding.Decode(message.Encoding, message.Body) : message.Body;
            Record(connection, message, topic, body);
            if (fragment)
            {
                // Fragments from clients are recorded as they come; the server does not rebuild them.
                return true;
            }
            if (topicData)
            {
                HandleTopicData(connection, message, topic, body, ack);
                return true;
            }
            switch (type)
            {
                case MessageType.Subscribe:
                    lock (theLock)
                    {
                        SubscribeLocked(connection, topic.Split(','));
                    }
                    return true;

                case MessageType.Unsubscribe:
                    lock (theLock)
                    {
                        UnsubscribeLocked(connection, topic.Split(','));
                    }
                    return true;

                case MessageType.Fetch:
                    lock (theLock)
                    {
                        FetchLocked(connection, topic.Split(','), message.Headers.Skip(1).ToList());
                    }
                    return true;

                case MessageType.PingServer:
                    if (!connection.IsPublisher)
                    {
                        // [timestamp, queue size]: this server writes at once, so nothing is queued.
                        connection.Send(WireMessage.Control(MessageType.PingServer, message.Headers[0], "0"));
                    }
                    return true;

                case MessageType.PingClient:
                    long timestamp;
                    if (!long.TryParse(message.Headers[0], out timestamp))
                    {
                        throw new ProtocolException("Ping echo without a timestamp");
                    }
                    var echo = new PingEcho { ClientId = connection.ClientId, Timestamp = timestamp, RoundTripMs = Now() - timestamp };
                    lock (theRecordLock)
                    {
                        thePingEchoes.Add(echo);
                    }
                    Log(string.Format("PING ECHO {0} {1} ms", connection.ClientId, echo.RoundTripMs));
                    Raise(PingEchoReceived, echo);
                    return true;

                case MessageType.Ack:
                    var received = new AckRecord { ClientId = connection.ClientId, AckId = message.Headers[0] };
                    lock (theLock)
                    {
                        thePendingAcks.TryGetValue(received.AckId, out received.Topic);
                        thePendingAcks.Remove(received.AckId);
                    }
                    lock (theRecordLock)
                    {
                        theAcks.Add(received);
                    }
                    Log(string.Format("ACK {0} id={1} topic={2}", connection.ClientId, received.AckId, received.Topic ?? "(unknown)"));
                    Raise(AckReceived, received);
                    return true;

                case MessageType.Credentials:
                    string user = message.Header(0) ?? "";
                    string password = message.Header(1) ?? "";
                    if (CredentialsMatch(user, password))
                    {
                        connection.User = user;
                        Log(string.Format("CREDENTIALS {0} accepted user={1}", connection.ClientId, user));
                    }
                    else
                    {
                        connection.Send(WireMessage.Control(MessageType.CredentialsRejected, user, password));
                    }
                    return true;

                case MessageType.Command:
                    lock (theLock)
                    {
                        CommandTopic commandTopic;
                        if (theCommandTopics.TryGetValue(topic, out commandTopic))
                        {
                            commandTopic.Handle(this, connection, message.Headers[1], message.Headers.Skip(2).ToList(), body);
                        }
                        else
                        {
                            ToPublishers(new WireMessage(MessageType.Command, EncodingByte.None, new[] { topic }.Concat(message.Headers.Skip(1)), body));
                        }
                    }
                    return true;

                case MessageType.Close:
                    return false;

                default:
                    throw new ProtocolException("Unexpected message type " + MessageType.Name(type) + "(" + type + ")");
            }
        }

        /// <summary>Load/Delta and their ack and client forms: a publisher's go to subscribers, a client's go to publishers.</summary>
        private void HandleTopicData(Connection connection, WireMessage message, string topic, byte[] body, bool ack)
        {
            List<string> userHeaders = message.Headers.Skip(ack ? 2 : 1).ToList();
            lock (theLock)
            {
                if (connection.IsPublisher)
                {
                    bool load = message.Type == MessageType.Load || message.Type == MessageType.LoadAck || message.Type == MessageType.ClientLoad;
                    byte request = message.Encoding >= EncodingByte.EncryptRequested && message.Encoding <= EncodingByte.Base64Requested
                        ? message.Encoding : EncodingByte.None;
                    PublishLocked(connection, topic, body, userHeaders, load, ack, request);
                    if (ack)
                    {
                        // The publisher's parser takes only Delta, Command and Close, so its ack id is not answered.
                        Log(string.Format("NOTE {0} publisher ack id {1} passed on as new ack ids", connection.ClientId, message.Headers[1]));
                    }
                }
                else
                {
                    ToPublishers(new WireMessage(MessageType.Delta, EncodingByte.None, new[] { topic }.Concat(userHeaders), body));
                    if (ack)
                    {
                        connection.Send(WireMessage.Control(MessageType.Ack, message.Headers[1]));
                    }
                }
            }
        }

        private void ToPublishers(WireMessage message)
        {
            foreach (Connection publisher in theConnections.Where(c => c.IsPublisher))
            {
                publisher.Send(message);
            }
        }

        // ================================================================ topics (callers hold theLock)

        private void PublishLocked(Connection owner, string topic, byte[] body, List<string> headers, bool load,
                                   bool ack, byte encodingRequest)
        {
            TopicState state;
            bool added = !theTopics.TryGetValue(topic, out state);
            if (added)
            {
                state = new TopicState { Name = topic, Owner = owner };
                theTopics.Add(topic, state);
            }
            state.Body = body;
            state.Headers = headers;
            foreach (Connection client in theConnections.Where(c => !c.IsPublisher))
            {
                bool aliased;
                bool wasLoaded = client.Loaded.TryGetValue(topic, out aliased);
                if (!wasLoaded && !TopicSelectors.MatchesAny(client.Subscriptions, topic))
                {
                    continue;
                }
                bool asLoad = load || !wasLoaded;
                var fixedHeaders = new List<string>();
                if (ack)
                {
                    // Messages that ask for an ack carry the full name: the client does not resolve aliases on them.
                    string ackId = (++theAckCounter).ToString();
                    fixedHeaders.Add(topic);
                    fixedHeaders.Add(ackId);
                    thePendingAcks[ackId] = topic;
                    if (asLoad)
                    {
                        client.Loaded[topic] = false;
                    }
                }
                else if (asLoad)
                {
                    bool alias = UsesAliases(client);
                    fixedHeaders.Add(alias ? topic + AliasFor(topic) : topic);
                    client.Loaded[topic] = alias;
                }
                else
                {
                    fixedHeaders.Add(aliased ? AliasFor(topic) : topic);
                }
                byte type = asLoad ? (ack ? MessageType.LoadAck : MessageType.Load) : (ack ? MessageType.DeltaAck : MessageType.Delta);
                SendTopicMessage(client, type, fixedHeaders, headers, body, encodingRequest);
            }
            foreach (CommandTopic commandTopic in theCommandTopics.Values)
            {
                commandTopic.TopicChanged(this, state, added);
            }
        }

        private bool RemoveTopicLocked(string topic)
        {
            if (!theTopics.Remove(topic))
            {
                return false;
            }
            foreach (Connection client in theConnections.Where(c => !c.IsPublisher))
            {
                bool aliased;
                if (client.Loaded.TryGetValue(topic, out aliased))
                {
                    client.Loaded.Remove(topic);
                    client.Send(WireMessage.Control(MessageType.TopicStatus, aliased ? topic + AliasFor(topic) : topic, "R"));
                }
            }
            foreach (CommandTopic commandTopic in theCommandTopics.Values)
            {
                commandTopic.TopicRemoved(this, topic);
            }
            Log("REMOVED topic " + topic);
            return true;
        }

        /// <summary>
        /// Remembers each selector and sends a load of every existing topic it matches that the
        /// client has not had yet (CommandLoad for command topics). A topic that does not exist
        /// yet gets nothing now and a load when it is first published.
        /// </summary>
        private void SubscribeLocked(Connection client, IEnumerable<string> selectors)
        {
            foreach (string raw in selectors)
            {
                string selector = raw.Trim();
                if (selector.Length == 0)
                {
                    continue;
                }
                if (!client.Subscriptions.Contains(selector))
                {
                    client.Subscriptions.Add(selector);
                }
                foreach (CommandTopic commandTopic in theCommandTopics.Values)
                {
                    if (!client.Loaded.ContainsKey(commandTopic.Name) && TopicSelectors.Matches(selector, commandTopic.Name))
                    {
                        client.Loaded[commandTopic.Name] = false;
                        client.Send(WireMessage.Control(MessageType.CommandLoad, commandTopic.Name, commandTopic.Category, commandTopic.DataType));
                    }
                }
                foreach (TopicState state in theTopics.Values.ToList())
                {
                    if (!client.Loaded.ContainsKey(state.Name) && TopicSelectors.Matches(selector, state.Name))
                    {
                        bool alias = UsesAliases(client);
                        client.Loaded[state.Name] = alias;
                        var fixedHeaders = new List<string> { alias ? state.Name + AliasFor(state.Name) : state.Name };
                        SendTopicMessage(client, MessageType.Load, fixedHeaders, state.Headers, state.Body, EncodingByte.None);
                    }
                }
            }
        }

        private void UnsubscribeLocked(Connection client, IEnumerable<string> selectors)
        {
            foreach (string selector in selectors)
            {
                client.Subscriptions.Remove(selector.Trim());
            }
            foreach (string topic in client.Loaded.Keys.ToList())
            {
                if (!TopicSelectors.MatchesAny(client.Subscriptions, topic))
                {
                    client.Loaded.Remove(topic);
                }
            }
        }

        /// <summary>One FetchReply per matching topic: its state, its headers followed by the fetch's user headers.</summary>
        private void FetchLocked(Connection client, IEnumerable<string> selectors, List<string> fetchHeaders)
        {
            if (client.IsPublisher)
            {
                return;
            }
            var sent = new HashSet<string>();
            foreach (string raw in selectors)
            {
                string selector = raw.Trim();
                foreach (TopicState state in theTopics.Values.ToList())
                {
                    if (selector.Length > 0 && TopicSelectors.Matches(selector, state.Name) && sent.Add(state.Name))
                    {
                        SendTopicMessage(client, MessageType.FetchReply, new List<string> { state.Name },
                            state.Headers.Concat(fetchHeaders).ToList(), state.Body, EncodingByte.None);
                    }
                }
            }
        }

        /// <summary>
        /// Sends a topic message: in fragments when the body is longer than the fragment size
        /// (Load, Delta, FetchReply, CommandNotification), else in one piece with the requested
        /// encoding applied when the client's capabilities allow it.
        /// </summary>
        internal void SendTopicMessage(Connection client, byte type, List<string> fixedHeaders, IList<string> userHeaders,
                                       byte[] body, byte encodingRequest)
        {
            int size = Settings.FragmentSize;
            bool fragmentable = type == MessageType.Load || type == MessageType.Delta || type == MessageType.FetchReply
                || (type == MessageType.CommandNotification && !client.IsWebSocket);
            if (size > 0 && fragmentable && body.Length > size)
            {
                SendFragments(client, type, fixedHeaders, userHeaders, body, size);
                return;
            }
            byte encoding = EncodingByte.None;
            byte capability = BodyEncoding.CapabilityFor(encodingRequest);
            if (capability != 0 && (client.Capabilities & capability) != 0 && !client.IsWebSocket)
            {
                encoding = BodyEncoding.Apply(encodingRequest, ref body);
            }
            client.Send(new WireMessage(type, encoding, fixedHeaders.Concat(userHeaders), body));
        }

        /// <summary>
        /// Fragments: type | 0x40, the fixed headers, then user headers [correlation id, "1/N",
        /// total body length, original user headers...] on the first and [correlation id, "k"] on
        /// the others (k 1-based).
        /// </summary>
        private void SendFragments(Connection client, byte type, List<string> fixedHeaders, IList<string> userHeaders,
                                   byte[] body, int size)
        {
            string correlation = "F" + (++theCorrelationCounter);
            int count = (body.Length + size - 1) / size;
            for (int i = 0; i < count; i++)
            {
                var part = new byte[Math.Min(size, body.Length - i * size)];
                Buffer.BlockCopy(body, i * size, part, 0, part.Length);
                var headers = new List<string>(fixedHeaders) { correlation };
                if (i == 0)
                {
                    headers.Add("1/" + count);
                    headers.Add(body.Length.ToString());
                    headers.AddRange(userHeaders);
                }
                else
                {
                    headers.Add((i + 1).ToString());
                }
                client.Send(new WireMessage((byte)(type | MessageType.FragmentBit), EncodingByte.None, headers, part));
            }
        }

        internal IEnumerable<TopicState> TopicStates => theTopics.Values.ToList();

        private bool UsesAliases(Connection client) => Settings.UseAliases && !client.IsWebSocket && !client.IsPublisher;

        private string AliasFor(string topic)
        {
            string alias;
            if (!theAliases.TryGetValue(topic, out alias))
            {
                alias = "!" + (++theAliasCounter);
                theAliases[topic] = alias;
                theAliasTopics[alias] = topic;
            }
            return alias;
        }

        /// <summary>A topic header from a client: a name, or an alias this server handed out.</summary>
        private string ResolveTopic(string header)
        {
            if (!header.StartsWith("!"))
            {
                return header;
            }
            lock (theLock)
            {
                string topic;
                if (theAliasTopics.TryGetValue(header, out topic))
                {
                    return topic;
                }
            }
            throw new ProtocolException("Unknown topic alias " + header);
        }

        private PagedTopic PagedCommandTopic(string name)
        {
            CommandTopic topic;
            if (!theCommandTopics.TryGetValue(name, out topic) || !(topic is PagedTopic))
            {
                throw new ArgumentException("No paged topic " + name);
            }
            return (PagedTopic)topic;
        }

        // ================================================================ records, log, helpers

        private void Record(Connection connection, WireMessage message, string topic, byte[] body)
        {
            var record = new ReceivedMessage
            {
                ClientId = connection.ClientId,
                Transport = connection.Transport,
                FromPublisher = connection.IsPublisher,
                Type = message.Type,
                TypeName = MessageType.Name(message.Type),
                Topic = topic,
                Headers = (message.Headers ?? new List<string>()).AsReadOnly(),
                Body = body,
                Encoding = message.Encoding,
                Time = DateTime.UtcNow,
            };
            lock (theRecordLock)
            {
                theReceived.Add(record);
            }
            Raise(MessageReceived, record);
        }

        private static void Require(WireMessage message, int headers)
        {
            if (message.HeaderCount < headers)
            {
                throw new ProtocolException(string.Format("{0}({1}) needs {2} header(s), has {3}",
                    MessageType.Name(message.Type), message.Type, headers, message.HeaderCount));
            }
        }

        private ConnectionInfo Info(Connection connection)
        {
            lock (theLock)
            {
                return new ConnectionInfo
                {
                    ClientId = connection.ClientId,
                    Transport = connection.Transport,
                    IsPublisher = connection.IsPublisher,
                    Capabilities = connection.Capabilities,
                    User = connection.User,
                    Subscriptions = connection.Subscriptions.ToList(),
                };
            }
        }

        private void Raise<T>(Action<T> handler, T value)
        {
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(value);
            }
            catch (Exception e)
            {
                Log("ERROR in event handler: " + e.Message);
            }
        }

        internal void Log(string line)
        {
            Action<string> log = Settings.Log;
            if (log != null)
            {
                lock (theLogLock)
                {
                    log(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
                }
            }
        }

        private static long Now() => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

        private X509Certificate2 LoadCertificate()
        {
            byte[] bytes;
            if (Settings.CertificateFile != null)
            {
                bytes = File.ReadAllBytes(Settings.CertificateFile);
            }
            else
            {
                using (Stream resource = typeof(StandInServer).Assembly.GetManifestResourceStream("DiffusionServerStandIn.standin.pfx"))
                using (var copy = new MemoryStream())
                {
                    resource.CopyTo(copy);
                    bytes = copy.ToArray();
                }
            }
            return new X509Certificate2(bytes, Settings.CertificatePassword, X509KeyStorageFlags.Exportable);
        }
    }
}
