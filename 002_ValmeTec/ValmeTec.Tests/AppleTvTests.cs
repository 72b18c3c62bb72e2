using System;
using System.Linq;
using System.Net;
using System.Reflection;
using AirPlayStandIn;
using Mono.Zeroconf;
using NUnit.Framework;
using ValmeTec.Devices;
using ValmeTec.Logic;
using ValmeTec.Types;

namespace ValmeTec.Tests
{
    /// <summary>
    /// Apple TVs as the detector reports them, played on through MainController, with the AirPlay
    /// receiver stand-in on 127.0.0.1:7000 and the media web server on a loopback port. Multicast
    /// does not work on this machine's loopback interface, so the mDNS browser's events are handed
    /// to the detector as the browser hands them, with services resolved to 127.0.0.1.
    /// </summary>
    [TestFixture, NonParallelizable]
    public class AppleTvTests
    {
        /// <summary>
        /// Rebuilt in every SetUp, so the device list and playlist start empty in each test.
        /// </summary>
        MainController controller;
        AppleTvDeviceDetector detector;

        [SetUp]
        public void Start()
        {
            TestSupport.StartUiThread();
            TestSupport.ConfigureWebServer();
            controller = new MainController();
            controller.RegisterDeviceSupport(new AppleTvDeviceSupport());
            // Only AppleTvDeviceSupport is registered, so the controller should hold exactly one
            // detector; Single throws if it holds none or several, and the cast fails if that
            // detector is of another kind.
            detector = (AppleTvDeviceDetector)TestSupport.Detectors(controller).Single();
        }

        [TearDown]
        public void Stop()
        {
            // Runs even when a test fails partway through, so a session left playing does not keep
            // polling into the next test.
            controller.StopPlayback();
        }

        /// <summary>
        /// The TXT key "deviceid" carries the identity that WaitForDevice later looks up. The
        /// service object is returned so that a test can send the matching removal event for the
        /// same service.
        /// </summary>
        ResolvedService Advertise(string name, string deviceId)
        {
            var service = new ResolvedService(name, "deviceid", deviceId);
            // The name must match a private instance method on MulticastDeviceDetectorBase; Browse
            // looks it up by that string.
            ResolvedService.Browse(detector, "serviceBrowserOnServiceAdded", service);
            return service;
        }

        PlaybackDevice WaitForDevice(string deviceId) => TestSupport.WaitForDevice(controller, deviceId);

        MediaItem[] AddFiles(int count) => TestSupport.AddTestMedia(controller, count);

        PlaybackState StateOf(MediaItem item) => controller.GetPlaybackStateForMediaItem(item.Guid);

        [Test]
        public void PlaysTheWebServersPlaylistPausesSeeksAndAdvancesOnceAtTheEnd()
        {
            // Disposing the receiver at the end of the block frees port 7000 for the next test.
            using (var receiver = new AirPlayReceiver(IPAddress.Loopback, 7000))
            {
                receiver.Start();
                Advertise("Living Room", "AA:BB:CC:DD:EE:01");
                var device = WaitForDevice("AA:BB:CC:DD:EE:01");
                Assert.That(device.DeviceType, Is.EqualTo(PlaybackDeviceType.AppleTv));
                Assert.That(device.Name, Is.EqualTo("Living Room"));
                controller.SwitchActiveDevice(device);
                var items = AddFiles(3);

                controller.StartPlaying(items[0].Guid, true);
                // Connecting alone is enough to start polling: the receiver logs a GET
                // /playback-info before any media has been sent.
                TestSupport.WaitUntil(() => receiver.Requests.Contains("GET /playback-info"), "the Apple TV is polled");

                // A starting fraction of 0.0 should make the fetched playlist begin at the first
                // segment, which the check on /720/0.ts below confirms.
                Assert.That(TestSupport.PlayFromPosition(controller, 0.0), Is.True);
                TestSupport.WaitUntil(() => receiver.PlayedUrl != null, "the Apple TV loads the playlist");
                Assert.That(receiver.PlayedUrl, Is.EqualTo("http://127.0.0.1:" + Configuration.Instance.Port + "/720.m3u8"));
                StringAssert.Contains("/720/0.ts", receiver.FetchedPlaylist);
                TestSupport.WaitUntil(() => StateOf(items[0]) == PlaybackState.Playing, "the Apple TV plays");
                // The duration comes back from the device's replies and must match the 12 seconds
                // of the test media.
                TestSupport.WaitUntil(() => controller.GetCurrentMediaDuration() == TimeSpan.FromSeconds(12), "the duration is known");

                controller.PausePlayback();
                TestSupport.WaitUntil(() => StateOf(items[0]) == PlaybackState.Paused, "the Apple TV pauses");
                // Pausing is sent as a playback rate of zero, written with five decimal places.
                Assert.That(receiver.Requests, Contains.Item("POST /rate?value=0.00000"));

                controller.SetPlaybackPosition(TimeSpan.FromSeconds(11.5));
                // Checked straight away with no wait, so the scrub request must already be sent
                // when SetPlaybackPosition returns. At 11.5 s the position is half a second before
                // the 12-second end, so playback finishes soon after it resumes.
                Assert.That(receiver.Requests, Contains.Item("POST /scrub?position=11.5"));
                controller.StartPlayback(false);

                // Leaving Queued shows that the end of the first item was detected and playback
                // moved on.
                TestSupport.WaitUntil(() => StateOf(items[1]) != PlaybackState.Queued, "the next item starts");
                // The pause gives any repeated end-of-item signal time to arrive. The index must
                // still be 1 afterwards, which shows the playlist advanced once and did not skip
                // to items[2].
                System.Threading.Thread.Sleep(2500);
                Assert.That(controller.CurrentPlaylistIndex, Is.EqualTo(1));
                Assert.That(StateOf(items[1]), Is.Not.EqualTo(PlaybackState.Queued));
            }
        }

