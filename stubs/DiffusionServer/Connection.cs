// Stand-in for the message server, for tests and the example.
// Connection.cs: one accepted socket. It does the TLS handshake on a TLS port, reads the
// connection handshake (binary, HTTP duplex or WebSocket, told apart by the first byte), answers
// it, then reads and writes messages in that transport's framing. What the messages mean is
// decided by StandInServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DiffusionServerStandIn
{
    /// <summary>What a client said in its connection handshake.</summary>
    internal sealed class Handshake
    {
        public byte ConnectionType;
        public byte Capabilities;
        public bool HasCredentials;
        public string User;
        public string Password;
        public string Topics = "";
        public string ClientId;
        /// <summary>TLS TCP drops empty data items, so a lone item may be a returning client id.</summary>
        public bool LoneItemMayBeClientId;
    }

    internal enum Framing { Binary, Http, WebSocket }

    internal sealed class Connection
    {
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const int MaxFrameLength = 16 * 1024 * 1024;

        private readonly StandInServer theServer;
        private readonly TcpClient theClient;
        private readonly bool thisIsTls;
        private readonly object theWriteLock = new object();
        private readonly Queue<WireMessage> thePending = new Queue<WireMessage>();
        private readonly MemoryStream theChunkData = new MemoryStream();
        private Stream theStream;
        private ByteReader theReader;
        private Framing theFraming;
        private string theWebSocketKey;
        private int theClosed;

        public readonly Thread Thread;
        public string Transport { get; private set; }
        public string ClientId { get; set; }
        public bool IsPublisher { get; private set; }
        public byte Capabilities { get; private set; }
        public string User { get; set; }

        // State kept by the server (guarded by the server's lock).
        public readonly List<string> Subscriptions = new List<string>();
        /// <summary>Topics this client has had a load of; the value says whether an alias went with it.</summary>
        public readonly Dictionary<string, bool> Loaded = new Dictionary<string, bool>();
        public bool Superseded;

        public Connection(StandInServer server, TcpClient client, bool tls)
        {
            theServer = server;
            theClient = client;
            thisIsTls = tls;
            theClient.NoDelay = true;
            Transport = tls ? "tls" : "tcp";
            ClientId = "-";
            Thread = new Thread(Run) { IsBackground = true, Name = "stand-in connection" };
        }

        public bool IsWebSocket => theFraming == Framing.WebSocket;

        public bool IsClosed => theClosed != 0;

        private void Run()
        {
            string endPoint = "?";
            try
            {
                endPoint = theClient.Client.RemoteEndPoint.ToString();
                Stream stream = theClient.GetStream();
                if (thisIsTls)
                {
                    var ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(theServer.Certificate, false,
                        SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    stream = ssl;
                }
                theStream = stream;
                theReader = new ByteReader(stream);
                Handshake handshake = ReadHandshake();
                IsPublisher = handshake.ConnectionType == 1;
                Capabilities = handshake.Capabilities;
                theServer.Log(string.Format("CONN {0} from {1} type={2} ({3}) caps=0x{4:X2}{5}{6}{7}", Transport, endPoint,
                    handshake.ConnectionType, IsPublisher ? "publisher" : "client", handshake.Capabilities,
                    handshake.HasCredentials ? " user=" + handshake.User : "",
                    handshake.Topics.Length > 0 ? " topics=" + handshake.Topics : "",
                    handshake.ClientId != null ? " clientId=" + handshake.ClientId : ""));

                bool reconnected;
                List<string> restored;
                string clientId = theServer.Admit(this, handshake, out reconnected, out restored);
                if (clientId == null)
                {
                    WriteRaw(RejectionReply());
                    theServer.Log(string.Format("REJECT {0} from {1}: credentials do not match (code 111)", Transport, endPoint));
                    Linger();
                    return;
                }
                ClientId = clientId;
                User = handshake.User;
                byte[] reply = AcceptReply(reconnected);
                int half = theServer.Settings.SplitReplyMs > 0 ? reply.Length / 2 : reply.Length;
                WriteRaw(reply.Take(half).ToArray());
                if (half < reply.Length)
                {
                    Thread.Sleep(theServer.Settings.SplitReplyMs);
                    WriteRaw(reply.Skip(half).ToArray());
                }
                theServer.Log(string.Format("OPEN {0} {1} {2} {3}", ClientId, Transport, IsPublisher ? "publisher" : "client",
                    reconnected ? "reconnected" : "connected"));

                // The client reads its handshake reply with one receive: anything else must come later.
                Thread.Sleep(theServer.Settings.HandshakeSettleMs);
                theServer.Register(this, handshake.Topics, restored);

                WireMessage message;
                while ((message = ReadMessage()) != null)
                {
                    theServer.Log("IN  " + ClientId + " " + Transport + " " + message.Describe());
                    if (!theServer.Handle(this, message))
                    {
                        break;
                    }
                }
            }
            catch (ProtocolException e)
            {
                theServer.Log(string.Format("ERROR {0} {1} protocol error: {2} - sending Abort", ClientId, Transport, e.Message));
                Send(WireMessage.Control(MessageType.Abort));
                Linger();
            }
            catch (Exception e)
            {
                if (!IsClosed)
                {
                    theServer.Log(string.Format("DROP {0} {1} {2}: {3}", ClientId, Transport, e.GetType().Name, e.Message));
                }
            }
            finally
            {
                Close();
                theServer.Unregister(this);
            }
        }

        // ---------------------------------------------------------------- handshake

        private Handshake ReadHandshake()
        {
            int first = theReader.Peek();
            if (first == 0x23)
            {
                theFraming = Framing.Binary;
                Transport = thisIsTls ? "dpts" : "dpt";
                return ReadBinaryHandshake();
            }
            if (first == 'P')
            {
                theFraming = Framing.Http;
                Transport = thisIsTls ? "https" : "http";
                return ReadHttpHandshake();
            }
            if (first == 'G')
            {
                theFraming = Framing.WebSocket;
                Transport = thisIsTls ? "wss" : "ws";
                return ReadWebSocketHandshake();
            }
            throw new IOException("Unknown handshake, first byte " + first);
        }

        /// <summary>0x23, version, type, capabilities, [user 0x02 [password] 0x01], topics [0x02 client id], 0x00.</summary>
        private Handshake ReadBinaryHandshake()
        {
            var bytes = new List<byte>();
            int b;
            while ((b = theReader.ReadByte()) != 0 || bytes.Count < 4)
            {
                if (b < 0 || bytes.Count > 65536)
                {
                    throw new IOException("Handshake not terminated");
                }
                bytes.Add((byte)b);
            }
            if (bytes.Count < 4)
            {
                throw new IOException("Short handshake");
            }
            var handshake = new Handshake { ConnectionType = bytes[2], Capabilities = bytes[3] };
            byte[] rest = bytes.GetRange(4, bytes.Count - 4).ToArray();
            int credentialsEnd = Array.IndexOf(rest, WireMessage.RecordDelimiter);
            if (credentialsEnd >= 0)
            {
                string[] credentials = Encoding.UTF8.GetString(rest, 0, credentialsEnd).Split((char)WireMessage.FieldDelimiter);
                handshake.HasCredentials = true;
                handshake.User = credentials[0];
                handshake.Password = credentials.Length > 1 ? credentials[1] : "";
                byte[] data = new byte[rest.Length - credentialsEnd - 1];
                Array.Copy(rest, credentialsEnd + 1, data, 0, data.Length);
                rest = data;
            }
            string[] items = Encoding.UTF8.GetString(rest).Split((char)WireMessage.FieldDelimiter);
            handshake.Topics = items[0];
            if (items.Length > 1 && items[1].Length > 0)
            {
                handshake.ClientId = items[1];
            }
            handshake.LoneItemMayBeClientId = items.Length == 1 && items[0].Length > 0;
            return handshake;
        }

        /// <summary>POST PATH HTTP/1.1 with headers m, ty, v, ca, username, password, t, c; the body is chunked.</summary>
        private Handshake ReadHttpHandshake()
        {
            string requestLine;
            return FromValues(ReadHttpHeaders(out requestLine));
        }

        /// <summary>GET PATH?v=4&amp;ty=WN&amp;ca=0[&amp;t=..][&amp;c=..][&amp;username=..&amp;password=..] HTTP/1.1.</summary>
        private Handshake ReadWebSocketHandshake()
        {
            string requestLine;
            Dictionary<string, string> headers = ReadHttpHeaders(out requestLine);
            theWebSocketKey = Lookup(headers, "Sec-WebSocket-Key") ?? "";
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string target = requestLine.Split(' ').Skip(1).FirstOrDefault() ?? "";
            foreach (string pair in target.Substring(target.IndexOf('?') + 1).Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0)
                {
                    query[pair.Substring(0, equals)] = Uri.UnescapeDataString(pair.Substring(equals + 1));
                }
            }
            return FromValues(query);
        }

        /// <summary>The handshake of a text request: ca, username, password, t and c (type is always the .NET client).</summary>
        private static Handshake FromValues(Dictionary<string, string> values)
        {
            int capabilities;
            string user = Lookup(values, "username");
            string clientId = Lookup(values, "c");
            return new Handshake
            {
                ConnectionType = 22,
                Capabilities = (byte)(int.TryParse(Lookup(values, "ca"), out capabilities) ? capabilities : 0),
                HasCredentials = user != null,
                User = user,
                Password = Lookup(values, "password") ?? "",
                Topics = Lookup(values, "t") ?? "",
                ClientId = string.IsNullOrEmpty(clientId) ? null : clientId,
            };
        }

        private Dictionary<string, string> ReadHttpHeaders(out string requestLine)
        {
            requestLine = theReader.ReadLine();
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string line;
            while (!string.IsNullOrEmpty(line = theReader.ReadLine()))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            if (requestLine == null || line == null)
            {
                throw new IOException("Connection closed during the HTTP handshake");
            }
            return headers;
        }

        /// <summary>The success reply, in one write.</summary>
        private byte[] AcceptReply(bool reconnected)
        {
            byte code = reconnected ? (byte)105 : (byte)100;
            byte[] id = Encoding.UTF8.GetBytes(ClientId);
            var binary = new MemoryStream();
            binary.Write(new byte[] { 0x23, 4, code, 4 }, 0, 4);
            binary.Write(id, 0, id.Length);
            binary.WriteByte(0);
            switch (theFraming)
            {
                case Framing.Http:
                    var http = new MemoryStream();
                    WriteAscii(http, "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\nClientID: " + ClientId + "\r\n\r\n");
                    WriteChunk(http, binary.ToArray());
                    return http.ToArray();
                case Framing.WebSocket:
                    // The WebSocket client accepts only code 100, also when it comes back.
                    return WebSocketReply("4 100 " + ClientId);
                default:
                    return binary.ToArray();
            }
        }

        /// <summary>The credentials rejection (code 111) in the form each transport's client recognises.</summary>
        private byte[] RejectionReply()
        {
            switch (theFraming)
            {
                case Framing.Http:
                    // A reply that is not HTTP with 0x6F at byte 2 is the client's only rejection path.
                    return new byte[] { 0x23, 4, 111, 4, 0x0D, 0x0A };
                case Framing.WebSocket:
                    return WebSocketReply("4 111 rejected");
                default:
                    return new byte[] { 0x23, 4, 111 };
            }
        }

        private byte[] WebSocketReply(string payload)
        {
            string accept;
            using (SHA1 sha = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(theWebSocketKey + WebSocketGuid)));
            }
            var reply = new MemoryStream();
            WriteAscii(reply, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: WebSocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Accept: " + accept + "\r\n\r\n");
            byte[] frame = WebSocketFrame(Encoding.UTF8.GetBytes(payload));
            reply.Write(frame, 0, frame.Length);
            return reply.ToArray();
        }

        // ---------------------------------------------------------------- reading messages

        /// <summary>Reads the next message, or null at the end of the stream.</summary>
        private WireMessage ReadMessage()
        {
            switch (theFraming)
            {
                case Framing.Http: return ReadChunkedMessage();
                case Framing.WebSocket: return ReadWebSocketMessage();
                default: return ReadBinaryMessage();
            }
        }

        private WireMessage ReadBinaryMessage()
        {
            byte[] prefix = theReader.ReadExactly(4, true);
            if (prefix == null)
            {
                return null;
            }
            int length = (prefix[0] << 24) | (prefix[1] << 16) | (prefix[2] << 8) | prefix[3];
            if (length < 6 || length > MaxFrameLength)
            {
                throw new ProtocolException("Bad frame length " + length);
            }
            var frame = new byte[length];
            Buffer.BlockCopy(prefix, 0, frame, 0, 4);
            Buffer.BlockCopy(theReader.ReadExactly(length - 4, false), 0, frame, 4, length - 4);
            return WireMessage.FromBinaryFrame(frame);
        }

        /// <summary>
        /// The client's request body: a bare "0" line, then one chunk (HEX CRLF frame CRLF) per
        /// message. Zero-size chunks and blank lines are skipped; frames may span chunks.
        /// </summary>
        private WireMessage ReadChunkedMessage()
        {
            while (thePending.Count == 0)
            {
                string line = theReader.ReadLine();
                if (line == null)
                {
                    return null;
                }
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                int semicolon = line.IndexOf(';');
                int size;
                if (!int.TryParse(semicolon >= 0 ? line.Substring(0, semicolon) : line,
                        System.Globalization.NumberStyles.HexNumber, null, out size) || size < 0 || size > MaxFrameLength)
                {
                    throw new ProtocolException("Bad chunk size line '" + line + "'");
                }
                // A zero-size chunk is skipped and reading goes on, unlike HTTP/1.1 chunked
                // coding, where a chunk of size zero ends the body.
                if (size == 0)
                {
                    continue;
                }
                byte[] data = theReader.ReadExactly(size, false);
                theReader.ReadLine();
                theChunkData.Write(data, 0, data.Length);
                SplitChunkData();
            }
            return thePending.Dequeue();
        }

        private void SplitChunkData()
        {
            byte[] buffer = theChunkData.ToArray();
            int offset = 0;
            while (buffer.Length - offset >= 4)
            {
                int length = (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
                if (length < 6 || length > MaxFrameLength)
                {
                    throw new ProtocolException("Bad frame length " + length + " in chunk");
                }
                if (buffer.Length - offset < length)
                {
                    break;
                }
                var frame = new byte[length];
                Buffer.BlockCopy(buffer, offset, frame, 0, length);
                thePending.Enqueue(WireMessage.FromBinaryFrame(frame));
                offset += length;
            }
            theChunkData.SetLength(0);
            theChunkData.Write(buffer, offset, buffer.Length - offset);
        }

        /// <summary>
        /// The client's frames: 0x81, length (7 bit, or 126 + 16 bit, or 127 + 64 bit, big-endian),
        /// payload = type byte + headers + body. The client does not mask; a mask is honoured if present.
        /// </summary>
        private WireMessage ReadWebSocketMessage()
        {
            while (true)
            {
                byte[] head = theReader.ReadExactly(2, true);
                if (head == null)
                {
                    return null;
                }
                // The FIN bit is not read, so a fragmented message is taken as separate messages
                // with a continuation frame parsed on its own, unlike RFC 6455, which joins
                // fragments into one message.
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                if (length == 126)
                {
                    byte[] ext = theReader.ReadExactly(2, false);
                    length = (ext[0] << 8) | ext[1];
                }
                else if (length == 127)
                {
                    byte[] ext = theReader.ReadExactly(8, false);
                    length = 0;
                    foreach (byte b in ext)
                    {
                        length = (length << 8) | b;
                    }
                }
                if (length > MaxFrameLength)
                {
                    throw new ProtocolException("WebSocket frame too long: " + length);
                }
                // Unmasked client frames are accepted here, whereas RFC 6455 requires a server to
                // close the connection when a client frame is not masked.
                byte[] mask = (head[1] & 0x80) != 0 ? theReader.ReadExactly(4, false) : null;
                byte[] payload = theReader.ReadExactly((int)length, false);
                if (mask != null)
                {
                    for (int i = 0; i < payload.Length; i++)
                    {
                        payload[i] ^= mask[i & 3];
                    }
                }
                // A close frame ends reading without a close frame being sent back, unlike RFC
                // 6455, where the receiving endpoint answers a close frame with its own.
                if (opcode == 0x08)
                {
                    return WireMessage.Control(MessageType.Close);
                }
                // Ping frames are dropped without a pong, unlike RFC 6455, which requires a pong
                // in reply to each ping.
                if (opcode == 0x09 || opcode == 0x0A || payload.Length == 0)
                {
                    continue;
                }
                return WireMessage.FromWebSocketPayload(payload);
            }
        }

        // ---------------------------------------------------------------- writing messages

        /// <summary>Sends one message in this connection's framing and logs it; false if the connection is gone.</summary>
        public bool Send(WireMessage message)
        {
            byte[] bytes;
            switch (theFraming)
            {
                case Framing.Http:
                    var chunk = new MemoryStream();
                    WriteChunk(chunk, message.ToBinaryFrame());
                    bytes = chunk.ToArray();
                    break;
                case Framing.WebSocket:
                    bytes = WebSocketFrame(message.ToWebSocketPayload());
                    break;
                default:
                    bytes = message.ToBinaryFrame();
                    break;
            }
            theServer.Log("OUT " + ClientId + " " + Transport + " " + message.Describe());
            return WriteRaw(bytes);
        }

        private bool WriteRaw(byte[] bytes)
        {
            if (IsClosed || theStream == null)
            {
                return false;
            }
            try
            {
                lock (theWriteLock)
                {
                    theStream.Write(bytes, 0, bytes.Length);
                    theStream.Flush();
                }
                return true;
            }
            catch (Exception e)
            {
                theServer.Log(string.Format("DROP {0} {1} write failed: {2}", ClientId, Transport, e.Message));
                Close();
                return false;
            }
        }

        private static void WriteChunk(Stream output, byte[] data)
        {
            WriteAscii(output, data.Length.ToString("X2") + "\r\n");
            output.Write(data, 0, data.Length);
            WriteAscii(output, "\r\n");
        }

        /// <summary>An unmasked text frame (0x81) with the standard length forms.</summary>
        private static byte[] WebSocketFrame(byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte(0x81);
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length < 65536)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                {
                    frame.WriteByte((byte)((long)payload.Length >> shift));
                }
            }
            frame.Write(payload, 0, payload.Length);
            return frame.ToArray();
        }

        private static void WriteAscii(Stream output, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        // ---------------------------------------------------------------- closing

        /// <summary>Closes the socket at once.</summary>
        public void Close()
        {
            if (Interlocked.Exchange(ref theClosed, 1) == 0)
            {
                try
                {
                    theClient.Close();
                }
                catch (Exception)
                {
                    // already gone
                }
            }
        }

        /// <summary>Closes after the peer has had a moment to read what was sent last.</summary>
        public void CloseSoon(int delayMs)
        {
            Task.Delay(delayMs).ContinueWith(_ => Close());
        }

        /// <summary>Waits briefly for the peer to read the last reply and close, then closes.</summary>
        private void Linger()
        {
            try
            {
                Socket socket = theClient.Client;
                socket.ReceiveTimeout = 1000;
                var discard = new byte[4096];
                while (socket.Receive(discard) > 0)
                {
                }
            }
            catch (Exception)
            {
                // the peer went first
            }
            Close();
        }

        private static string Lookup(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }    }

    /// <summary>A small buffered reader over the connection's stream.</summary>
    internal sealed class ByteReader
    {
        private readonly Stream theStream;
        private readonly byte[] theBuffer = new byte[8192];
        private int thePosition;
        private int theCount;

        public ByteReader(Stream stream)
        {
            theStream = stream;
        }

        private bool Fill()
        {
            if (thePosition < theCount)
            {
                return true;
            }
            theCount = theStream.Read(theBuffer, 0, theBuffer.Length);
            thePosition = 0;
            return theCount > 0;
        }

        public int Peek()
        {
            return Fill() ? theBuffer[thePosition] : -1;
        }

        public int ReadByte()
        {
            return Fill() ? theBuffer[thePosition++] : -1;
        }

        /// <summary>Reads exactly count bytes; at a clean end of stream before the first byte returns null if allowed.</summary>
        public byte[] ReadExactly(int count, bool endAllowed)
        {
            var result = new byte[count];
            int done = 0;
            while (done < count)
            {
                if (!Fill())
                {
                    if (done == 0 && endAllowed)
                    {
                        return null;
                    }
                    throw new EndOfStreamException("Stream ended inside a message");
                }
                int take = Math.Min(count - done, theCount - thePosition);
                Buffer.BlockCopy(theBuffer, thePosition, result, done, take);
                thePosition += take;
                done += take;
            }
            return result;
        }

        /// <summary>Reads a line ended by LF (a CR before it is dropped); null at the end of the stream.</summary>
        public string ReadLine()
        {
            var line = new StringBuilder();
            int b;
            while ((b = ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return line.Length > 0 ? line.ToString() : null;
                }
                if (line.Length > 65536)
                {
                    throw new ProtocolException("Line too long");
                }
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }
    }
}
