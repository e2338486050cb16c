/*
 * Dual COM interface exposing the CancelLogin flag; its U1 marshaling attributes must match those
 * on the implementing class.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetLib.COM;

[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[Guid("D3F103F5-0713-4d25-9A4D-1B991D3704F8")]
public interface IAuthenticationRequestedEventArgs
{
	bool CancelLogin
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get;
		[param: MarshalAs(UnmanagedType.U1)]
		set;
	}
}
