/*
 * Dual COM interface for the configurator: Start takes the address and port as ints, Start and
 * Cancel return one-byte bools, and GetIPAdapters takes a maxEntries limit.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetLib.COM;

[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[Guid("7856E367-06FC-469b-882C-583A25D52331")]
public interface IPortForwardingConfigurator
{
	[return: MarshalAs(UnmanagedType.U1)]
	bool Start(int ipAddress, int ipPort);

	[return: MarshalAs(UnmanagedType.U1)]
	bool Cancel();

	ConfigurationParams Params { get; }

	ArrayList GetIPAdapters(int maxEntries);
}
