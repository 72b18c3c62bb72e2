/*
 * Discovers devices by browsing multicast DNS for one service type in the local domain over IPv4.
 * Start creates the browser if needed and begins browsing. Each added service is resolved and
 * handed to the subclass's ServiceOnResolved, which builds the device. Removed services mark
 * matching known devices as gone. Stop disposes the browser, so a later Start creates a fresh one.
 * While the detector is paused, add and remove notifications are dropped, not queued, and nothing
 * replays them.
 */
using Mono.Zeroconf;
using System;
using System.Linq;

namespace ValmeTec.Devices
{
    public class MulticastDeviceDetectorBase : DeviceDetectorBase
    {
        protected const string Domain = "local";
        protected const string BonjourMissingExceptionMessage = "No Zeroconf providers could be found or initialized. Necessary daemon may not be running.";
        protected string _addressProtocol;
        protected string _serviceType;
        protected Types.PlaybackDeviceType _playbackDeviceType;
        private bool _isPaused;
        private ServiceBrowser _serviceBrowser;

        public MulticastDeviceDetectorBase(string serviceType, Types.PlaybackDeviceType PlaybackDeviceType)
        {
            _serviceType = serviceType;
            _playbackDeviceType = PlaybackDeviceType;
        }

        public override void Start()
        {
            // Starting also clears the pause flag, so a paused detector resumes on Start.
            _isPaused = false;
            createBrowser();
        }

        private void createBrowser()
        {
            try
            {
                // The browser and its handlers are created once, so repeated Start calls don't
                // subscribe twice.
                if (_serviceBrowser == null)
                {
                    _serviceBrowser = new ServiceBrowser();
                    _serviceBrowser.ServiceAdded += new ServiceBrowseEventHandler(serviceBrowserOnServiceAdded);
                    _serviceBrowser.ServiceRemoved += new ServiceBrowseEventHandler(serviceBrowserOnServiceRemoved);
                }
                _serviceBrowser.Browse(0, AddressProtocol.IPv4, _serviceType, Domain);
            }
            catch (Exception exception)
            {
                // A missing Zeroconf daemon is recognised only by this exact message text. In that
                // case Start returns with no browsing; any other failure propagates to the caller.
                if (exception.Message == BonjourMissingExceptionMessage)
                {
                    // Bonjour Service is Missing
                    return;
                }
                throw exception;
            }
        }

        public override void Stop()
        {
            disposeBrowser();
        }

        public override bool IsPaused
        {
            get { return _isPaused; }
            set { _isPaused = value; }
        }

        public override void NotifyNetworkChanged()
        {

        }

        private void disposeBrowser()
        {
            if (_serviceBrowser != null)
            {
                // Removing with fresh delegate instances works because delegates compare equal
                // when their target and method match.
                _serviceBrowser.ServiceAdded -= new ServiceBrowseEventHandler(serviceBrowserOnServiceAdded);
                _serviceBrowser.ServiceRemoved -= new ServiceBrowseEventHandler(serviceBrowserOnServiceRemoved);
                _serviceBrowser.Dispose();
                _serviceBrowser = null;
            }
        }

        private void serviceBrowserOnServiceRemoved(object sender, ServiceBrowseEventArgs args)
        {
            if (_isPaused) return;
            // Detaching here keeps a late resolution from re-adding a service that has just gone.
            args.Service.Resolved -= new ServiceResolvedEventHandler(ServiceOnResolved);
            // Matching is by service name, not identity, so every known device with that name is
            // marked gone. The list is materialised first.
            foreach (var device in KnownDevices.Values.Where(device => device.Name == args.Service.Name).ToList())
                removeDevice(device);
        }

        private void serviceBrowserOnServiceAdded(object sender, ServiceBrowseEventArgs args)
        {
            if (_isPaused) return;
            // Subscribing before Resolve is called ensures the resolved event can't fire
            // unobserved.
            args.Service.Resolved += new ServiceResolvedEventHandler(ServiceOnResolved);
            args.Service.Resolve();
        }

        protected virtual void ServiceOnResolved(object o, ServiceResolvedEventArgs args)
        {
            // Any subclass that doesn't override this throws on the first resolved service, so it
            // never adds a device.
            throw new NotImplementedException("Each DeviceDetecter must implement an individual ServiceOnResolved");
        }
    }
}