        [Test]
        public void AnEventThatArrivesInPartsIsReadWhole()
        {
            // Port 0 lets the OS choose a free port, which the client is then given through
            // LocalEndpoint.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var events = new Messaging.ReverseHttpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            string received = null;
            // The ?? keeps only the first message. If the split body were delivered as two
            // messages, the assertion would see just the first part.
            events.MessageReceived += body => received = received ?? body;
            using (var appleTv = listener.AcceptTcpClient())
            {
                // Connect runs on another thread so this thread can read the request and answer
                // it. The Wait after the 101 reply ensures the upgrade has finished before any
                // event is written.
                var connecting = System.Threading.Tasks.Task.Run(() => events.Connect());
                var stream = appleTv.GetStream();
                var request = new System.IO.StreamReader(stream);
                // Reads request lines up to the blank line that ends the HTTP headers. The request
                // content itself is not checked.
                while (request.ReadLine() != "") { }
                // Passing text.Length as the byte count holds because ASCII encodes each character
                // as one byte.
                void Send(string text) => stream.Write(System.Text.Encoding.ASCII.GetBytes(text), 0, text.Length);
                Send("HTTP/1.1 101 Switching Protocols\r\nUpgrade: PTTH/1.0\r\nConnection: Upgrade\r\n\r\n");
                connecting.Wait();

                // Content-Length is 23: "<plist>" is 7 bytes and "stopped</plist>\n" is 16. Only
                // the first 7 bytes arrive before the pause.
                Send("POST /event HTTP/1.1\r\nContent-Length: 23\r\n\r\n<plist>");
                // The delay makes the body arrive in two separate reads, so the client must keep
                // reading until all 23 bytes are in.
                System.Threading.Thread.Sleep(300);
                Send("stopped</plist>\n");
                TestSupport.WaitUntil(() => received != null, "the event is received");
                Assert.That(received, Is.EqualTo("<plist>stopped</plist>\n"));
                events.Stop();
            }
            listener.Stop();
        }

