/*
 * Turns Google Cast services found over multicast DNS into Chromecast playback devices. The base
 * class browses for the service type given here, and once a service resolves, the override below
 * builds a device from its TXT record and host entry.
 */
using System.Text;
using Mono.Zeroconf;
using ValmeTec.Types;

namespace ValmeTec.Devices
{
    public class ChromeCastDeviceDetector : MulticastDeviceDetectorBase
    {
        public ChromeCastDeviceDetector()
            : base(
            serviceType: "_googlecast._tcp",
            PlaybackDeviceType: Types.PlaybackDeviceType.Chromecast)
        { }

        protected override void ServiceOnResolved(object o, ServiceResolvedEventArgs args)
        {
            var service = args.Service;
            // The TXT record's id entry becomes the registry key, so later resolutions of the same
            // device find one entry.
            var id = Encoding.UTF8.GetString(service.TxtRecord["id"].ValueRaw);

            addDevice(new PlaybackDevice(
                deviceIdentity: id,
                name: service.Name,
                deviceType: _playbackDeviceType,
                ipAddress: service.HostEntry.AddressList[0],
                priority: 1.00));
        }
    }
}
