/*
 * Implements the playback controller contract by accepting and ignoring every command. Start only
 * hands off to the base class; Stop, Pause, Resume, seeking, track switching and file advancing
 * return at once; and every capability check reports true. Volume and disposal go through a
 * MediaElement property that always yields null, so volume reads as 0.0, volume writes are dropped
 * and Dispose has no handlers to detach.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ValmeTec.Types;

using System.Windows.Controls;
using System.Windows;

namespace ValmeTec.Devices
{
    public class MockPlaybackController : PlaybackControllerBase
    {
        private PlaybackDeviceType _supportedDeviceType;
        private MockDevice _device;

        public override void Start(double playbackPosition, Dictionary<TrackType, TrackModel> preferredActiveTracks)
        {
            // The base class receives the start position and preferred tracks, and nothing further
            // happens here.
            base.Start(playbackPosition, preferredActiveTracks);

            return;
        }

        private void player_MediaEnded(object sender, RoutedEventArgs e)
        {
        }

        private void player_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void player_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void player_Stop(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// Every track is reported as switchable, though SwitchToTrack leaves all state untouched.
        /// </summary>
        public override bool CanSwitchToTrack(TrackModel track)
        {
            return true;
        }

        public override void SwitchToTrack(TrackModel track)
        {
            return;
        }

        public override void Stop()
        {
            return;
        }

        public override void Pause()
        {
            return;
        }

        public override void Resume()
        {
            return;
        }

        public override bool CanSeek
        {
            get
            {
                return true;
            }
        }

        public override void SeekToPosition(TimeSpan playPosition)
        {
            return;
        }

        public override bool CanProceedToNextFile
        {
            get
            {
                return true;
            }
        }

        public override void ProceedToNextFile(MediaItem nextFile)
        {
            return;
        }

        public override void Dispose()
        {
            // Because the player getter returns null, this guard is never passed and the detach
            // step never runs.
            if (this.player != null)
            {
                this.player.MediaEnded -= this.player_MediaEnded;
                this.player.Loaded -= this.player_Loaded;
                this.player.Unloaded -= this.player_Unloaded;
            }
        }

        public override bool SupportsVolumeSetting
        {
            get
            {
                return true;
            }
        }

        public override double CurrentVolume
        {
            get
            {
                // Lifting Volume to double? lets ?? turn a null player into 0.0 instead of
                // throwing.
                return (double?)this.player?.Volume ?? 0.0D;
            }
            set
            {
                if (this.player != null)
                    this.player.Volume = (double)value;
            }
        }

        private MediaElement player
        {
            get
            {
                return null;
            }
        }

        public override async Task<bool> ConnectToDevice()
        {
            // This method has no await, so it completes synchronously with true, and connecting
            // always succeeds.
            return true;
        }

        protected override void setSubtitlesEnabled(bool enabled)
        {
            return;
        }
    }
}
