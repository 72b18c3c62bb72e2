/*
 * Describes a playback device and tracks whether it is still present. NotifyDisappeared stamps the
 * current UTC time, and IsUnavailable becomes true once the clock has moved past that stamp.
 * NotifyAppeared resets the stamp to DateTime.MaxValue, which the clock can never exceed, so the
 * device reads as available again.
 */
#region

using Vlc.DotNet.Wpf;
using System;
using System.Net;

#endregion

namespace ValmeTec.Types
{
    public class PlaybackDevice
    {
        // A new device is available until it is reported gone.
        private DateTime _disappearedTime = DateTime.MaxValue;

        public Guid Guid { get; }
        public string DeviceIdentity { get; }
        public string Name { get; }
        public PlaybackDeviceType DeviceType { get; }
        public IPAddress IpAddress { get; }
        public VlcControl WpfPlayer { get; }
        public double Priority { get; set; }

        public bool SupportsVideo
        {
            get { return true; }
        }

        public bool SupportsAudio
        {
            get { return true; }
        }

        public bool IsUnavailable
        {
            get
            {
                // The comparison is strict, so at the exact moment it disappears the device still
                // counts as available.
                return DateTime.UtcNow > _disappearedTime;
            }
        }

        public void NotifyDisappeared()
        {
            _disappearedTime = DateTime.UtcNow;
        }

        public void NotifyAppeared()
        {
            _disappearedTime = DateTime.MaxValue;
        }
    }
}
