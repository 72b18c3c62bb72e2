/*
 * Stand-in for an Apple TV (a device, not rebuilt here): a plain AirPlay receiver that answers the
 * calls the program makes on port 7000. POST /play is answered at once; the receiver then fetches
 * the HLS playlist it is given and its first segment, and "plays": the position moves with the
 * clock at the rate set by POST /rate, POST /scrub moves it, GET /playback-info reports duration,
 * position and rate as a property list, and POST /reverse opens the event channel on which the
 * end of playback ("stopped") is sent.
 * Run alone: AirPlayReceiver.exe [address] [port] (127.0.0.1 7000 by default).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AirPlayStandIn
{
    public class AirPlayReceiver : IDisposable
    {
        readonly TcpListener listener;
        readonly object stateLock = new object();
        readonly List<string> requests = new List<string>();
        NetworkStream eventChannel;
        double duration, position, rate;
        DateTime positionAt;
        bool isLoaded, endSent;

        public AirPlayReceiver(IPAddress address, int port)
        {
            listener = new TcpListener(address, port);
        }

        /// <summary>Every request line received, such as "POST /rate?value=0.00000".</summary>
        public IList<string> Requests { get { lock (requests) return requests.ToList(); } }

        public string PlayedUrl { get; private set; }
        public string FetchedPlaylist { get; private set; }
        public int FetchedSegmentLength { get; private set; }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "AirPlay receiver" }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            lock (stateLock)
                eventChannel?.Close();
        }

        public static void Main(string[] args)
        {
            var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            int port = args.Length > 1 ? int.Parse(args[1]) : 7000;
            using (var receiver = new AirPlayReceiver(address, port))
            {
                receiver.Start();
                Console.WriteLine("AirPlay receiver on {0}:{1}; press Enter to stop.", address, port);
                Console.ReadLine();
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
            var stream = client.GetStream();
            try
            {
                while (true)
                {
                    string head = ReadHead(stream);
                    if (head == null)
                        break;
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var startLine = lines[0].Split(' ');
                    var headers = lines.Skip(1).Where(l => l.Contains(':')).ToDictionary(
                        l => l.Substring(0, l.IndexOf(':')).Trim().ToLowerInvariant(), l => l.Substring(l.IndexOf(':') + 1).Trim());
                    if (headers.TryGetValue("expect", out var expect) && expect.StartsWith("100"))
                        Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    int length = headers.TryGetValue("content-length", out var contentLength) ? int.Parse(contentLength) : 0;
                    var body = new byte[length];
                    for (int read = 0; read < length;)
                        read += stream.Read(body, read, length - read);

                    string method = startLine[0], path = startLine[1];
                    lock (requests)
                        requests.Add(method + " " + path);
                    if (path == "/reverse")
                    {
                        Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: PTTH/1.0\r\nConnection: Upgrade\r\n\r\n");
                        lock (stateLock)
                            eventChannel = stream;
                        return;
                    }
                    string answer = Handle(method, path, Encoding.ASCII.GetString(body));
                    Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/x-apple-plist+xml\r\nContent-Length: " + Encoding.ASCII.GetByteCount(answer) + "\r\n\r\n" + answer);
                }
            }
            catch (IOException) { }
            client.Close();
        }

        static string ReadHead(NetworkStream stream)
        {
            var head = new StringBuilder();
            int next;
            while ((next = stream.ReadByte()) >= 0)
            {
                head.Append((char)next);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                    return head.ToString(0, head.Length - 4);
            }
            return null;
        }

        static void Write(NetworkStream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        string Handle(string method, string path, string body)
        {
            var query = Regex.Match(path, @"\?\w+=([-0-9.]+)");
            if (path.StartsWith("/play") && method == "POST")
            {
                // Only the text/parameters form of the /play body is read here, taking
                // Content-Location and Start-Position by pattern. A real AirPlay receiver also
                // accepts the body as a binary property list, and that form finds no match here.
                string url = Regex.Match(body, @"Content-Location: (\S+)").Groups[1].Value;
                double start = Number(Regex.Match(body, @"Start-Position: ([-0-9.]+)").Groups[1].Value);
                new Thread(() => Load(url, start)) { IsBackground = true }.Start();
            }
            else if (path.StartsWith("/rate"))
                lock (stateLock) { position = CurrentPosition(); positionAt = DateTime.UtcNow; rate = Number(query.Groups[1].Value); }
            else if (path.StartsWith("/scrub"))
                lock (stateLock) { position = Number(query.Groups[1].Value); positionAt = DateTime.UtcNow; }
            else if (path.StartsWith("/stop"))
            {
                lock (stateLock) isLoaded = false;
                SendEvent("stopped");
            }
            else if (path.StartsWith("/playback-info"))
                return PlaybackInfo();
            return "";
        }

        void Load(string url, double startProportion)
        {
            using (var client = new WebClient())
            {
                FetchedPlaylist = client.DownloadString(url);
                // Unlike a real receiver, this one fetches only the playlist and its first segment
                // and decodes no media. A failed segment fetch is ignored and playback still
                // starts. Duration is the sum of the #EXTINF values, for example 10 + 10 + 5.5 =
                // 25.5 seconds.
                var segments = Regex.Matches(FetchedPlaylist, @"#EXTINF:([0-9.]+),\n(\S+)").Cast<Match>().ToList();
                try
                {
                    var first = new Uri(new Uri(url), segments[0].Groups[2].Value);
                    var request = (HttpWebRequest)WebRequest.Create(first);
                    request.Timeout = 5000;
                    using (var response = request.GetResponse())
                    using (var data = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(data);
                        FetchedSegmentLength = (int)data.Length;
                    }
                }
                catch (WebException) { }
                lock (stateLock)
                {
                    PlayedUrl = url;
                    duration = segments.Sum(s => Number(s.Groups[1].Value));
                    position = startProportion * duration;
                    positionAt = DateTime.UtcNow;
                    rate = 1;
                    isLoaded = true;
                    endSent = false;
                }
            }
        }

        double CurrentPosition() => Math.Min(duration, position + rate * (DateTime.UtcNow - positionAt).TotalSeconds);

        /// <summary>
        /// A real AirPlay receiver's reply also carries keys such as readyToPlay and
        /// loadedTimeRanges. This one holds only duration, position and rate, and it is an empty
        /// dictionary while nothing is loaded or after /stop.
        /// </summary>
        string PlaybackInfo()
        {
            bool ended;
            var info = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n");
            lock (stateLock)
            {
                if (isLoaded)
                {
                    double now = CurrentPosition();
                    ended = now >= duration;
                    info.AppendFormat(CultureInfo.InvariantCulture, "\t<key>duration</key>\n\t<real>{0}</real>\n\t<key>position</key>\n\t<real>{1}</real>\n\t<key>rate</key>\n\t<real>{2}</real>\n",
                        duration, now, rate);
                }
                else
                    ended = false;
            }
            // The end is noticed only when /playback-info is polled, and "stopped" goes out then.
            // A real receiver sends its state events on its own when the state changes.
            if (ended)
                SendEvent("stopped");
            return info.Append("</dict>\n</plist>\n").ToString();
        }

        void SendEvent(string state)
        {
            lock (stateLock)
            {
                // Only "stopped" is ever sent, and at most once per load, since Load is what
                // clears endSent. A real receiver also reports loading, playing and paused states
                // on this channel.
                if (eventChannel == null || endSent)
                    return;
                endSent = true;
                string plist = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n\t<key>category</key>\n\t<string>video</string>\n\t<key>state</key>\n\t<string>" + state + "</string>\n</dict>\n</plist>\n";
                try
                {
                    Write(eventChannel, "POST /event HTTP/1.1\r\nContent-Type: text/x-apple-plist+xml\r\nContent-Length: " + plist.Length + "\r\n\r\n" + plist);
                }
                catch (IOException) { }
            }
        }
    }
}
