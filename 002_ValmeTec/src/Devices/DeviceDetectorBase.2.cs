/*
 * Keeps a registry of playback devices keyed by identity and raises detected and disappeared
 * events for subclasses that find them. Subclasses call addDevice and removeDevice, which update
 * the registry before announcing the change. Each event is raised on its own thread-pool task.
 * Handlers therefore run off the caller's thread, and two events may reach them in either order.
 */
using ValmeTec.Types;
using System;
using System.Collections.Generic;

namespace ValmeTec.Devices
{
    public abstract class DeviceDetectorBase : IDeviceDetector
    {
        private readonly Dictionary<string, PlaybackDevice> _knownDevices;

        protected DeviceDetectorBase()
        {
            _knownDevices = new Dictionary<string, PlaybackDevice>();
        }

        public Dictionary<string, PlaybackDevice> KnownDevices
        {
            get { return _knownDevices; }
        }
        public abstract void Start();
        public abstract void Stop();
        public abstract bool IsPaused { get; set; }

        /// <summary>
        /// A new identity is stored and announced. A known identity is announced again only if its
        /// entry is marked unavailable; then the stored object is revived and reported, and the
        /// passed-in one is dropped. A known, available device produces no event, so repeated
        /// discoveries don't duplicate notifications.
        /// </summary>
        protected void addDevice(PlaybackDevice device)
        {
            if (_knownDevices.ContainsKey(device.DeviceIdentity))
            {
                if (!_knownDevices[device.DeviceIdentity].IsUnavailable)
                    return;
                _knownDevices[device.DeviceIdentity].NotifyAppeared();
                fireDeviceDetected(_knownDevices[device.DeviceIdentity]);
                return;
            }
            _knownDevices.Add(device.DeviceIdentity, device);
            fireDeviceDetected(device);
        }

        /// <summary>
        /// Entries are never deleted, only marked disappeared. This keeps the identity in the
        /// registry so that addDevice can revive it later. An unknown identity is ignored.
        /// </summary>
        protected void removeDevice(string deviceIdentity)
        {
            if (!_knownDevices.ContainsKey(deviceIdentity))
                return;
            _knownDevices[deviceIdentity].NotifyDisappeared();
            fireDeviceDisappeared(_knownDevices[deviceIdentity]);
        }

        protected void removeDevice(PlaybackDevice device)
        {
            if (!_knownDevices.ContainsKey(device.DeviceIdentity))
                return;
            _knownDevices[device.DeviceIdentity].NotifyDisappeared();
            // The event carries the caller's object, not the stored entry, though both share the
            // identity.
            fireDeviceDisappeared(device);
        }

        protected void fireDeviceDetected(PlaybackDevice device)
        {
            // The handler is checked inside the task. Whether a handler runs therefore depends on
            // subscriptions at the time the task executes, not when the event was fired.
            Action raiseDetected = delegate
            {
                if (OnDeviceDetected == null) return;
                OnDeviceDetected(device);
            };

            System.Threading.Tasks.Task.Run(raiseDetected);
        }
        protected void fireDeviceDisappeared(PlaybackDevice device)
        {
            Action raiseDisappeared = delegate
            {
                if (OnDeviceDisappeared == null) return;
                OnDeviceDisappeared(device);
            };

            System.Threading.Tasks.Task.Run(raiseDisappeared);
        }

        public event Action<PlaybackDevice> OnDeviceDetected;
        public event Action<PlaybackDevice> OnDeviceDisappeared;

        public virtual void NotifyNetworkChanged()
        {

        }
    }
}
