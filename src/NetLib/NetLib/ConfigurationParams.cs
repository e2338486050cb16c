/*
 * Exposes one zeroed native SMNetLibRouterInfo block through COM-visible properties. Each string
 * setter frees the old native copy and stores a new one. Flags and strings written here are what
 * SMNetLibConfigurePortForwarding reads.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using NetLib.COM;
using NativeLayer;

namespace NetLib;

[Guid("3BC4252C-7B59-4b57-8B30-616C4259256E")]
[ClassInterface(ClassInterfaceType.None)]
[ComDefaultInterface(typeof(IConfigurationParams))]
public class ConfigurationParams : IConfigurationParams, IDisposable
{
	private unsafe SMNetLibRouterInfo* m_routerInfoPtr = Module1.SMNetLibCreateRouterInfo();

	internal unsafe SMNetLibRouterInfo* NativeRouterInfo => m_routerInfoPtr;

	/// <summary>
	/// nHostIpAddress is in IPAddress.Address byte order, so it converts back without swapping.
	/// </summary>
	public virtual unsafe IPAddress HostIpAddress => new(m_routerInfoPtr->nHostIpAddress);

	/// <summary>
	/// The ushort is reinterpreted as a short, so ports above 32767 come out negative: 50000 reads
	/// as -15536.
	/// </summary>
	public virtual unsafe short HostIpPort => (short)m_routerInfoPtr->nHostIpPort;

	public virtual unsafe string UserName
	{
		get => Module1.SMNetLibGetString(m_routerInfoPtr->tszUserNamePtr);
		set => Module1.SMNetLibSetString(&m_routerInfoPtr->tszUserNamePtr, value);
	}

	public virtual unsafe string Password
	{
		get => Module1.SMNetLibGetString(m_routerInfoPtr->tszPasswordPtr);
		set => Module1.SMNetLibSetString(&m_routerInfoPtr->tszPasswordPtr, value);
	}

	public virtual unsafe string UpdateURL
	{
		get => Module1.SMNetLibGetString(m_routerInfoPtr->tszUpdateURLPtr);
		set => Module1.SMNetLibSetString(&m_routerInfoPtr->tszUpdateURLPtr, value);
	}

	public virtual unsafe string LogFileName
	{
		get => Module1.SMNetLibGetString(m_routerInfoPtr->tszLogFileNamePtr);
		set => Module1.SMNetLibSetString(&m_routerInfoPtr->tszLogFileNamePtr, value);
	}

	public virtual unsafe ConfigurationFlags Flags
	{
		get => (ConfigurationFlags)m_routerInfoPtr->nFlags;
		set => m_routerInfoPtr->nFlags = (int)value;
	}

	/// <summary>
	/// Nulling the pointer makes a second Dispose do nothing, instead of freeing the block twice.
	/// </summary>
	public unsafe void Dispose()
	{
		if (m_routerInfoPtr != null)
		{
			Module1.SMNetLibDestroyRouterInfo(m_routerInfoPtr);
			m_routerInfoPtr = null;
		}
	}
}
