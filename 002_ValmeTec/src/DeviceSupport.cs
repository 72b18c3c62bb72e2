/*
 * Lists the device detectors the application knows about; each read builds a new list of the three
 * detectors in this order.
 */
using ValmeTec.Devices;
using System.Collections.Generic;
using ValmeTec.Types;

namespace ValmeTec
{
    public static class DeviceSupport
    {
        public static IEnumerable<IDeviceSupport> KnownDeviceDetectors
        {
			get{
                return new List<IDeviceSupport>(){new OnScreenDeviceSupport(), new AppleTvDeviceSupport(), new ChromeCastDeviceSupport()};
			}
        }
    }
}
