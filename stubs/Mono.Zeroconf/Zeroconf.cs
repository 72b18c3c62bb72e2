/*
 * Replacement for Mono.Zeroconf (not served here), with only the members the program calls. A
 * ServiceBrowser browses one DNS-SD service type and resolves each instance it finds into its
 * name, TXT record and host addresses. The mDNS work is handed on to Makaretu.Dns.Multicast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Makaretu.Dns;

namespace Mono.Zeroconf
{
    public enum AddressProtocol { Any, IPv4, IPv6 }

    public delegate void ServiceBrowseEventHandler(object o, ServiceBrowseEventArgs args);
    public delegate void ServiceResolvedEventHandler(object o, ServiceResolvedEventArgs args);

    public class ServiceBrowseEventArgs : EventArgs
    {
        public ServiceBrowseEventArgs(IResolvableService service) { Service = service; }
        public IResolvableService Service { get; }
    }

    public class ServiceResolvedEventArgs : EventArgs
    {
        public ServiceResolvedEventArgs(IResolvableService service) { Service = service; }
        public IResolvableService Service { get; }
    }

    public class TxtRecordItem
    {
        public TxtRecordItem(string key, byte[] valueRaw) { Key = key; ValueRaw = valueRaw; }
        public string Key { get; }
        public byte[] ValueRaw { get; }
    }

    public interface ITxtRecord
    {
        TxtRecordItem this[string key] { get; }
    }

    public interface IResolvableService
    {
        string Name { get; }
        AddressProtocol AddressProtocol { get; }
        ITxtRecord TxtRecord { get; }
        IPHostEntry HostEntry { get; }
        event ServiceResolvedEventHandler Resolved;
        void Resolve();
    }

    class TxtRecord : ITxtRecord
    {
        readonly Dictionary<string, TxtRecordItem> items = new Dictionary<string, TxtRecordItem>(StringComparer.OrdinalIgnoreCase);

        public TxtRecord(IEnumerable<string> strings)
        {
            foreach (var entry in strings)
            {
                int equals = entry.IndexOf('=');
                string key = equals < 0 ? entry : entry.Substring(0, equals);
                string value = equals < 0 ? "" : entry.Substring(equals + 1);
                // Values are re-encoded as UTF-8 from the strings the DNS library hands over, so
                // ValueRaw may not be the exact bytes of the TXT record. The real TxtRecordItem
                // gives those bytes as received.
                items[key] = new TxtRecordItem(key, Encoding.UTF8.GetBytes(value));
            }
        }

        public TxtRecordItem this[string key] => items.TryGetValue(key, out var item) ? item : null;
    }

    class BrowseService : IResolvableService
    {
        readonly MulticastService mdns;
        readonly DomainName instanceName;
        readonly List<ResourceRecord> records = new List<ResourceRecord>();
        bool isResolved;

        public BrowseService(MulticastService mdns, DomainName instanceName)
        {
            this.mdns = mdns;
            this.instanceName = instanceName;
            Name = instanceName.Labels[0];
        }

        public string Name { get; }
        /// <summary>
        /// Always IPv4 here, and HostEntry holds only A-record addresses. The real library can
        /// resolve IPv6 addresses as well, depending on the address protocol asked for.
        /// </summary>
        public AddressProtocol AddressProtocol => AddressProtocol.IPv4;
        public ITxtRecord TxtRecord { get; private set; }
        public IPHostEntry HostEntry { get; private set; }
        public event ServiceResolvedEventHandler Resolved;

        public void Resolve()
        {
            mdns.AnswerReceived += OnAnswer;
            mdns.SendQuery(instanceName, DnsClass.IN, DnsType.SRV);
            mdns.SendQuery(instanceName, DnsClass.IN, DnsType.TXT);
        }

        public void Detach()
        {
            mdns.AnswerReceived -= OnAnswer;
        }

        internal void Take(Message message)
        {
            lock (records)
            {
                if (isResolved)
                    return;
                records.AddRange(message.Answers.Concat(message.AdditionalRecords));
                var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instanceName);
                var txt = records.OfType<TXTRecord>().FirstOrDefault(r => r.Name == instanceName);
                if (srv == null || txt == null)
                    return;
                var addresses = records.OfType<ARecord>().Where(r => r.Name == srv.Target).Select(r => r.Address).Distinct().ToArray();
                if (addresses.Length == 0)
                {
                    mdns.SendQuery(srv.Target, DnsClass.IN, DnsType.A);
                    return;
                }
                isResolved = true;
                TxtRecord = new TxtRecord(txt.Strings);
                HostEntry = new IPHostEntry { HostName = srv.Target.ToString(), AddressList = addresses };
            }
            Detach();
            Resolved?.Invoke(this, new ServiceResolvedEventArgs(this));
        }

        void OnAnswer(object sender, MessageEventArgs e)
        {
            Take(e.Message);
        }
    }

    public class ServiceBrowser : IEnumerable<IResolvableService>, IDisposable
    {
        readonly Dictionary<DomainName, BrowseService> services = new Dictionary<DomainName, BrowseService>();
        MulticastService mdns;
        ServiceDiscovery discovery;
        DomainName serviceType;

        public event ServiceBrowseEventHandler ServiceAdded;
        public event ServiceBrowseEventHandler ServiceRemoved;

        /// <summary>
        /// interfaceIndex and addressProtocol are ignored. Browsing covers every interface the
        /// multicast service finds, and the query for the service type is sent again each time a
        /// new interface appears.
        /// </summary>
        public void Browse(uint interfaceIndex, AddressProtocol addressProtocol, string regtype, string domain)
        {
            serviceType = DomainName.Join(regtype, domain);
            mdns = new MulticastService();
            discovery = new ServiceDiscovery(mdns);
            discovery.ServiceInstanceDiscovered += OnDiscovered;
            discovery.ServiceInstanceShutdown += OnShutdown;
            mdns.NetworkInterfaceDiscovered += (s, e) => discovery.QueryServiceInstances(regtype);
            mdns.Start();
        }

        void OnDiscovered(object sender, ServiceInstanceDiscoveryEventArgs e)
        {
            BrowseService service;
            lock (services)
            {
                if (e.ServiceInstanceName.Parent() != serviceType || services.ContainsKey(e.ServiceInstanceName))
                    return;
                service = new BrowseService(mdns, e.ServiceInstanceName);
                services[e.ServiceInstanceName] = service;
            }
            ServiceAdded?.Invoke(this, new ServiceBrowseEventArgs(service));
            service.Take(e.Message);
        }

        void OnShutdown(object sender, ServiceInstanceShutdownEventArgs e)
        {
            BrowseService service;
            lock (services)
            {
                if (!services.TryGetValue(e.ServiceInstanceName, out service))
                    return;
                services.Remove(e.ServiceInstanceName);
            }
            service.Detach();
            ServiceRemoved?.Invoke(this, new ServiceBrowseEventArgs(service));
        }

        public IEnumerator<IResolvableService> GetEnumerator()
        {
            lock (services)
                return services.Values.Cast<IResolvableService>().ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            discovery?.Dispose();
            mdns?.Stop();
            discovery = null;
            mdns = null;
        }
    }
}
