/*
 * Lists IP adapter addresses from the native layer as an ArrayList of int, and answers COM
 * object-safety queries the same way PortForwardingConfigurator does.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using NetLib.COM;
using NativeLayer;

namespace NetLib;

[Guid("A5B69564-B24F-4a6f-8260-F98E7A18843E")]
[ClassInterface(ClassInterfaceType.None)]
[ComDefaultInterface(typeof(IUtils))]
public partial class Utils : IUtils, IObjectSafety
{
	public virtual unsafe ArrayList GetIPAdapters(int maxEntries)
	{
		// A negative maxEntries throws OverflowException here; with zero, fixed yields a null
		// pointer for the native call.
		var addresses = new uint[maxEntries];
		int count;
		fixed (uint* addressesPtr = addresses)
		{
			count = Module1.SMNetLibGetIPAdapters(addressesPtr, maxEntries);
		}
		var adapters = new ArrayList();
		for (var i = 0; i < count; i++)
		{
			// The unchecked cast keeps the bits, so an address above int.MaxValue comes out
			// negative.
			adapters.Add((int)addresses[i]);
		}
		return adapters;
	}

	public virtual unsafe int GetInterfaceSafetyOptions(_GUID* iidRef, uint* supportedOptionsPtr, uint* enabledOptionsPtr)
	{
		*supportedOptionsPtr = 3;
		*enabledOptionsPtr = 3;
		var result = 0;
		return result;
	}

	public virtual unsafe int SetInterfaceSafetyOptions(_GUID* iidRef, uint optionsToSet, uint enabledOptions)
	{
		var result = 0;
		return result;
	}
}
