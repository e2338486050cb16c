/*
 * Imports the COM IObjectSafety interface as IUnknown-based. PreserveSig makes both methods return
 * the raw HRESULT as an int instead of throwing, and their pointer parameters require unsafe
 * callers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetLib.COM;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("CB5BDC81-93C1-11cf-8F20-00805F2CD064")]
public interface IObjectSafety
{
	[MethodImpl(MethodImplOptions.PreserveSig)]
	unsafe int GetInterfaceSafetyOptions(_GUID* riid, uint* pdwSupportedOptions, uint* pdwEnabledOptions);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	unsafe int SetInterfaceSafetyOptions(_GUID* riid, uint dwOptionSetMask, uint dwEnabledOptions);
}
