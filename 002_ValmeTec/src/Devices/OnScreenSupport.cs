/*
 * Plays a media item's local file in the WPF VLC control carried by the playback device. Start
 * hooks VLC's events, loads the file and plays it, and the event handlers turn VLC events into
 * Playing, Paused or Finished states on the UI thread. Stop unhooks the same handlers and clears
 * the media, so a later Start begins from a clean player. Volume is read from and written to the
 * Windows default render endpoint, not the VLC control. OnScreenDeviceSupport sets up libVLC once,
 * and its static getter must be set before detectors are created.
 */
namespace ValmeTec.Devices {
    using System;
    using System.IO;
    using Cove.Utils;
    using Utils;
    using Types;
    using System.Threading.Tasks;
    using CSCore.CoreAudioAPI;
    using Vlc.DotNet.Core;
    using Vlc.DotNet.Core.Medias;
    using Vlc.DotNet.Wpf;
    using Chunking;

    public partial class OnScreenPlaybackController : PlaybackControllerBase {
        /// <summary>
        /// Read through the device on every use; the locks in this class all lock on this control
        /// object.
        /// </summary>
        private VlcControl player => _playbackDevice.WpfPlayer;

        public OnScreenPlaybackController(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
            : base(chunkManager, playbackDevice, mediaItem, playbackState) {}

        public override void Start(double playbackPosition) {
            base.Start(playbackPosition);

            // Queued, so Start returns before the media is loaded.
            UIAction.DoAsync(()
                                 => {
                                        lock (player) {
                                            // Reset before new media loads, so an end flag from an
                                            // earlier item does not carry over.
                                            _isMediaAtEnd = false;
                                            // Stop removes these same four handlers; each Start
                                            // call adds them once more.
                                            player.Buffering += onPlayerBuffering;
                                            player.Paused += onPlayerPaused;
                                            player.Playing += onPlayerPlaying;
                                            player.EndReached += onPlayerEndReached;
                                            player.Media = new PathMedia(_mediaItem.FileUri.LocalPath);
                                            // Invoke blocks until Play has been called on the UI
                                            // dispatcher, so the seek below follows it.
                                            DispatcherHelper.UIDispatcher.Invoke(() => player.Play());

                                            // The position is a fraction of the whole media,
                                            // clipped to 0..1: 1.3 becomes 1.0 and -0.2 becomes
                                            // 0.0. The position is only set if VLC reports the
                                            // media as seekable.
                                            if (player.IsSeekable) player.Position = (float) MathUtils.ClipToRange(playbackPosition, 0.0, 1.0);
                                        }
                                    });
        }

        private void onPlayerPlaying(VlcControl sender,
                                     VlcEventArgs<EventArgs> e) {
            // Each VLC event handler locks the control and maps the event to a playback state
            // through a UI action.
            lock (player) UIAction.Do(() => updatePlaybackState(PlaybackState.Playing));
        }

        /// <summary>
        /// Subscribed and unsubscribed with the others, but buffering progress is ignored.
        /// </summary>
        private void onPlayerBuffering(VlcControl sender,
                                       VlcEventArgs<float> vlcEventArgs) {}

        private void onPlayerPaused(VlcControl sender,
                                    VlcEventArgs<EventArgs> e) {
            lock (player) UIAction.Do(() => updatePlaybackState(PlaybackState.Paused));
        }

        private void onPlayerEndReached(VlcControl sender,
                                        VlcEventArgs<EventArgs> vlcEventArgs) {
            lock (player)
                UIAction.Do(() => {
                                // The state becomes Finished first, then the finished event is
                                // raised on a separate task rather than inside this UI action and
                                // lock.
                                updatePlaybackState(PlaybackState.Finished);
                                Task.Run(() => firePlaybackFinished());
                            });
        }

        /// <summary>
        ///     Stops playback. If no media is loaded and playback is stopped, then nothing else happens.
        /// </summary>
        public override void Stop() {
            // Handlers are removed before player.Stop, so events raised by stopping no longer
            // reach this controller. The state returns to Queued rather than Finished.
            UIAction.DoAsync(() => {
                                 lock (player) {
                                     player.Buffering -= onPlayerBuffering;
                                     player.Paused -= onPlayerPaused;
                                     player.Playing -= onPlayerPlaying;
                                     player.EndReached -= onPlayerEndReached;

                                     player.Stop();
                                     player.Media = null;

                                     updatePlaybackState(PlaybackState.Queued);
                                 }
                             });
        }

        /// <summary>
        ///     Pauses the media player.
        /// </summary>
        public override void Pause() {
            // Pause and the Paused state are set in one UI action, without waiting for VLC's
            // Paused event, which sets Paused again when it arrives.
            Utilities.ExecuteAtomicWhenPossible(player,
                                                () => UIAction.Do(() => {
                                                                      player.Pause();
                                                                      updatePlaybackState(PlaybackState.Paused);
                                                                  }));
        }

        public override void Resume() {
            // Mirrors Pause: Play is called and Playing is set at once, ahead of VLC's Playing
            // event.
            Utilities.ExecuteAtomicWhenPossible(player,
                                                () => UIAction.Do(() => {
                                                                      player.Play();
                                                                      updatePlaybackState(PlaybackState.Playing);
                                                                  }));
        }

        /// <summary>
        /// Reported as true for any media; SeekToPosition does nothing while the duration is
        /// unknown.
        /// </summary>
        public override bool CanSeek => true;

        /// <summary>
        ///     Gets the current playback position as a fraction of total playback time.
        /// </summary>
        public override double PlaybackPosition {
            get {
                // VLC's float fraction (0..1) widened to double.
                lock (player) return player.Position;
            }
        }

        /// <summary>
        ///     Gets the total length of the media currently loaded in the player, or zero if no length is known.
        /// </summary>
        public override TimeSpan MediaDuration {
            get {
                lock (player) {
                    TimeSpan currentDuration = player.Duration;
                    // An unknown length, reported as zero or negative, is returned as zero; a 90 s
                    // file returns 90 s.
                    return currentDuration <= TimeSpan.Zero ? TimeSpan.Zero : currentDuration;
                }
            }
        }

        public override void SeekToPosition(TimeSpan playPosition) {
            // Posted with BeginInvoke, so the call returns at once. Absolute time becomes a
            // fraction: 30 s into 120 s gives 0.25. The result is not clipped, so 150 s into 120 s
            // gives 1.25.
            DispatcherHelper.UIDispatcher.BeginInvoke(new Action(()
                                                                     => {
                                                                            lock (player) {
                                                                                TimeSpan duration = player.Duration;

                                                                                if (duration.TotalSeconds > 0.0) player.Position = (float) (playPosition.TotalSeconds / player.Duration.TotalSeconds);
                                                                            }
                                                                        }));
        }

        /// <summary>
        /// Moving on to the next file is not supported, and ProceedToNextFile does nothing.
        /// </summary>
        public override bool CanProceedToNextFile => false;

        public override void ProceedToNextFile(MediaItem nextFile) {}

        public override bool SupportsVolumeSetting => true;

        /// <summary>
        /// System-wide master volume of the default console render endpoint, as a scalar from 0.0
        /// to 1.0. Each get or set opens the device and endpoint and disposes both.
        /// </summary>
        public override double CurrentVolume {
            get {
                using (MMDevice mDevice = GetDefaultRenderDevice())
                    using (AudioEndpointVolume endpointVolume = AudioEndpointVolume.FromDevice(mDevice))
                        return endpointVolume.GetMasterVolumeLevelScalar();
            }
            set {
                using (MMDevice mDevice = GetDefaultRenderDevice())
                    using (AudioEndpointVolume endpointVolume = AudioEndpointVolume.FromDevice(mDevice))
                        endpointVolume.SetMasterVolumeLevelScalar((float) value, Guid.Empty);
            }
        }

        private readonly object _syncRoot;

        public static MMDevice GetDefaultRenderDevice() {
            // The enumerator is disposed but the returned device is not, so the caller must
            // dispose it, as the volume property does.
            using (var enumerator = new MMDeviceEnumerator()) return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
        }

        /// <summary>
        /// Nothing is released here; Stop unhooks the player events.
        /// </summary>
        public override void Dispose() { }
    }

