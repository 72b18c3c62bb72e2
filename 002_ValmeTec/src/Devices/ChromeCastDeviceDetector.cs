/*
 * Builds a Chromecast playback device from each resolved multicast service, using the "md" TXT
 * record to tell audio-only models from video ones and attaching the Rx and Tx ports from
 * Belranex.Services.
 */
namespace ValmeTec.Devices
{
    using Broadcast;
    using Helpers;
    using Mono.Zeroconf;
    using System;
    using System.Linq;
    using ValmeTec.Types;

    public class ChromeCastDeviceDetector : MulticastDeviceDetectorBase
    {
        protected override void ServiceOnResolved(object o, ServiceResolvedEventArgs args)
        {
            var service = (NetService)o;
            var target = args.Service.NetworkAddressTargets[0];

            // defaults (in case of invalid response packets)
            var nicName = "Chromecast.";
            // Starts as the video model; only the model check below can change it.
            var chromecastType = HardwareType.ChromeCast;
            var id = GetDeviceId(args.Service.TxtRecord);

            // parse chromecast type from device description
            if ((args.Service.TxtRecord.GetValueString("md") ?? "").Contains("Audio"))
                chromecastType = HardwareType.ChromeCastAudio;
            
            // define ports
            var device = new PlaybackDevice(nicName, target, id, Belranex.Services.RxPort.Value, Belranex.Services.TxPort.Value, chromecastType);
            RaiseDeviceLocated(device);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetDeviceId(ITxtRecord a)
        {
            // The "id" value is the device id.
            return (a.GetValueString("id")).ToString();
        }
    }
}
