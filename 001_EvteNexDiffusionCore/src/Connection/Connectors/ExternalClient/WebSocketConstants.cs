/*
 * Holds the byte values, header names and pre-encoded UTF-8 header lines used to write and check
 * WebSocket handshakes and frames, so senders need not re-encode the same strings each time.
 * Lowercase header names stand beside mixed-case byte arrays, which suggests that names are
 * matched in lowercase while the mixed-case lines are written out. Lines from both the older
 * handshake style and the Sec-WebSocket style are present. Apart from the opcode constants, the
 * fields are static but not readonly, so any assignment to one changes it for every user.
 */
using System.Text;
using System.Threading;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient
{
	internal static class WebSocketConstants
	{
		public const byte CLOSE_OPCODE 			= 0x08;
		public const byte PING_OPCODE 			= 0x09;
		public const byte PONG_OPCODE 			= 0x0A;
		public const byte TEXT_FRAME_OPCODE 	= 0x01;
		public const byte BINARY_FRAME_OPCODE 	= 0x02;

		/// <summary>
		/// A separate SHA-1 instance per thread, because one hash algorithm object must not be used
		/// by several threads at the same time.
		/// </summary>
		public static ThreadLocal<System.Security.Cryptography.SHA1> httpSha1 = new ThreadLocal<System.Security.Cryptography.SHA1>(() => new System.Security.Cryptography.SHA1Managed());

		public static string secureSchema = "wss";
		public static string defaultSchema = "ws";

		public static byte[]	webSocketHttpResponseBytes = Encoding.UTF8.GetBytes("HTTP/1.1 101 Web Socket Protocol Handshake");
		public static byte[]	webSocketHttpResponseV10Bytes = Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols");

		public static byte[]	upgradeBytes = Encoding.UTF8.GetBytes("Upgrade: WebSocket");
		public static string	upgradeHeader = "upgrade";
		public static string	originHeader = "origin";

		public static string	upgradeHeaderValue = "WebSocket";
		public static byte[]	connectionBytes = Encoding.UTF8.GetBytes("Connection: Upgrade");
		public static byte[]	hostBytes = Encoding.UTF8.GetBytes("Host: ");
		public static byte[]	originBytes = Encoding.UTF8.GetBytes("Origin: ");

		public static byte[]	diffusionWebSocketProtocol = Encoding.UTF8.GetBytes("WebSocket-Protocol: Diffusion");

		public static byte[]	websocketOriginBytes = Encoding.UTF8.GetBytes("WebSocket-Origin: ");
		public static byte[]	websocketLocationBytes = Encoding.UTF8.GetBytes("WebSocket-Location: ");

		/// <summary>
		/// In the WebSocket handshake standard, this fixed GUID is appended to the client's key and
		/// the result is SHA-1 hashed to build the Sec-WebSocket-Accept value.
		/// </summary>
		public static byte[]	websocketGuid = Encoding.UTF8.GetBytes("258EAFA5-E914-47DA-95CA-C5AB0DC85B11");
		public static byte[]	websocketAcceptBytes = Encoding.UTF8.GetBytes("Sec-WebSocket-Accept: ");

		public static string	secWebsocketPrefix = "sec-websocket-";
		public static string	secWebsocketKey1 = "sec-websocket-key1";
		public static string	secWebsocketKey2 = "sec-websocket-key2";
		public static string	secWebsocketOrigin = "sec-websocket-origin";
		public static string	secWebsocketKey = "sec-websocket-key";
		public static string	secWebsocketVersion = "sec-websocket-version";

		public static byte[]	secWebsocketOriginBytes = Encoding.UTF8.GetBytes("Sec-WebSocket-Origin: ");
		public static byte[]	secWebsocketLocationBytes = Encoding.UTF8.GetBytes("Sec-WebSocket-Location: ");
		public static byte[]	secWebsocketVersionBytes = Encoding.UTF8.GetBytes("Sec-Websocket-Version: ");
		public static byte[]	secWebsocketKeyBytes = Encoding.UTF8.GetBytes("Sec-WebSocket-Key: ");

		/// <summary>
		/// Older-style text framing marks a message with a leading zero byte and a trailing 0xFF
		/// byte.
		/// </summary>
		public static byte textTypePrefix 	 = 0x00;
		public static byte binaryTypePrefix  = 0x80;
		public static byte textTypePostfix 	 = 0xFF;

		/// <summary>
		/// Combines the final-fragment bit with the text frame opcode 0x01.
		/// </summary>
		public static byte v10FramePrefix	 = 0x81;

		public static byte hasMaskFlag 			= 0x80;
		public static byte payloadLengthSize8 	= 0x7F;
		public static byte payloadLengthSize4 	= 0x7F;
		/// <summary>
		/// In the standard framing, length byte 126 means a 2-byte extended length follows and 127
		/// means an 8-byte one.
		/// </summary>
		public static byte payloadLengthSize2 	= 0x7E;
		public static byte maskSize 			= 4;
	}
}
