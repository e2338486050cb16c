/*
 * Dispatch-only event interface with one callback at DispId 1, passing the sender, an EventId and
 * event data typed as the NetLibEventArgs base class.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetLib.COM;

[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[Guid("721B97BF-1B04-44c9-B1F8-F95E6F1E4F42")]
public interface IPortForwardingConfiguratorEvents
{
	[DispId(1)]
	void ConfiguratorEvent(PortForwardingConfigurator senderPtr, EventId eventId, NetLibEventArgs eventArgsPtr);
}
