/*
 * Declares the Windows Firewall COM interfaces used to open a port, as a chain of getters: the
 * manager's LocalPolicy gives the policy, its CurrentProfile gives the profile, and that profile's
 * GloballyOpenPorts collection takes a new open-port entry through Add. Each interface is tied to
 * the system COM type by its Guid, and TypeIdentifier lets these local declarations stand equal to
 * the type library's own types. The entry's properties and the two enums carry the values the
 * firewall expects.
 */
namespace NetFwTypeLib
{
	/// <summary>
	/// Start of the chain; the manager object itself has to come from COM activation, since no way
	/// to create it is declared here.
	/// </summary>
	[System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.TypeIdentifier, System.Runtime.InteropServices.Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
	public interface INetFwMgr
	{
		INetFwPolicy LocalPolicy
		{
			[System.Runtime.InteropServices.DispId(1)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			get;
		}
	}
	/// <summary>
	/// Describes one port entry; set Name, Protocol, Port, Scope and Enabled before passing it to
	/// INetFwOpenPorts.Add.
	/// </summary>
	[System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.TypeIdentifier, System.Runtime.InteropServices.Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7")]
	public interface INetFwOpenPort
	{
		string Name
		{
			[System.Runtime.InteropServices.DispId(1)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;
			[System.Runtime.InteropServices.DispId(1)]
			[param: System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}
		NET_FW_IP_PROTOCOL_ Protocol { [System.Runtime.InteropServices.DispId(3)] get; [System.Runtime.InteropServices.DispId(3)] [param: System.Runtime.InteropServices.In] set; }
		/// <summary>
		/// Port is a plain int, so nothing here limits it to the valid TCP or UDP port range.
		/// </summary>
		int Port { [System.Runtime.InteropServices.DispId(4)] get; [System.Runtime.InteropServices.DispId(4)] [param: System.Runtime.InteropServices.In] set; }
		NET_FW_SCOPE_ Scope { [System.Runtime.InteropServices.DispId(5)] get; [System.Runtime.InteropServices.DispId(5)] [param: System.Runtime.InteropServices.In] set; }
		bool Enabled { [System.Runtime.InteropServices.DispId(7)] get; [System.Runtime.InteropServices.DispId(7)] [param: System.Runtime.InteropServices.In] set; }
	}
	[System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.TypeIdentifier, System.Runtime.InteropServices.Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2")]
	public interface INetFwOpenPorts : System.Collections.IEnumerable
	{
		[System.Runtime.InteropServices.DispId(2)]
		void Add([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] INetFwOpenPort Port);

		/// <summary>
		/// DispId -4 is the standard COM id for the enumerator member; the custom marshaler wraps
		/// the returned COM enumerator as a .NET IEnumerator, so the open ports can be walked with
		/// foreach.
		/// </summary>
		[System.Runtime.InteropServices.DispId(-4)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new System.Collections.IEnumerator GetEnumerator();
	}
	[System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.TypeIdentifier, System.Runtime.InteropServices.Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
	public interface INetFwPolicy
	{
		INetFwProfile CurrentProfile
		{
			[System.Runtime.InteropServices.DispId(1)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			get;
		}
	}
	[System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.TypeIdentifier, System.Runtime.InteropServices.Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
	public interface INetFwProfile
	{
		INetFwOpenPorts GloballyOpenPorts
		{
			[System.Runtime.InteropServices.DispId(8)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			get;
		}
	}
	[System.Runtime.InteropServices.TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_IP_PROTOCOL_")]
	public enum NET_FW_IP_PROTOCOL_
	{
		/// <summary>
		/// 6 and 17 are the standard IP protocol numbers for TCP and UDP, so these values must not
		/// be renumbered.
		/// </summary>
		NET_FW_IP_PROTOCOL_TCP = 6,
		NET_FW_IP_PROTOCOL_UDP = 17,
		NET_FW_IP_PROTOCOL_ANY = 256
	}
	[System.Runtime.InteropServices.TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_SCOPE_")]
	public enum NET_FW_SCOPE_
	{
		/// <summary>
		/// No explicit values, so these count up from zero in declaration order and are sent as
		/// those numbers; inserting or reordering a member would change what the firewall receives.
		/// </summary>
		NET_FW_SCOPE_ALL,
		NET_FW_SCOPE_LOCAL_SUBNET,
		NET_FW_SCOPE_CUSTOM,
		NET_FW_SCOPE_MAX
	}
}
