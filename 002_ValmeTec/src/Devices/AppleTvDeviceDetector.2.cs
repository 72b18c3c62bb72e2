/*
 * Turns AirPlay services found over multicast DNS into Apple TV playback devices. The base class
 * browses for the service type given here, and once a service resolves, the override below builds
 * a device from its TXT record and host entry.
 */
using Mono.Zeroconf;
using ValmeTec.Types;
using System.Text;

namespace ValmeTec.Devices
{
    public class AppleTvDeviceDetector : MulticastDeviceDetectorBase
    {
        public AppleTvDeviceDetector()
            : base(
            serviceType: "_airplay._tcp",
            PlaybackDeviceType: Types.PlaybackDeviceType.AppleTv)
        { }

        protected override void ServiceOnResolved(object o, ServiceResolvedEventArgs args)
        {
            var service = args.Service;
            // The TXT record's deviceid entry becomes the registry key, so later resolutions of
            // the same device find one entry.
            var id = Encoding.UTF8.GetString(service.TxtRecord["deviceid"].ValueRaw);

            addDevice(new PlaybackDevice(
                deviceIdentity: id,
                name: service.Name,
                deviceType: _playbackDeviceType,
                ipAddress: service.HostEntry.AddressList[0],
                priority: 1.00));
        }
    }
}