    public class OnScreenDeviceSupport : IDeviceSupport {
        /// <summary>
        /// Static and shared by every instance; it stays null until the static Initialize runs, and
        /// detectors created before that receive a null getter.
        /// </summary>
        private static Func<VlcControl> _mediaViewGetter;

        /// <summary>
        /// Separate from the instance Initialize below, which configures libVLC.
        /// </summary>
        public static void Initialize(Func<VlcControl> mediaViewGetter) {
            _mediaViewGetter = mediaViewGetter;
        }

        public void Initialize() {
            // libVLC and its plugins load from Binaries/vlc under the assembly directory; these
            // paths and options must be set before VlcContext.Initialize.
            VlcContext.LibVlcDllsPath = Path.Combine(Utilities.AssemblyDirectory, "Binaries", "vlc");
            VlcContext.LibVlcPluginsPath = Path.Combine(Utilities.AssemblyDirectory, "Binaries", "vlc", "Plugins");
            // Saved VLC configuration is ignored, the logger console stays hidden and logging is
            // at debug verbosity.
            VlcContext.StartupOptions.IgnoreConfig = true;
            VlcContext.StartupOptions.LogOptions.ShowLoggerConsole = false;
            VlcContext.StartupOptions.LogOptions.Verbosity = VlcLogVerbosities.Debug;

            VlcContext.StartupOptions.AddOption("--no-video-title-show"); // disables the text that pops up at the beginning of the video (filename)

            VlcContext.Initialize();
        }

        public void Shutdown() {
            // Closes every libVLC resource opened since Initialize.
            VlcContext.CloseAll();
        }

        /// <summary>
        /// Passes on the getter set by the static Initialize.
        /// </summary>
        public IDeviceDetector CreateDeviceDetector() => new OnScreenDeviceDetector(_mediaViewGetter);
        public IPlaybackController CreatePlaybackController(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState) => new OnScreenPlaybackController(chunkManager, playbackDevice, mediaItem, playbackState);
        public PlaybackDeviceType SupportedDeviceType => PlaybackDeviceType.IntegratedWindow;
    }
}
