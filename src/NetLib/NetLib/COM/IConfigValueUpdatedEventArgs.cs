/*
 * Dual COM interface giving read-only access to the key and value of an updated configuration
 * entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetLib.COM;

[Guid("A62CFD8D-3CA1-459f-8D69-452544C524CD")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IConfigValueUpdatedEventArgs
{
	string Key { get; }

	string Value { get; }
}
