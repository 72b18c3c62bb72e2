/*
 * Stand-in for a Chromecast (a device, not rebuilt here): a plain Cast v2 receiver. It accepts
 * TLS connections with a self-signed certificate made at start (BouncyCastle), reads and writes
 * CastMessage frames (the NCast replacement's), answers CONNECT, LAUNCH of the default media
 * receiver, LOAD (it fetches the HLS playlist it is given and "plays" for the playlist's length),
 * GET_STATUS, PAUSE, PLAY, SEEK and STOP, and reports the end of the media as FINISHED.
 * Run alone: CastReceiver.exe [address] [port] (127.0.0.1 8009 by default).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using NCast.Protocols.CASTV2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CastStandIn
{
    public class CastReceiver : IDisposable
    {
        const string TransportId = "web-1";
        const string SessionId = "session-1";

        readonly TcpListener listener;
        readonly X509Certificate2 certificate = MakeCertificate();
        readonly object stateLock = new object();
        readonly List<string> received = new List<string>();
        bool isLaunched, isLoaded, isFinished;
        double duration, position, rate;
        DateTime positionAt;

        public CastReceiver(IPAddress address, int port)
        {
            listener = new TcpListener(address, port);
        }

        /// <summary>The types of the messages received, in order ("LOAD", "PAUSE", ...).</summary>
        public IList<string> Received { get { lock (received) return received.ToList(); } }

        public string LoadedUrl { get; private set; }
        public string FetchedPlaylist { get; private set; }
        public double LoadedAt { get; private set; }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "Cast receiver" }.Start();
        }

        public void Dispose() => listener.Stop();

        public static void Main(string[] args)
        {
            var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            int port = args.Length > 1 ? int.Parse(args[1]) : 8009;
            using (var receiver = new CastReceiver(address, port))
            {
                receiver.Start();
                Console.WriteLine("Cast receiver on {0}:{1}; press Enter to stop.", address, port);
                Console.ReadLine();
            }
        }

        static X509Certificate2 MakeCertificate()
        {
            var random = new SecureRandom();
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
            var generator = new X509V3CertificateGenerator();
            var name = new X509Name("CN=Cast receiver stand-in");
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(pair.Public);
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("receiver", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, "stand-in".ToCharArray(), random);
                return new X509Certificate2(pfx.ToArray(), "stand-in", X509KeyStorageFlags.Exportable);
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (var stream = new SslStream(client.GetStream()))
                {
                    stream.AuthenticateAsServer(certificate);
                    CastMessage message;
                    while ((message = CastMessage.ReadFrame(stream)) != null)
                    {
                        var payload = JObject.Parse(message.PayloadUtf8);
                        string type = (string)payload["type"];
                        lock (received)
                            received.Add(type);
                        // Replies go back only on the connection that asked. A real Cast receiver
                        // also broadcasts MEDIA_STATUS and RECEIVER_STATUS to every connected
                        // sender whenever the state changes, and this one never does.
                        foreach (var answer in Answer(type, payload, message.Namespace))
                            Send(stream, message.SourceId, message.Namespace, answer);
                    }
                }
            }
            catch (IOException) { }
            catch (System.Security.Authentication.AuthenticationException) { }
            client.Close();
        }

        IEnumerable<object> Answer(string type, JObject request, string nameSpace)
        {
            object requestId = request["requestId"] ?? (object)0;
            switch (type)
            {
                case "PING":
                    yield return new { type = "PONG" };
                    break;
                case "LAUNCH":
                    lock (stateLock) isLaunched = true;
                    yield return ReceiverStatus(requestId);
                    break;
                case "GET_STATUS":
                    yield return nameSpace == NCast.CastNamespaces.Media ? MediaStatus(requestId) : ReceiverStatus(requestId);
                    break;
                case "LOAD":
                    // Only the playlist is fetched: no segment is read or decoded. The reply
                    // reports PLAYING at once, without the BUFFERING state a real receiver passes
                    // through first.
                    Load((string)request["media"]["contentId"], (double)request["currentTime"]);
                    yield return MediaStatus(requestId);
                    break;
                case "PAUSE":
                case "PLAY":
                    lock (stateLock) { position = CurrentPosition(); positionAt = DateTime.UtcNow; rate = type == "PLAY" ? 1 : 0; }
                    yield return MediaStatus(requestId);
                    break;
                case "SEEK":
                    lock (stateLock) { position = (double)request["currentTime"]; positionAt = DateTime.UtcNow; }
                    yield return MediaStatus(requestId);
                    break;
                case "STOP":
                    lock (stateLock) isLoaded = false;
                    yield return MediaStatus(requestId);
                    break;
            }
        }

        void Load(string url, double startSeconds)
        {
            using (var client = new WebClient())
                FetchedPlaylist = client.DownloadString(url);
            lock (stateLock)
            {
                LoadedUrl = url;
                LoadedAt = startSeconds;
                duration = Regex.Matches(FetchedPlaylist, @"#EXTINF:([0-9.]+),").Cast<Match>().Sum(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
                position = startSeconds;
                positionAt = DateTime.UtcNow;
                rate = 1;
                isLoaded = true;
                isFinished = false;
            }
        }

        double CurrentPosition() => Math.Min(duration, position + rate * (DateTime.UtcNow - positionAt).TotalSeconds);

        object ReceiverStatus(object requestId)
        {
            // A real RECEIVER_STATUS also carries the device volume and more fields per
            // application. This one holds only the launched application, and applications is null
            // until a LAUNCH has arrived.
            var applications = isLaunched ? new[] { new { appId = "CC1AD845", displayName = "Default Media Receiver", sessionId = SessionId, transportId = TransportId } } : null;
            return new { type = "RECEIVER_STATUS", requestId, status = new { applications } };
        }

        object MediaStatus(object requestId)
        {
            lock (stateLock)
            {
                if (!isLoaded)
                    return new { type = "MEDIA_STATUS", requestId, status = new object[0] };
                double now = CurrentPosition();
                isFinished = now >= duration;
                string playerState = isFinished ? "IDLE" : rate > 0 ? "PLAYING" : "PAUSED";
                return new
                {
                    type = "MEDIA_STATUS",
                    requestId,
                    status = new[] { new { mediaSessionId = 1, currentTime = now, playbackRate = rate, playerState, idleReason = isFinished ? "FINISHED" : null, media = new { contentId = LoadedUrl, duration } } },
                };
            }
        }

        void Send(SslStream stream, string destinationId, string nameSpace, object payload)
        {
            // Any request that names its sender gets replies whose source is the transport id,
            // RECEIVER_STATUS and PONG included. A real device sends those from receiver-0.
            // receiver-0 is used here only when the request had no source id.
            var message = new CastMessage { SourceId = destinationId == null ? "receiver-0" : TransportId, DestinationId = destinationId, Namespace = nameSpace, PayloadUtf8 = JsonConvert.SerializeObject(payload) };
            byte[] frame = message.ToFrame();
            lock (stream)
                stream.Write(frame, 0, frame.Length);
        }
    }
}
