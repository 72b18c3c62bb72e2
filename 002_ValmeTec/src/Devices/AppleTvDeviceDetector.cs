/*
 * Reports each resolved multicast service as a playback device named after the service, at its
 * first address target.
 */
namespace ValmeTec.Devices
{
    using Helpers;
    using Mono.Zeroconf;
    using ValmeTec.Types;

    public class AppleTvDeviceDetector : MulticastDeviceDetectorBase
    {
        protected override void ServiceOnResolved(object o, ServiceResolvedEventArgs args)
        {
            var service = (NetService) o;
            // Any address targets after the first are ignored.
            var target = args.Service.NetworkAddressTargets[0];

            var device = new PlaybackDevice(service.Name, target, service);
            RaiseDeviceLocated(device);
        }
    }
}
