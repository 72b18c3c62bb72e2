/*
 * Makes sure a named TCP port is open in the current profile of the Windows firewall, through its
 * COM interfaces. GetFirewallRule looks up an open-port entry by name. EnsureFirewallRuleIsPresent
 * either updates and enables that entry or adds a new one open to all addresses.
 */
using System;
using NetFwTypeLib;

namespace ValmeTec.Updates
{
	public class Firewall
	{
		public static void EnsureFirewallRuleIsPresent(string ruleName, int port)
		{
			INetFwOpenPort doorToOpen = GetFirewallRule(ruleName);
			if (doorToOpen != null)
			{
				doorToOpen.Port = port;
				doorToOpen.Enabled = true;
				return;
			}

			INetFwMgr firewallMgr = (NetFwTypeLib.INetFwMgr)System.Activator.CreateInstance(System.Type.GetTypeFromProgID("HNetCfg.FwMgr"));
			INetFwOpenPort newDoorToOpen = (NetFwTypeLib.INetFwOpenPort)System.Activator.CreateInstance(System.Type.GetTypeFromProgID("HNetCfg.FWOpenPort"));
			newDoorToOpen.Scope = NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
			newDoorToOpen.Enabled = true;
			newDoorToOpen.Protocol = NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
			newDoorToOpen.Name = ruleName;
			newDoorToOpen.Port = port;
			INetFwProfile profile = firewallMgr.LocalPolicy.CurrentProfile;
			profile.GloballyOpenPorts.Add(newDoorToOpen);
		}

		public static INetFwOpenPort GetFirewallRule(string ruleName)
		{
			Type objFwMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr");
			INetFwMgr firewallMgr = (INetFwMgr)Activator.CreateInstance(objFwMgr);
			INetFwOpenPorts ports = firewallMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts;
			// The name match is exact and case-sensitive; the first match wins, and null means
			// there is no entry with that name.
			foreach (INetFwOpenPort rule in ports)
			{
				if (rule.Name == ruleName)
				{
					return rule;
				}
			}
			return null;
		}
	}
}
