/*
 * Implements a simulated device detector on top of DeviceDetectorBase. It is built with a fake
 * device type and keeps several PlaybackDevice fields and a Thread field. Every instance draws its
 * random numbers from one Random shared across the class.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using ValmeTec.Types;

namespace ValmeTec.Devices
{
    public class MockDeviceDetector : DeviceDetectorBase
    {
        /// <summary>
        /// A static constructor runs once before first use, so all detectors share one Random; on
        /// .NET Framework, two Random objects created close together can produce the same sequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static MockDeviceDetector()
        {
            _random = new Random();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MockDeviceDetector(PlaybackDeviceType fakeDeviceType)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Start()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Stop()
        {
        }

        /// <summary>
        /// The getter returns true for every instance and the setter discards its value, so a read
        /// after setting false still gives true.
        /// </summary>
        public override bool IsPaused
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return true; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void randomlyPublishNewDevicesForSomeTime()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void randomlyRequestDeviceDetailsUpdate()
        {
        }

        private PlaybackDeviceType _realDeviceType;
        private PlaybackDevice _playbackDevice;
        private PlaybackDevice _castDevice;
        private PlaybackDevice _webDevice;
        private Thread _threadCheckedOutDevices;
        private static readonly Random _random;
    }
}
