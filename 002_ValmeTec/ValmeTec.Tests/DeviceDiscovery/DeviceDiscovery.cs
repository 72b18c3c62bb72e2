using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Makaretu.Dns;
using ValmeTec.Devices;
using ValmeTec.Logic;
using ValmeTec.Types;

/// <summary>
/// Advertises an Apple TV and a Chromecast of the same name over mDNS at the address given as
/// argument, lets MainController's detectors find them, then takes the Chromecast off the network.
/// Prints the device list ("type name" lines) after each step, with "--" between.
/// </summary>
static class DeviceDiscovery
{
    static void Main(string[] args)
    {
        var mdns = new MulticastService();
        var advertiser = new ServiceDiscovery(mdns);
        var address = new[] { IPAddress.Parse(args[0]) };
        var appleTv = new ServiceProfile("Den", "_airplay._tcp", 7000, address);
        appleTv.AddProperty("deviceid", "58:55:CA:00:00:01");
        var chromecast = new ServiceProfile("Den", "_googlecast._tcp", 8009, address);
        chromecast.AddProperty("id", "cast-den");
        mdns.Start();
        advertiser.Advertise(appleTv);
        advertiser.Advertise(chromecast);

        var controller = new MainController();
        controller.RegisterDeviceSupport(new AppleTvDeviceSupport());
        controller.RegisterDeviceSupport(new ChromeCastDeviceSupport());
        // The detectors start as MainController.StartController starts them (its StatisticsCollector
        // can't load under Mono).
        var detectors = (IDictionary)typeof(MainController).GetField("m_DeviceDetectorMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
        foreach (IDeviceDetector detector in detectors.Values)
            detector.Start();

        PrintWhen(controller, 2);
        Console.WriteLine("--");
        advertiser.Unadvertise(chromecast);
        PrintWhen(controller, 1);
        Environment.Exit(0);
    }

    static void PrintWhen(MainController controller, int count)
    {
        for (int i = 0; i < 200 && controller.PlaybackDevices.Count() != count; i++)
            Thread.Sleep(50);
        Thread.Sleep(1000);
        foreach (var device in controller.PlaybackDevices.OrderBy(d => d.DeviceType))
            Console.WriteLine(device.DeviceType + " " + device.Name);
    }
}
