using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using NUnit.Framework;
using ValmeTec.Logic;
using ValmeTec.Types;

namespace ValmeTec.Tests
{
    /// <summary>
    /// What the tests share: a UI thread with a running dispatcher (App initialises the dispatcher
    /// helpers on its UI thread), waiting for a condition, and the parts of App's start-up that
    /// Mono can't run.
    /// </summary>
    static class TestSupport
    {
        static readonly object startLock = new object();
        static bool uiThreadStarted;

        public static void StartUiThread()
        {
            lock (startLock)
            {
                if (uiThreadStarted)
                    return;
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    ValmeTec.Utils.DispatcherHelper.Initialize();
                    GalaSoft.MvvmLight.Threading.DispatcherHelper.Initialize();
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true, Name = "UI" };
                thread.Start();
                ready.Wait();
                uiThreadStarted = true;
            }
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    Assert.Fail("Timed out waiting until " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Starts the registered detectors as MainController.StartController does. StartController
        /// itself first starts the StatisticsCollector, whose StatisticsWindow field Mono can't load.
        /// </summary>
        public static void StartDetectors(MainController controller)
        {
            foreach (var detector in Detectors(controller))
                detector.Start();
        }

        public static IEnumerable<IDeviceDetector> Detectors(MainController controller)
        {
            return ((Dictionary<PlaybackDeviceType, IDeviceDetector>)typeof(MainController)
                .GetField("m_DeviceDetectorMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller)).Values;
        }

        /// <summary>Adds short made-up media files to the playlist as the window does.</summary>
        public static MediaItem[] AddTestMedia(MainController controller, int count)
        {
            for (int i = 0; i < count; i++)
                controller.AddToPlaylist(new Uri(TestMedia.Make(12)));
            return controller.Playlist.ToArray();
        }

        public static PlaybackDevice WaitForDevice(MainController controller, string identity)
        {
            WaitUntil(() => controller.PlaybackDevices.Any(d => d.DeviceIdentity == identity), "the device " + identity + " is found");
            return controller.PlaybackDevices.Single(d => d.DeviceIdentity == identity);
        }

        /// <summary>
        /// Once an HLS device is preparing, waitForAppServerRunning resets a StatisticsCollector
        /// figure and calls playFromPosition; Mono can't load StatisticsCollector (its
        /// StatisticsWindow field), so a test makes that one call itself.
        /// </summary>
        public static object PlayFromPosition(MainController controller, double position)
        {
            var playback = typeof(MainController).GetField("m_PlaybackController", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
            return playback.GetType().GetMethod("playFromPosition", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(playback, new object[] { position });
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool webServerConfigured;

        /// <summary>The media web server on a free loopback port (its Config.xml settings).</summary>
        public static void ConfigureWebServer()
        {
            lock (startLock)
            {
                if (webServerConfigured)
                    return;
                Configuration.Instance.Port = FreePort();
                Configuration.Instance.ListenHost = "127.0.0.1";
                webServerConfigured = true;
            }
        }
    }

    [SetUpFixture]
    public class TestRun
    {
        [OneTimeTearDown]
        public void StopWebServer()
        {
            // As MainController.StopController does at the program's end.
            ValvaLio.Server.WebServer.Instance.Stop();
        }
    }
}
