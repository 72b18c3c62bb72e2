/*
 * Reports one built-in playback target, the app's own window, which needs no discovery. Start
 * builds the device around the VLC control returned by the getter and announces it, and Stop
 * announces that same device as gone.
 */
namespace ValmeTec.Devices
{
    using System;
    using System.Threading;
    using Types;
    using Vlc.DotNet.Wpf;

    public class OnScreenDeviceDetector : DeviceDetectorBase {
        private readonly Func<VlcControl> _wpfPlayerGetter;

        public OnScreenDeviceDetector(Func<VlcControl> wpfPlayerGetter) {
            _wpfPlayerGetter = wpfPlayerGetter;
        }

        public override void Start() {
            _device = new PlaybackDevice("integrated_window",
                                         "Window",
                                         PlaybackDeviceType.IntegratedWindow,
                                         _wpfPlayerGetter(),
                                         0.0
                                        );
            // Start returns without waiting for the detection handlers, which run on a thread-pool
            // thread.
            ThreadPool.QueueUserWorkItem(e => fireDeviceDetected(_device));
        }

        public override void Stop() {
            fireDeviceDisappeared(_device);
        }

        private PlaybackDevice _device;

        /// <summary>
        /// Pausing detection has no effect here: reads always give false and writes are ignored.
        /// </summary>
        public override bool IsPaused {
            get { return false; }
            set {}
        }
    }
}
