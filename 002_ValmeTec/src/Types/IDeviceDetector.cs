/*
 * Device search contract: Start and Stop bound the search, and the two events report each
 * PlaybackDevice as it appears or disappears.
 */
using System;

namespace ValmeTec.Types
{
    public interface IDeviceDetector
    {
        void Start();
        void Stop();

        bool IsPaused { get; set; }
        void NotifyNetworkChanged();

        event Action<PlaybackDevice> OnDeviceDetected;
        event Action<PlaybackDevice> OnDeviceDisappeared;
    }
}
