/*
 * Replacement for NCast (not served here), with only the members the program calls: a Cast v2
 * client. It talks TLS to the device (port 8009 by default; Cast devices present self-signed
 * certificates), and sends and receives CastMessage frames: a 4-byte big-endian length followed
 * by the message in protocol-buffer encoding, with JSON payloads (Newtonsoft.Json).
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NCast.Protocols.CASTV2;

namespace NCast.Protocols.CASTV2
{
    /// <summary>A Cast v2 message: protocol version 0 and a UTF-8 (JSON) payload.</summary>
    public class CastMessage
    {
        public string SourceId { get; set; }
        public string DestinationId { get; set; }
        public string Namespace { get; set; }
        public string PayloadUtf8 { get; set; }

        public byte[] ToBytes()
        {
            var bytes = new MemoryStream();
            // Field 1 (protocol version) and field 5 (payload type) are always written as 0, which
            // the Cast v2 message definition names CASTV2_1_0 and STRING. That definition also has
            // a BINARY payload type and a payload_binary field 7, which this stub can neither set
            // nor send.
            WriteVarint(bytes, 1 << 3);
            WriteVarint(bytes, 0);
            WriteString(bytes, 2, SourceId);
            WriteString(bytes, 3, DestinationId);
            WriteString(bytes, 4, Namespace);
            WriteVarint(bytes, 5 << 3);
            WriteVarint(bytes, 0);
            WriteString(bytes, 6, PayloadUtf8);
            return bytes.ToArray();
        }

        /// <summary>The message as a frame: its length, 4 bytes big-endian, then the message.</summary>
        public byte[] ToFrame()
        {
            byte[] body = ToBytes();
            byte[] frame = new byte[4 + body.Length];
            frame[0] = (byte)(body.Length >> 24);
            frame[1] = (byte)(body.Length >> 16);
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)body.Length;
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            return frame;
        }

        /// <summary>Reads the next frame; null at the end of the stream.</summary>
        public static CastMessage ReadFrame(Stream stream)
        {
            var header = new byte[4];
            if (!ReadExactly(stream, header))
                return null;
            var body = new byte[header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3]];
            return ReadExactly(stream, body) ? FromBytes(body) : null;
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                    return false;
                read += count;
            }
            return true;
        }

        public static CastMessage FromBytes(byte[] data)
        {
            var message = new CastMessage();
            var stream = new MemoryStream(data);
            while (stream.Position < stream.Length)
            {
                ulong key = ReadVarint(stream);
                int field = (int)(key >> 3);
                // Varint fields, such as the protocol version and the payload type, are read and
                // thrown away, so a received message exposes neither, unlike the Cast v2 message
                // definition, which carries both.
                if ((key & 7) == 0)
                {
                    ReadVarint(stream);
                    continue;
                }
                var value = new byte[ReadVarint(stream)];
                stream.Read(value, 0, value.Length);
                string text = Encoding.UTF8.GetString(value);
                // A payload_binary field 7 is read and dropped like any other unlisted field, so a
                // binary message arrives here with PayloadUtf8 null.
                switch (field)
                {
                    case 2: message.SourceId = text; break;
                    case 3: message.DestinationId = text; break;
                    case 4: message.Namespace = text; break;
                    case 6: message.PayloadUtf8 = text; break;
                }
            }
            return message;
        }

        static void WriteString(Stream stream, int field, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            WriteVarint(stream, (ulong)(field << 3 | 2));
            WriteVarint(stream, (ulong)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        static void WriteVarint(Stream stream, ulong value)
        {
            do
            {
                byte next = (byte)(value & 0x7F);
                value >>= 7;
                stream.WriteByte(value != 0 ? (byte)(next | 0x80) : next);
            } while (value != 0);
        }

        static ulong ReadVarint(Stream stream)
        {
            ulong value = 0;
            for (int shift = 0; ; shift += 7)
            {
                int next = stream.ReadByte();
                if (next < 0)
                    throw new EndOfStreamException();
                value |= (ulong)(next & 0x7F) << shift;
                if ((next & 0x80) == 0)
                    return value;
            }
        }
    }
}

namespace NCast
{
    public static class CastNamespaces
    {
        public const string Connection = "urn:x-cast:com.google.cast.tp.connection";
        public const string Heartbeat = "urn:x-cast:com.google.cast.tp.heartbeat";
        public const string Receiver = "urn:x-cast:com.google.cast.receiver";
        public const string Media = "urn:x-cast:com.google.cast.media";
    }

    public static class JsonExtensions
    {
        public static T DeserializeJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        /// <summary>The "type" of the message's JSON payload, such as RECEIVER_STATUS.</summary>
        public static string GetJsonType(this CastMessage message) => (string)JObject.Parse(message.PayloadUtf8)["type"];
    }

    /// <summary>Builds the messages of a session: to the receiver ("receiver-0") or to a launched application.</summary>
    public static class MessageFactory
    {
        static int requestId;

        internal static int NextRequestId() => Interlocked.Increment(ref requestId);

        static CastMessage Message(string destinationId, string nameSpace, object payload) => new CastMessage
        {
            DestinationId = destinationId,
            Namespace = nameSpace,
            PayloadUtf8 = payload as string ?? JsonConvert.SerializeObject(payload),
        };

        public static CastMessage Connect(string destinationId = "receiver-0") => Message(destinationId, CastNamespaces.Connection, new { type = "CONNECT" });

        public static CastMessage Launch(string appId) => Message("receiver-0", CastNamespaces.Receiver, new { type = "LAUNCH", appId, requestId = NextRequestId() });

        public static CastMessage Load(string destinationId, string json) => Message(destinationId, CastNamespaces.Media, json);

        internal static CastMessage Heartbeat(string type) => Message("receiver-0", CastNamespaces.Heartbeat, new { type });
    }

    public class ChromecastSSLClientDataReceivedArgs : EventArgs
    {
        public ChromecastSSLClientDataReceivedArgs(CastMessage message) { Message = message; }
        public CastMessage Message { get; }
    }

    public class ChromecastClient
    {
        public const int DefaultPort = 8009;

        readonly string host;
        readonly int port;
        readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        TcpClient tcpClient;
        SslStream stream;
        string sourceId;
        Timer heartbeat;

        public ChromecastClient(string host, int port = DefaultPort)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>Messages of the receiver namespace (application status).</summary>
        public event EventHandler<ChromecastSSLClientDataReceivedArgs> ReceiverDataReceived;

        /// <summary>Messages of the media namespace (media status).</summary>
        public event EventHandler<ChromecastSSLClientDataReceivedArgs> MediaDataReceived;

        public async Task Connect(string sourceId)
        {
            this.sourceId = sourceId;
            tcpClient = new TcpClient();
            await tcpClient.ConnectAsync(host, port);
            stream = new SslStream(tcpClient.GetStream(), false, (sender, certificate, chain, errors) => true);
            await stream.AuthenticateAsClientAsync(host);
        }

        /// <summary>Reads messages on a thread of its own until the connection closes.</summary>
        public void Listen()
        {
            new Thread(ReadMessages) { IsBackground = true, Name = "Cast v2 reader" }.Start();
        }

        public async Task Write(CastMessage message)
        {
            message.SourceId = message.SourceId ?? sourceId;
            byte[] frame = message.ToFrame();
            await writeLock.WaitAsync();
            try
            {
                await stream.WriteAsync(frame, 0, frame.Length);
                await stream.FlushAsync();
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>Sends a PING every five seconds, as a device expects of a connected sender.</summary>
        public void StartHeartbeat()
        {
            heartbeat = new Timer(state => Send(MessageFactory.Heartbeat("PING")), null, 0, 5000);
        }

        void Send(CastMessage message)
        {
            try
            {
                Write(message).Wait();
            }
            catch (AggregateException) { }
        }

        void ReadMessages()
        {
            try
            {
                CastMessage message;
                while ((message = CastMessage.ReadFrame(stream)) != null)
                {
                    var args = new ChromecastSSLClientDataReceivedArgs(message);
                    if (message.Namespace == CastNamespaces.Heartbeat && message.GetJsonType() == "PING")
                        Send(MessageFactory.Heartbeat("PONG"));
                    else if (message.Namespace == CastNamespaces.Receiver)
                        ReceiverDataReceived?.Invoke(this, args);
                    else if (message.Namespace == CastNamespaces.Media)
                        MediaDataReceived?.Invoke(this, args);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
