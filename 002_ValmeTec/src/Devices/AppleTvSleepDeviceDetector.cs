/*
 * Handles resolved multicast services for sleeping Apple TVs by sending a wake-on-LAN packet to
 * the MAC of the first address target, instead of reporting a device.
 */
namespace ValmeTec.Devices
{
    using Broadcast;
    using Helpers;
    using Mono.Zeroconf;
    using ValmeTec.Types;
    /// <summary>
    /// Looks for Apple TV's that are asleep (and able to be woken up). Once woken, the next detection cycle will be able to see it.
    /// </summary>
    public class AppleTvSleepDeviceDetector : MulticastDeviceDetectorBase
    {
        protected override void ServiceOnResolved(object o, ServiceResolvedEventArgs args)
        {
            var service = (NetService) o;
            var target = args.Service.NetworkAddressTargets[0];
            Logger.Info("Found Apple TV that is asleep on {0}", target);

            // Runs on a background task so the resolve callback returns at once; no device is
            // raised here.
            System.Threading.Tasks.Task.Factory.StartNew(() => WakeOnLan.Send(WakeOnLan.Apple, target.MACAddress));
        }
    }
}
