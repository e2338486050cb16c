/*
 * Dual COM interface carrying a progress Status plus two plain integer parameters, all read-only.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetLib.COM;

[Guid("9F21FDFC-CC41-45ce-9DBF-6FB0540883CB")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IStatusUpdatedEventArgs
{
	Status OperationStatus { get; }

	int Param1 { get; }

	int Param2 { get; }
}
