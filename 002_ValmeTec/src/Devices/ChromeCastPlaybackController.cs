/*
 * Drives playback on a cast receiver through the hooks of the base HLS controller. Connecting
 * subscribes to the device's status messages. The first status message launches the custom media player
 * app, stores its controller and attaches a handler. That handler copies a pause on the receiver
 * into the local player and signals the ready event. waitForPlaybackToStart blocks on that event
 * while no controller or media exists yet. Seek, load, pause and resume all go through the stored
 * controller, so a status message must arrive before they are called.
 */
namespace ValmeTec.Devices
{
    using ValmeTec.Common;
    using ValmeTec.Core;
    using ValmeTec.Core.PlayerController;
    using ValmeTec.PlaybackController;
    using ValmeTec.PlaybackController.Hls;
    using ValmeTec.Types;
    using ValmeTec.ViewModels;
    using SharpCaster;
    using SharpCaster.Channels;
    using SharpCaster.Controllers;
    using SharpCaster.Models;
    using SharpCaster.Models.ChromecastStatus;
    using SharpCaster.Models.MediaStatus;
    using SharpCaster.Services;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public class ChromeCastPlaybackController : HlsPlaybackControllerBase
    {
        private ChromecastAppMediaPlayerController _chromecastAppMediaPlayerController = null;
        /// <summary>
        /// Starts unsignalled and is set by every media status change; it stays set until
        /// waitForPlaybackToStart resets it.
        /// </summary>
        private readonly ManualResetEvent _mediaPlayerIsReady =
            new ManualResetEvent(false);
        private bool _isDisposed;

        public override void Dispose()
        {
            // The device's status messages no longer reach this controller, nor its ready event.
            var client = GlobalServices.Get<IDiscoveryService>().ConnectedDevice;
            client.ChromecastStatusReceived -= client_ChromecastStatusReceived;
            client.ChromecastSslClientDataReceived -= client_ChromecastSslClientDataReceived;
            lock (_mediaPlayerIsReady)
            {
                _isDisposed = true;
                _mediaPlayerIsReady.Dispose();
            }
            base.Dispose();
        }

        /// <summary>
        /// Always reports success; no state is read back from the receiver here.
        /// </summary>
        protected override bool updatePlaybackStateFromDevice()
        {
            return true;
        }

        private void client_ChromecastSslClientDataReceived(object sender, ChromecastSSLClientDataReceivedArgs e)
        {
        }

        protected override void waitForPlaybackToStart()
        {
            if (_chromecastAppMediaPlayerController == null ||
                _chromecastAppMediaPlayerController.Media == null)
            {
                Logger.Log(Level.Info, "Media controller is null. Waiting for it to initialize.");
                // Blocks the calling thread until a media status change sets the event, or for at
                // most five seconds.
                if (!_mediaPlayerIsReady.WaitOne(TimeSpan.FromSeconds(5)))
                    throw new TimeoutException("No media status arrived from the receiver.");
                // Resetting makes the next wait block again instead of passing on an earlier
                // signal.
                _mediaPlayerIsReady.Reset();
                Logger.Log(Level.Info, "Media controller is now initialized.");
            }
        }

        public async override Task<bool> ConnectToDevice()
        {
            try
            {
                // The base connection runs first, then events are attached to the discovery
                // service's connected device; any exception is logged and turned into false.
                await base.ConnectToDevice();

                var client = GlobalServices.Get<IDiscoveryService>().ConnectedDevice;
                client.ChromecastStatusReceived += client_ChromecastStatusReceived;
                client.ChromecastSslClientDataReceived += client_ChromecastSslClientDataReceived;

                return true;

            }
            catch (Exception ex)
            {
                Logger.Log(Level.Info, "Failed to connect to device.", ex);
                return false;
            }
        }

        /// <summary>
        /// The first status message launches the player app, stores its controller and attaches a
        /// handler to it; later ones leave the running app alone.
        /// </summary>
        private async void client_ChromecastStatusReceived(object sender, ChromecastStatus status)
        {
            if (_chromecastAppMediaPlayerController != null)
                return;
            _chromecastAppMediaPlayerController = await GlobalServices.Get<IDiscoveryService>().ConnectedDevice.LaunchMediaPlayer();
            _chromecastAppMediaPlayerController.OnMediaStatusChanged +=
                async (o) =>
                    {
                        Logger.Log(Level.Info, "MediaStatusChanged :: " + Enum.GetName(typeof(PlayerState), _chromecastAppMediaPlayerController.Status));
                        // If the local player is Playing but the receiver reports Paused,
                        // PauseAsync brings the local state into line.
                        if (Player.PlaybackState == PlaybackState.Playing &&
                            _chromecastAppMediaPlayerController.Status == SharpCaster.Models.MediaStatus.PlayerState.Paused)
                        {
                            await PauseAsync();
                        }

                        lock (_mediaPlayerIsReady)
                        {
                            if (!_isDisposed)
                                _mediaPlayerIsReady.Set();
                        }
                    };
        }

        protected override void seekToPosition(TimeSpan playPosition)
        {
            // The receiver takes seconds as a double, so 1:30 is sent as 90.0.
            _chromecastAppMediaPlayerController.Seek(playPosition.TotalSeconds);
        }

        protected override bool playFromPosition(double startPosition)
        {
            // Loads the current job's playlist as a LIVE stream starting at startPosition seconds
            // and reports success at once.
            _chromecastAppMediaPlayerController.LoadMedia(JobManager.Global.Job.PlaylistUri, "video/mp4", null, "LIVE", currentTime: startPosition);
            return true;
        }

        protected override void pausePlayback()
        {
            _chromecastAppMediaPlayerController.Pause();
        }

        protected override void resumePlayback()
        {
            _chromecastAppMediaPlayerController.Play();
        }

        protected override void stopPlayback()
        {
            // Stop goes to the connected device as a whole, not to the stored controller.
            GlobalServices.Get<IDiscoveryService>().ConnectedDevice.StopAll();
        }
    }
}
