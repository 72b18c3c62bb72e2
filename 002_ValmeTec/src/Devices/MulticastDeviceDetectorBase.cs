/*
 * Discovers devices on the local network by browsing a multicast DNS service type in the "local"
 * domain, and hands each resolved service to ServiceOnResolved, which derived classes override to
 * build their own devices. Start creates a ServiceBrowser using the configured address protocol
 * and the service type from the device type's MulticastDeviceAttribute, then attaches the
 * ServiceAdded handler. The _isPaused flag is shared by Start, Stop, IsPaused and the event
 * handlers. While it is set, newly announced services are dropped instead of resolved, but the
 * browser itself keeps running.
 */
using Mono.Zeroconf;
using ValmeTec.Types;
using ValmeTec.Util;
using System;
using System.Collections.Concurrent;

namespace ValmeTec.Devices
{
    /// <summary>
    /// Base class for all device types that support device detection via multicast protocols.
    /// This currently uses the Zeroconf Service Discovery API to perform device detection tasks, and is implemented over Bonjour.
    /// </summary>
    public class MulticastDeviceDetectorBase : DeviceDetectorBase
    {
        // Zeroconf domain. It's `local` Generally.
        protected const string Domain = "local";

        /// <summary>
        /// Used as the message of the inner InvalidOperationException when Start catches a
        /// TypeInitializationException, which this class treats as Zeroconf being unavailable.
        /// </summary>
        protected const string BonjourMissingExceptionMessage = "No Zeroconf providers could be found or initialized. " +
                                                                      "Necessary daemon may not be running.";
        // IPProtocol for serviceBrowser. Could be ipv4 or ipv6
        protected string _addressProtocol;

        // PlaybackDeviceType for MulticastDeviceDetectorBase :DeviceDetectorBase.
        protected PlaybackDeviceType _playbackDeviceType;

        /// <summary>
        /// Cleared by Start, set by Stop or the IsPaused setter, and read at the top of
        /// Service_Added and Service_Removed so that announcements arriving while paused are
        /// ignored.
        /// </summary>
        private bool _isPaused;

        // Singleton for serviceBrowser which used to query devices with specific service type in Start()
        private ServiceBrowser _serviceBrowser;

        /// <summary>
        /// addressProtocol must exactly match the name of an AddressProtocol enum member, because
        /// InitiateDeviceSearch parses it with Enum.Parse; an unknown name only throws an
        /// ArgumentException once Start runs, not here.
        /// </summary>
        public MulticastDeviceDetectorBase(string addressProtocol, PlaybackDeviceType playbackDeviceType) : base()
        {
            // Following are param initialization stuff.
            _playbackDeviceType = playbackDeviceType;
            _isPaused = false;
            _addressProtocol = addressProtocol;
        }

        /// <summary>
        /// Begin to detect any device.
        /// <summary/>
        public override void Start()
        {
            // The pause flag is cleared before the browser exists so that services announced at
            // once are not dropped. A TypeInitializationException is rethrown with the device
            // type's GetEnumValue result as the type name and the missing-provider message wrapped
            // inside.
            try
            {
                // This two action is necessary
                _isPaused = false;
                InitiateDeviceSearch();
                // This dereferences _serviceBrowser, so InitiateDeviceSearch must have run first,
                // or it fails with a NullReferenceException.
                ServiceBrowser_ServiceAdded();
            }
            catch (TypeInitializationException ex)
            {
                throw new TypeInitializationException(_playbackDeviceType.GetEnumValue(), new InvalidOperationException(BonjourMissingExceptionMessage, ex));
            }
        }
        /// <summary>
        /// Setup serviceBrowser to query devices in local area network
        /// </summary>
        private void InitiateDeviceSearch()
        {
            // Each Start builds a new browser and replaces the field, so the handler wiring in
            // ServiceBrowser_ServiceAdded always applies to the newest instance.
            _serviceBrowser = new ServiceBrowser();
            _serviceBrowser.Browse(0, ((AddressProtocol)Enum.Parse(typeof(AddressProtocol), _addressProtocol)), _playbackDeviceType.GetAttribute<MulticastDeviceAttribute>().ServiceType, Domain);
        }

        public override void Stop()
        {
            //Just set the serviceBrowser is busy so it will stop processing the result.
            _isPaused = true;
        }

        /// <summary>
        /// Indicates if the device detection process is paused or resumed.
        /// </summary>
        public override bool IsPaused
        {
            get
            {
                return _isPaused;
            }
            set
            {
                _isPaused = value;
            }
        }

        public override void NotifyNetworkChanged()
        {
        }
        /// <summary>
        /// Handle message from service browser. It implies device added message
        /// </summary>
        private void ServiceBrowser_ServiceAdded()
        {
            // Removing before adding leaves exactly one Service_Added subscription on this browser
            // even if the method runs twice, and removing a handler that is not attached has no
            // effect.
            _serviceBrowser.ServiceAdded -= new EventHandler<ServiceBrowseEventArgs>(Service_Added);
            _serviceBrowser.ServiceAdded += new EventHandler<ServiceBrowseEventArgs>(Service_Added);
        }
        private void Service_Added(object o, ServiceBrowseEventArgs args)
        {
            // Unless paused, only IPv4 announcements go on to resolution; IPv6 announcements are
            // dropped whatever _addressProtocol was set to.
            if (_isPaused) { return; }
            
            // Remove the ipv6 device
            if (args.Service.AddressProtocol == AddressProtocol.IPv6) {
                return;
            }

            // The Resolved handler is attached before Resolve is called, so a resolution that
            // completes immediately is still delivered to ServiceOnResolved.
            args.Service.Resolved += ServiceOnResolved;
            args.Service.Resolve();
        }
        /// <summary>
        /// Some device has been removed from the list.
        /// </summary>
        private void Service_Removed(object o, ServiceBrowseEventArgs args)
        {
            if (_isPaused) { return; }
        }
        /// <summary>
        /// This part needs different implementation, for some devices may have simialr service type
        /// </summary>
        /// <param name="o">Self explanatory</param>
        /// <param name="args">Same</param>
        protected virtual void ServiceOnResolved(object o, ServiceResolvedEventArgs args) {         
        }
    }
}