        [Test]
        public void AnUnknownPathGetsTheWebServersNotFoundPage()
        {
            TestSupport.ConfigureWebServer();
            ValvaLio.Server.WebServer.Instance.Start();
            TestSupport.WaitUntil(() => ValvaLio.Server.WebServer.Instance.IsRunning, "the web server runs");
            // WebClient throws WebException for a 404 status. The response, including its body, is
            // still available on the exception.
            var error = Assert.Throws<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:" + Configuration.Instance.Port + "/nothing-here"));
            var response = (HttpWebResponse)error.Response;
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.NotFound));
            Assert.That(new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd(), Is.EqualTo("Sorry, that page does not exist"));
        }

        [Test]
        public void ARefusedConnectionDropsTheDeviceAndFallsBack()
        {
            Advertise("Bedroom", "AA:BB:CC:DD:EE:02");
            var device = WaitForDevice("AA:BB:CC:DD:EE:02");
            controller.SwitchActiveDevice(device);
            string message = null;
            controller.OnShowMessageToUser += text => message = text;
            var items = AddFiles(1);

            controller.StartPlaying(items[0].Guid, true);

            TestSupport.WaitUntil(() => message != null, "the failure is reported");
            Assert.That(message, Is.EqualTo("Connection to the device 'Bedroom' was unsuccessful"));
            // The failure removes the device from the list, and nothing is left playing.
            TestSupport.WaitUntil(() => !controller.PlaybackDevices.Any(), "the device is dropped");
            Assert.That(controller.IsAnyMediaPlaying(), Is.False);
        }

        [Test]
        public void ADepartingAppleTvIsReportedGoneAndAPausedDetectorReportsNothing()
        {
            var kitchen = Advertise("Kitchen", "AA:BB:CC:DD:EE:03");
            WaitForDevice("AA:BB:CC:DD:EE:03");

            // Sends the removal event for the same service object that was advertised, so its name
            // and TXT identity match the listed device.
            ResolvedService.Browse(detector, "serviceBrowserOnServiceRemoved", kitchen);
            TestSupport.WaitUntil(() => !controller.PlaybackDevices.Any(), "the departed Apple TV is dropped");

            // While paused, an advertised service is never resolved: ResolveCount stays at zero,
            // and no device appears even after the 200 ms wait.
            controller.IsDeviceDetectionPaused = true;
            var study = Advertise("Study", "AA:BB:CC:DD:EE:04");
            Assert.That(study.ResolveCount, Is.Zero);
            System.Threading.Thread.Sleep(200);
            Assert.That(controller.PlaybackDevices, Is.Empty);
        }
    }

    /// <summary>An mDNS service as the browser resolves it, with one TXT entry.</summary>
    class ResolvedService : IResolvableService, ITxtRecord
    {
        /// <summary>
        /// The single TXT entry the indexer answers for. The key differs between detectors:
        /// "deviceid" for Apple TVs, "id" for Chromecasts.
        /// </summary>
        readonly string txtKey, txtValue;

        public ResolvedService(string name, string txtKey, string txtValue)
        {
            Name = name;
            this.txtKey = txtKey;
            this.txtValue = txtValue;
        }

        /// <summary>Hands a browser event to a detector as the mDNS browser does.</summary>
        public static void Browse(MulticastDeviceDetectorBase detector, string handler, ResolvedService service)
        {
            // GetMethod returns null for a wrong handler name, so the call fails there. An
            // exception thrown inside the handler reaches the caller wrapped in a
            // TargetInvocationException. The sender passed is null.
            typeof(MulticastDeviceDetectorBase).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(detector, new object[] { null, new ServiceBrowseEventArgs(service) });
        }

        /// <summary>
        /// Counts calls to Resolve, so a test can show that a paused detector never asked for
        /// resolution.
        /// </summary>
        public int ResolveCount;
        public string Name { get; }
        public AddressProtocol AddressProtocol => AddressProtocol.IPv4;
        public ITxtRecord TxtRecord => this;
        /// <summary>
        /// A new entry on every read, always holding only the loopback address, so the detector
        /// connects to receivers on 127.0.0.1.
        /// </summary>
        public IPHostEntry HostEntry => new IPHostEntry { AddressList = new[] { IPAddress.Loopback } };
        public event ServiceResolvedEventHandler Resolved;

        /// <summary>
        /// Any key other than the configured one gives null, which is how a missing TXT entry looks
        /// to the detector. The value is stored as UTF-8 bytes.
        /// </summary>
        public TxtRecordItem this[string key] => key == txtKey ? new TxtRecordItem(key, System.Text.Encoding.UTF8.GetBytes(txtValue)) : null;

        /// <summary>
        /// Raises Resolved synchronously on the caller's thread, so the detector handles the
        /// resolution before Resolve returns.
        /// </summary>
        public void Resolve()
        {
            ResolveCount++;
            Resolved?.Invoke(this, new ServiceResolvedEventArgs(this));
        }
    }
}
