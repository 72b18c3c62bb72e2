/*
 * Drives MainController's Chromecast support against a CastReceiver on port 8009, adding devices
 * by handing browser events to the detector through ResolvedService.Browse. The tests check the
 * messages the receiver logs and the controller's states for a full play, pause, seek and advance.
 * They also cover a stop issued while the connection is still being made, and the fallback when
 * nothing listens at the device's address. Each test starts with a new controller and detector,
 * and TearDown stops playback.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using CastStandIn;
using NUnit.Framework;
using ValmeTec.Devices;
using ValmeTec.Logic;
using ValmeTec.Types;

namespace ValmeTec.Tests
{
    /// <summary>
    /// Chromecasts as the detector reports them, played on through MainController, with the Cast
    /// receiver stand-in on 127.0.0.1:8009 and the media web server on a loopback port.
    /// </summary>
    [TestFixture, NonParallelizable]
    public class ChromecastTests
    {
        MainController controller;
        ChromeCastDeviceDetector detector;

        [SetUp]
        public void Start()
        {
            TestSupport.StartUiThread();
            TestSupport.ConfigureWebServer();
            controller = new MainController();
            controller.RegisterDeviceSupport(new ChromeCastDeviceSupport());
            // Only ChromeCastDeviceSupport is registered, so Single expects exactly one detector
            // and the cast expects it to be the Chromecast one.
            detector = (ChromeCastDeviceDetector)TestSupport.Detectors(controller).Single();
        }

        [TearDown]
        public void Stop() => controller.StopPlayback();

        /// <summary>
        /// Chromecasts carry their identity under the TXT key "id". The device is made active
        /// before returning, so later playback goes to it.
        /// </summary>
        PlaybackDevice AddChromecast(string name, string id)
        {
            ResolvedService.Browse(detector, "serviceBrowserOnServiceAdded", new ResolvedService(name, "id", id));
            var device = TestSupport.WaitForDevice(controller, id);
            controller.SwitchActiveDevice(device);
            return device;
        }

        MediaItem[] AddFiles(int count) => TestSupport.AddTestMedia(controller, count);

        PlaybackState StateOf(MediaItem item) => controller.GetPlaybackStateForMediaItem(item.Guid);

        [Test]
        public void LoadsTheWebServersPlaylistPausesSeeksAndAdvancesOnceAtTheEnd()
        {
            using (var receiver = new CastReceiver(IPAddress.Loopback, 8009))
            {
                receiver.Start();
                var device = AddChromecast("Lounge", "cast-01");
                Assert.That(device.DeviceType, Is.EqualTo(PlaybackDeviceType.Chromecast));
                var items = AddFiles(3);

                controller.StartPlaying(items[0].Guid, true);
                // Both LAUNCH and GET_STATUS must be logged: the receiver app is started and then
                // polled before any media is loaded.
                TestSupport.WaitUntil(() => receiver.Received.Contains("LAUNCH") && receiver.Received.Contains("GET_STATUS"), "the default media receiver is launched and polled");

                TestSupport.PlayFromPosition(controller, 0.25);
                TestSupport.WaitUntil(() => receiver.LoadedUrl != null, "the Chromecast loads the playlist");
                Assert.That(receiver.LoadedUrl, Is.EqualTo("http://127.0.0.1:" + Configuration.Instance.Port + "/720.m3u8"));
                // The start fraction is applied to the 12-second duration: 0.25 × 12 = 3.0
                // seconds, with 0.01 s tolerance.
                Assert.That(receiver.LoadedAt, Is.EqualTo(3.0).Within(0.01));
                // The playlist for 12 seconds in 5-second segments lists 0.ts, 1.ts and 2.ts, so
                // it must reach the third segment.
                StringAssert.Contains("/720/2.ts", receiver.FetchedPlaylist);
                TestSupport.WaitUntil(() => StateOf(items[0]) == PlaybackState.Playing, "the Chromecast plays");
                TestSupport.WaitUntil(() => controller.GetCurrentMediaDuration() == TimeSpan.FromSeconds(12), "the duration is known");
                // The position must move past the starting fraction, which shows the status
                // polling is updating it.
                TestSupport.WaitUntil(() => controller.GetPlaybackPosition(out _) > 0.25, "the position moves");

                controller.PausePlayback();
                TestSupport.WaitUntil(() => StateOf(items[0]) == PlaybackState.Paused, "the Chromecast pauses");
                controller.SetPlaybackPosition(TimeSpan.FromSeconds(11.5));
                // Unlike the Apple TV scrub, the seek is awaited, because the message reaches the
                // receiver after SetPlaybackPosition returns.
                TestSupport.WaitUntil(() => receiver.Received.Contains("SEEK"), "the Chromecast seeks");
                controller.StartPlayback(false);

                TestSupport.WaitUntil(() => StateOf(items[1]) != PlaybackState.Queued, "the next item starts");
                // The sleep lets any duplicate end-of-media status arrive; the index must still be
                // 1.
                System.Threading.Thread.Sleep(2500);
                Assert.That(controller.CurrentPlaylistIndex, Is.EqualTo(1));
            }
        }

        [Test]
        public void StoppedWhileConnectingDoesNothingMoreAndTheNextPlayWorks()
        {
            using (var receiver = new CastReceiver(IPAddress.Loopback, 8009))
            {
                receiver.Start();
                AddChromecast("Study", "cast-03");
                var items = AddFiles(1);

                // Start is async void: what it throws goes to the caller's context, as the
                // window's dispatcher would get it.
                var context = new CatchingContext();
                // Set only around StartPlaying, so the async continuations of this call post to
                // CatchingContext. It is cleared again so that later calls on this thread use no
                // context.
                SynchronizationContext.SetSynchronizationContext(context);
                controller.StartPlaying(items[0].Guid, true);
                SynchronizationContext.SetSynchronizationContext(null);
                // Stops while the connection is still being made, before the receiver has
                // answered.
                controller.StopPlayback();
                TestSupport.WaitUntil(() => receiver.Received.Contains("LAUNCH"), "the connection completes");
                // Leaves time for continuations that run after the connection completes. None of
                // them may throw, start GET_STATUS polling or mark the item Playing.
                Thread.Sleep(2000);
                Assert.That(context.Thrown, Is.Null);
                Assert.That(receiver.Received, Has.No.Member("GET_STATUS"));
                Assert.That(StateOf(items[0]), Is.Not.EqualTo(PlaybackState.Playing));

                // A fresh start after the cancelled one must connect, poll and play as usual.
                controller.StartPlaying(items[0].Guid, true);
                TestSupport.WaitUntil(() => receiver.Received.Contains("GET_STATUS"), "the Chromecast is polled");
                TestSupport.PlayFromPosition(controller, 0);
                TestSupport.WaitUntil(() => StateOf(items[0]) == PlaybackState.Playing, "the Chromecast plays");
            }
        }

        /// <summary>
        /// Posted callbacks run on the thread pool. An exception from one is stored in Thrown
        /// instead of ending the process, and only the most recent exception is kept.
        /// </summary>
        class CatchingContext : SynchronizationContext
        {
            public Exception Thrown;

            public override void Post(SendOrPostCallback callback, object state) =>
                ThreadPool.QueueUserWorkItem(_ => { try { callback(state); } catch (Exception e) { Thrown = e; } });
        }

        [Test]
        public void NoReceiverAtTheAddressDropsTheDeviceAndFallsBack()
        {
            // No CastReceiver is running on 8009, so the connection to the device's address fails.
            AddChromecast("Hall", "cast-02");
            string message = null;
            controller.OnShowMessageToUser += text => message = text;
            var items = AddFiles(1);

            controller.StartPlaying(items[0].Guid, true);

            TestSupport.WaitUntil(() => message != null, "the failure is reported");
            Assert.That(message, Is.EqualTo("Connection to the device 'Hall' was unsuccessful"));
            TestSupport.WaitUntil(() => !controller.PlaybackDevices.Any(), "the device is dropped");
            Assert.That(controller.IsAnyMediaPlaying(), Is.False);
        }
    }
}
