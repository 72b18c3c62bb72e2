/*
 * Drives playback on the computer's own screen through the VlcControl exposed as VlcMediaElement,
 * mapping the base controller's start, stop, pause, resume, seek, volume and dispose operations
 * onto it. Almost every operation first checks for a missing control and then does nothing or
 * returns zero, so calls made before a control is attached have no effect. Start subscribes to the
 * player's events, halts any current playback and then plays again; the player's end-reached event
 * is passed on to the base class as a playback-ended notification. The capability properties all
 * report true, and ConnectToDevice always succeeds. GetDefaultRenderDevice looks up the system's
 * default multimedia output endpoint through Core Audio.
 */
using CSCore;
using CSCore.CoreAudioAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;
using Vlc.DotNet.Wpf;
using ValmeTec.Types;
using System.Windows.Controls;

namespace ValmeTec.Devices {
    /// <summary>
    /// Controller for playback operations on the Desktop (OnScreen) device.
    /// </summary>
    public class OnScreenPlaybackController : PlaybackControllerBase {

        #region private_parameters

        // RandomID for volumnChanged callback
        private readonly object _volumeChangedEventContext;

        // MediaPlayer window
        private VlcControl player => VlcMediaElement;

        #endregion

        #region Player_callback
        /// <summary>
        ///     Inject playback position and preferred track using a dictionary.
        /// </summary>
        /// <param name="playbackPosition">time offset for instant playback on player controller</param>
        /// <param name="preferredActiveTracks">Options for preload setup</param>
        public override void Start(double playbackPosition, Dictionary<TrackType, TrackModel> preferredActiveTracks) {
            // With no control attached, nothing is subscribed and nothing plays.
            if (player == null) { return; }

            player.MediaPlayerPlaying += CheckPlaybackPosition;
            player.MediaPlayerLengthChanged += MediaLengthChange;

            // EndOfPlayback
            player.MediaPlayerEndReached += OnPlaybackFinished;

            player.MediaPlayerParsedChanged += OnParsedChanged;

            // Stop runs first so that a running playback is halted before the state check below
            // decides whether to call Play; Stop itself returns early when the player is already
            // stopped.
            Stop();

            if (player.State == Vlc.DotNet.Core.Interops.Signatures.MediaStates.Stopped){
                player.Play();
            }

            // Resumes where the item was left, as a share of its length like PlaybackPosition.
            player.Position = (float)playbackPosition;
            
        }

        private void OnParsedChanged(VlcControl sender, Vlc.DotNet.Core.VlcEventArgs<System.EventArgs> e)
        {
        }

        private void MediaLengthChange(VlcControl sender, Vlc.DotNet.Core.VlcEventArgs<float> vlcEventArgs)
        {
        }

        #endregion

        #region playback_controller_callback

        /// <summary>
        /// Turns VLC's end-reached event into the base class's OnPlaybackEnded call with empty
        /// event args, which is how listeners learn that the media finished.
        /// </summary>
        private void OnPlaybackFinished(VlcControl sender, Vlc.DotNet.Core.VlcEventArgs<EventArgs> e) {
            OnPlaybackEnded(new PlaybackEndedEventArgs());
        }

        private void CheckPlaybackPosition(VlcControl sender, Vlc.DotNet.Core.VlcEventArgs<EventArgs> vlcEventArgs) {
            Dispatcher.CurrentDispatcher.Invoke(
                delegate {
                }
            );
        }

        #endregion

        #region track_operations
        /// <summary>
        /// Reports true for any track, including null.
        /// </summary>
        public override bool CanSwitchToTrack(TrackModel track) {
            return true;
        }

        public override void SwitchToTrack(TrackModel track) {
        }
        #endregion

        #region stop_operations
        /// <summary>
        /// Stop local playback.
        /// </summary>
        public override void Stop() {
            if (player == null) { return; }

            // A player that is already stopped is left alone, which lets Start and Dispose call
            // Stop without checking the state first.
            if (player.State == Vlc.DotNet.Core.Interops.Signatures.MediaStates.Stopped) {
                return;
            }

            player.Stop();
        }

