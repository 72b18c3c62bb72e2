/*
 * Simulates device discovery for one device type. The constructor builds three fixed fake devices
 * of that type, and Start runs a background thread that reports them through addDevice after
 * random delays, then withdraws the second through removeDevice. Stop aborts that thread. Pausing
 * is not supported: IsPaused reads false and ignores writes.
 */
using ValmeTec.Types;
using ValmeTec.Utils;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;

namespace ValmeTec.Devices
{
	/// <summary>
	/// Mock device detector for testing
	/// </summary>
	public class MockDeviceDetector : DeviceDetectorBase
	{
		private PlaybackDeviceType _deviceType = PlaybackDeviceType.Unknown;
		private PlaybackDevice _testingDevice = null;
		private PlaybackDevice _testingDevice2 = null;
		private PlaybackDevice _testingDevice3 = null;
		private Thread thread = null;
		private static readonly Random _random = new Random();

		/// <summary>
		/// Constructor
		/// </summary>
		public MockDeviceDetector(PlaybackDeviceType deviceType)
		{
			this._deviceType = deviceType;
			this.LoadFakeDevices();
		}

		/// <summary>
		/// Start
		/// </summary>
		public override void Start()
		{
			thread = new Thread(DiscoverDevices);
			thread.Start();
		}

		/// <summary>
		/// Stop
		/// </summary>
		public override void Stop()
		{
			try
			{
				// Stop must follow Start, since thread is null until Start sets it; the finally
				// clears it so a later Start creates a fresh thread.
				thread.Abort();
			}
			finally
			{
				thread = null;
			}
		}

		/// <summary>
		/// Indicates whether device detection process has been recently paused
		/// </summary>
		public override bool IsPaused
		{
			get
			{
				return false;
			}
			set
			{
				// Do nothing
			}
		}

		private void LoadFakeDevices()
		{
			var desc = _deviceType.ToUserReadableString();

			// Each id is the readable type name plus a fixed suffix, so a type reading "X" gives
			// ids "X_abc1", "X_xyz7" and "X_jkl9".
			this._testingDevice = new PlaybackDevice(desc + "_abc1", "Bob's Bedroom " + desc, _deviceType, new System.Net.IPAddress(111), 2);
			this._testingDevice2 = new PlaybackDevice(desc + "_xyz7", "Ted's Kitchen " + desc, _deviceType, new System.Net.IPAddress(222), 1);
			this._testingDevice3 = new PlaybackDevice(desc + "_jkl9", "Carol's Lounge " + desc, _deviceType, new System.Net.IPAddress(333), 3);
		}

		private void DiscoverDevices()
		{
			// Random.Next excludes its upper bound, so the first device appears 0.5 to just under
			// 3 s after Start, the second within 0.5 s after it, the third 2 to 6 s later, and the
			// second is removed 8 to 12 s after that.
			Thread.Sleep(_random.Next(500, 3000));

			this.addDevice(this._testingDevice);

			Thread.Sleep(_random.Next(0, 500));

			this.addDevice(this._testingDevice2);

			Thread.Sleep(_random.Next(2000, 6000));

			this.addDevice(this._testingDevice3);

			Thread.Sleep(_random.Next(8000, 12000));

			this.removeDevice(this._testingDevice2);
		}
	}
}
