/*
 * Turns native router results into COM-visible event data: the constructor copies each native
 * value into a managed field once, and the getters return those copies.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using NetLib.COM;
using NativeLayer;

namespace NetLib;

[ClassInterface(ClassInterfaceType.None)]
[ComDefaultInterface(typeof(IOperationFinishedEventArgs))]
[Guid("A4EE4A9F-7207-4070-BFA8-704F9BE92414")]
public class OperationFinishedEventArgs : NetLibEventArgs, IOperationFinishedEventArgs
{
	private Result m_result;

	private IPAddress m_ipAddressPtr;

	private short m_ipPort;

	private string m_uriPtr;

	private int m_hResult;

	internal unsafe OperationFinishedEventArgs(SMNetLibRouterInfo.EResult result, uint routerIpAddress, uint hResult, ushort routerIpPort, char* routerUri)
	{
		m_result = (Result)result;
		// IPAddress(long) reads the value in network byte order, so on little-endian hosts
		// 0x0100007F becomes 127.0.0.1.
		m_ipAddressPtr = new IPAddress(routerIpAddress);
		// These casts are unchecked: HRESULT 0x80004005 becomes -2147467259, and port 65535
		// becomes -1.
		m_hResult = (int)hResult;
		m_ipPort = (short)routerIpPort;
		// Copies characters up to the null terminator; a null pointer gives an empty string.
		m_uriPtr = new string(routerUri);
	}

	public virtual Result OperationResult
	{
		get
		{
			var result = m_result;
			return result;
		}
	}

	public virtual int HResult
	{
		get
		{
			var hResult = m_hResult;
			return hResult;
		}
	}

	public virtual int RouterIpAddress => (int)m_ipAddressPtr.Address;

	public virtual short RouterIpPort
	{
		get
		{
			var ipPort = m_ipPort;
			return ipPort;
		}
	}

	public virtual string RouterURI
	{
		get
		{
			var uriPtr = m_uriPtr;
			return uriPtr;
		}
	}
}
