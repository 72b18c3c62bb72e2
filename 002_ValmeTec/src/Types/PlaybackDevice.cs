/*
 * Describes one playback target that either reaches a device over the network or drives an
 * embedded VLC control, with a sort priority and an availability flag. Both public constructors
 * chain to a private one that stamps a new Guid and the current time as last seen, then each fills
 * only its own endpoint field. That leaves exactly one of IpAddress and WpfPlayer non-null, unless
 * null is passed in. Callers switch availability through NotifyDisappeared and NotifyAppeared.
 */
using System;
using System.Net;
using Vlc.DotNet.Wpf;

namespace ValmeTec.Types
{
    public class PlaybackDevice
    {
        public PlaybackDevice(string deviceIdentity, string name, PlaybackDeviceType deviceType, IPAddress ipAddress, double priority)
            : this(deviceIdentity, name, deviceType, priority)
        {
            _ipAddress = ipAddress;
        }

        public PlaybackDevice(string deviceIdentity, string name, PlaybackDeviceType deviceType, VlcControl wpfPlayer, double priority)
            : this(deviceIdentity, name, deviceType, priority)
        {
            _wpfPlayer = wpfPlayer;
        }

        private PlaybackDevice(string deviceIdentity, string name, PlaybackDeviceType deviceType, double priority)
        {
            Priority = priority;
            // A new device counts as available from the moment it is built.
            _lastAvailable = DateTime.Now;

            _guid = Guid.NewGuid();
            _deviceIdentity = deviceIdentity;
            _name = name;
            _deviceType = deviceType;
            Priority = priority;
        }

        #region Identity / Metadata

        public Guid Guid { get { return _guid; } }
        public string DeviceIdentity { get { return _deviceIdentity; } }
        public string Name { get { return _name; } }
        public PlaybackDeviceType DeviceType { get { return _deviceType; } }
        public IPAddress IpAddress { get { return _ipAddress; } }
        public VlcControl WpfPlayer { get { return _wpfPlayer; } }
        // higher is playered first
        public double Priority { get; set; }

        #endregion

        #region Device Capabilities

        /// <summary>
        /// Every device reports both capabilities as true, whatever its type.
        /// </summary>
        public bool SupportsVideo
        {
            get
            {
                return true;
            }
        }

        public bool SupportsAudio
        {
            get
            {
                return true;
            }
        }

        #endregion

        public override string ToString()
        {
            // For example, LAN, name "Den", identity "abc" and priority 2.5 give "LAN Den (abc
            // 2.5)"; the priority is formatted with the current culture's number format.
            return DeviceType.ToUserReadableString() + " " + Name + " (" + DeviceIdentity + " " + Priority + ")";
        }

        public void NotifyDisappeared()
        {
            // Null rather than a time is the unavailable marker that IsUnavailable reads, and
            // NotifyAppeared can set a time again.
            _lastAvailable = null;
        }

        public void NotifyAppeared()
        {
            _lastAvailable = DateTime.Now;
        }

        public bool IsUnavailable
        {
            get
            {
                // Only the presence of a value matters; the stored time is not otherwise read in
                // this class.
                return _lastAvailable == null;
            }
        }

        private readonly Guid _guid;
        private readonly string _deviceIdentity;
        private readonly string _name;
        private readonly IPAddress _ipAddress;
        private readonly PlaybackDeviceType _deviceType;
        private readonly VlcControl _wpfPlayer;

        private DateTime? _lastAvailable;
    }
}
