/*
 * Dual COM interface reporting how an operation ended: its Result and HRESULT plus the router's
 * address, port and URI, all read-only.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetLib.COM;

[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[Guid("7994AE61-4EE1-41a8-9B16-238EB9283A53")]
public interface IOperationFinishedEventArgs
{
	Result OperationResult { get; }

	int HResult { get; }

	int RouterIpAddress { get; }

	short RouterIpPort { get; }

	string RouterURI { get; }
}
