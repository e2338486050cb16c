/*
 * Dual COM interface with a single adapter lookup, GetIPAdapters, which takes a maxEntries count
 * and returns an ArrayList.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetLib.COM;

[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[Guid("C8D39A1E-ED99-4b0f-B7F7-F2ABEAD646C5")]
public interface IUtils
{
	ArrayList GetIPAdapters(int maxEntries);
}
