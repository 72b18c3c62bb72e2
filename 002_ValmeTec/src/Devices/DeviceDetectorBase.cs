/*
 * Keeps a shared registry of detected playback devices, keyed by each device's UniqueIdentifier,
 * and passes discovery events on to listeners. Subclasses supply Start, Stop and IsPaused, then
 * use the protected helpers. They record a device with addDevice or drop it with removeDevice, and
 * separately announce the change with fireDeviceDetected or fireDeviceDisappeared. Updating the
 * registry and raising the event are independent calls, so each subclass decides their order.
 */
using System;
using System.Collections.Generic;
using ValmeTec.Types;

namespace ValmeTec.Devices
{
	/// <summary>
	/// Base class for device detectors, a class that can detect playback devices. Device detectors use platform-specific
	/// discovery protocols to detect devices on the network. These devices are wrapped in PlaybackDevice instances which
	/// you can interact with to start playback and control.
	/// </summary>
	/// <seealso cref="ValmeTec.Types.IDeviceDetector" />
	public abstract class DeviceDetectorBase : IDeviceDetector
	{
		/// <summary>
		/// Collection of detected devices. This collection is read-only, because the device detector class is fully
		/// responsible for the contents.
		/// </summary>
		readonly Dictionary<string, PlaybackDevice> knownDevices;

		/// <summary>
		/// Event invoked whenever a new device is detected.
		/// </summary>
		public event Action<PlaybackDevice> OnDeviceDetected;
		/// <summary>
		/// Event invoked whenever a previously known device cannot be reached anymore.
		/// </summary>
		public event Action<PlaybackDevice> OnDeviceDisappeared;

		/// <summary>
		/// When this device detector is paused, new devices are actively discarded. Set this to <c>true</c> to do that.
		/// It is advised, that you pause the device detector when you're updating the UI for example, for which the
		/// current devices is a fixed list of items.
		/// </summary>
		public abstract bool IsPaused { get; set; }
		/// <summary>
		/// Start the device detector.
		/// 
		/// Even though the device detector starts working right after creation, you need to manually call start once
		/// before you can get results.
		/// </summary>
		public abstract void Start();
		/// <summary>
		/// Stop all device detection services.
		/// 
		/// You can restart the device detector by calling <see cref="Start"/> again.
		/// </summary>
		public abstract void Stop();
			
		/// <summary>
		/// Base constructor for device detector classes.
		/// 
		/// This constructor will notify you whenever a playback device has been found using the <see cref="OnDeviceDetected"/>
		/// event. When one disappears, you'll be notify using <see cref="OnDeviceDisappeared"/> event.
		/// </summary>
		protected DeviceDetectorBase() {
			// Built in the base constructor, which runs before any subclass constructor body, so
			// the registry already exists when a subclass starts adding devices. The default
			// string comparer makes keys case-sensitive.
			knownDevices = new Dictionary<string, PlaybackDevice>();
		}

		/// <summary>
		/// Sometimes, state can become unclear or less guaranteed. Call this method to let the device detector know that
		/// something in the network / host environment has changed. Common causes are:
		/// * Time has passed
		/// * Devices were connected / disconnected
		/// * Something o the device's end has changed
		/// </summary>
		public virtual void NotifyNetworkChanged() { /* Do nothing by default */ }

		/// <summary>
		/// Gets the known devices.
		/// </summary>
		/// <value>The known devices.</value>
		public Dictionary<string, PlaybackDevice> KnownDevices {
			get {
				// Hands out the same dictionary instance that the detector updates, so a caller
				// holding it sees later additions and removals rather than a snapshot.
				return knownDevices;
			}
		}

		/// <summary>
		/// Adds a device to the list of known devices.
		/// </summary>
		/// <param name="device">Device.</param>
		protected void addDevice(PlaybackDevice device) {
			// The indexer replaces an entry whose identifier is already present instead of
			// throwing, so rediscovering device "A" leaves one entry holding the newest instance.
			// No event is raised here.
			knownDevices [device.UniqueIdentifier] = device;
		}

		/// <summary>
		/// Removes a device from the list of known devices.
		/// </summary>
		/// <param name="deviceIdentity">Device identity.</param>
		protected void removeDevice(string deviceIdentity) {
			// Removing an identifier that is not present does nothing and returns false, which is
			// discarded here; a null identifier throws ArgumentNullException.
			knownDevices.Remove (deviceIdentity);
		}

		/// <summary>
		/// Removes a device from the list of known devices by its instance.
		/// </summary>
		/// <param name="device">Device.</param>
		protected void removeDevice(PlaybackDevice device) {
			// Removal goes by identifier, so a different instance with the same UniqueIdentifier
			// removes the stored entry.
			removeDevice (device.UniqueIdentifier);
		}

		/// <summary>
		/// Notify interested parties that a device has been discovered on the network.
		/// </summary>
		/// <param name="device">Device.</param>
		protected void fireDeviceDetected(PlaybackDevice device) {
			// An event with no subscribers is null, so invoking it without this check would throw
			// NullReferenceException.
			if (OnDeviceDetected != null) {
				OnDeviceDetected (device);
			}
		}

		/// <summary>
		/// Notify interested parties that a device that was previously discovered could not be reached anymore.
		/// </summary>
		/// <param name="device">Device.</param>
		protected void fireDeviceDisappeared(PlaybackDevice device) {
			// Same null guard as above; listeners run synchronously on the calling thread before
			// this method returns.
			if (OnDeviceDisappeared != null) {
				OnDeviceDisappeared (device);
			}
		}
	}
}
