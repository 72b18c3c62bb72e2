/*
 * Announces the local on-screen player through the base detector's found and lost calls, reading
 * the player through a getter on every call.
 */
using System;
using SharpCaster.Models;
using Vlc.DotNet.Wpf;
using ValmeTec.Types;

namespace ValmeTec.Devices {
    public class OnScreenDeviceDetector : DeviceDetectorBase {

        private PlaybackDevice defaultPlaybackDevice;
        private readonly Func<VlcControl> getVlcPlayer;

        public OnScreenDeviceDetector(Func<VlcControl> wpfPlayerGetter) {
            this.getVlcPlayer = wpfPlayerGetter;
        }

        public override void Start() {
            // Skips announcing only when a player exists and is idle; a missing player still
            // announces.
            if (getVlcPlayer() != null && !getVlcPlayer().IsPlaying) return;
            if (defaultPlaybackDevice == null)
                defaultPlaybackDevice = new PlaybackDevice("integrated_window", "Window", PlaybackDeviceType.IntegratedWindow, getVlcPlayer(), 0.0);
            DeviceFound(defaultPlaybackDevice);
        }

        public override void Stop() {
            DeviceLost(defaultPlaybackDevice);
        }

        public override bool IsPaused { get { return true; } set { } }
    }
}