        /// <summary>
        /// Pause local playback.
        /// </summary>
        public override void Pause() {
            if (player == null) { return; }
            // Don't need to check mediaPlayer's state. It handles everything.
            player.Pause();
        }

        /// <summary>
        /// Resume local playback. Different play state will be handled by player.Resume();
        /// </summary>
        public override void Resume() {
            if (player == null) { return; }
            // Don't need to check mediaPlayer's state with VlcControl. It handles everything.
            player.Resume();
        }

        #endregion

        #region playback_operations
        /// <summary>
        /// On-Desktop playback controller can always be sought.
        /// </summary>
        public override bool CanSeek {
            get {
                return true;
            }
        }

        /// <summary>
        /// Playback position .
        /// </summary>
        public override double PlaybackPosition {
            get {
                if (player == null) {
                    return 0;
                }

                // Returns the control's own Position value as a double, with no conversion to
                // seconds.
                return player.Position;
            }
        }

        /// <summary>
        /// Duration of media. Returns zero when the player is null.
        /// </summary>
        public override TimeSpan MediaDuration {
            get {
                if (player == null) {
                    return new TimeSpan(0, 0, 0);
                }

                return player.MediaPosition;
            }
        }

        /// <summary>
        /// Seek to a new positin of the play_position.
        /// </summary>
        /// <param name="playPosition"></param>
        public override void SeekToPosition(TimeSpan playPosition) {
            if (player == null) {
                return;
            }

            // A seek is ignored unless the player is in the Playing state, so a seek while paused
            // or stopped is dropped and not applied later.
            if (player.State != Vlc.DotNet.Core.Interops.Signatures.MediaStates.Playing) {
                return;
            }

            // Position is a share of the media's length.
            player.Position = (float)(playPosition.TotalSeconds / MediaDuration.TotalSeconds);
        }

        /// <summary>
        /// Proceed to the next playback never fails.
        /// </summary>
        public override bool CanProceedToNextFile {
            get {
                return true;
            }
        }

        /// <summary>
        ///     Automatically plays the next file on the player.
        /// </summary>
        /// <param name="nextFile"></param>
        public override void ProceedToNextFile(MediaItem nextFile) {
            if (player == null) { return; }
            player.Play();
        }
        #endregion

        #region volume_operations
        public override bool SupportsVolumeSetting {
            get {
                return true;
            }
        }

        /// <summary>
        /// Current volume
        /// </summary>
        public override double CurrentVolume {
            get {
                if (player == null) {
                    return 0;
                }
                // The control's integer volume is widened to double, so the getter never returns a
                // fractional value.
                return player.Volume;
            }
            set {
                if (player == null) {
                    return;
                }
                // Negative values are clamped to 0, and the int cast truncates toward zero: -5
                // becomes 0 and 42.7 becomes 42.
                var volSetting = Math.Max(value, 0.0);
                player.Volume = (int)volSetting;
            }
        }

        /// <summary>
        /// Default audio endpoint device.
        /// </summary>
        /// <returns></returns>
        public static MMDevice GetDefaultRenderDevice() {
            // The enumerator is disposed when the method returns, while the returned MMDevice
            // belongs to the caller.
            using (var enumerator = new MMDeviceEnumerator())
            {
                return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
        }
        #endregion

        #region Dispose
        public override void Dispose() {
            if (player == null) {
                return;
            }

            // Only a player in the Playing state is stopped; a paused player is left in its
            // current state.
            if (player.State == Vlc.DotNet.Core.Interops.Signatures.MediaStates.Playing) {
                Stop();
            }
        }
        #endregion

        #region Connect_to_Output_Device
        /// <summary>
        /// Connects to the desktop output device.
        /// </summary>
        /// <returns>
        /// Always true, because the desktop device is always connected.
        /// </returns>
        public async override Task<bool> ConnectToDevice() {
            // The method is async but has no await, so the task it returns has already completed
            // with true.
            return true;
        }
        #endregion

        #region Subtitle_operations
        protected override void setSubtitlesEnabled(bool enabled) {

        }
        #endregion
    }
}
