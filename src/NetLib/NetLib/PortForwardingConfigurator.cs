/*
 * Runs port forwarding configuration through the native layer on a background thread and reports
 * progress to managed and COM clients as events. The constructor creates a ConfigurationParams and
 * wires a NetLibEventTranslator to it. It then registers a native callback handler whose pointer
 * is stored in the native router info, so callbacks come back through the translator into the On*
 * methods. Start fills the host fields and launches DoConfiguration, which raises the finish
 * events. Cancel asks the native layer to stop, and Dispose waits for the worker and frees the
 * native objects. Each notification is raised first as the generic ConfiguratorEvent, then as its
 * typed event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using NetLib.COM;
using NativeLayer;

namespace NetLib;

[Guid("6ABAB802-80B4-4485-BD62-929508D638D4")]
[ComDefaultInterface(typeof(IPortForwardingConfigurator))]
[ComSourceInterfaces(typeof(IPortForwardingConfiguratorEvents))]
[ClassInterface(ClassInterfaceType.None)]
public partial class PortForwardingConfigurator : IPortForwardingConfigurator, IObjectSafety, IDisposable
{
	[ComVisible(false)]
	public delegate void OperationStartedHandler();

	[ComVisible(false)]
	public delegate void StatusUpdatedHandler(StatusUpdatedEventArgs eventArgsPtr);

	[ComVisible(false)]
	public delegate void ConfigValueUpdatedHandler(ConfigValueUpdatedEventArgs eventArgsPtr);

	[ComVisible(false)]
	public delegate void AuthenticationRequestedHandler(AuthenticationRequestedEventArgs eventArgsPtr);

	[ComVisible(false)]
	public delegate void OperationFinishedHandler(OperationFinishedEventArgs eventArgsPtr);

	[ComVisible(false)]
	public delegate void ConfiguratorEventHandler(PortForwardingConfigurator senderPtr, EventId eventId, NetLibEventArgs eventArgsPtr);

	private OperationStartedHandler OperationStartedEvent;

	private StatusUpdatedHandler StatusUpdatedEvent;

	private ConfigValueUpdatedHandler ConfigValueUpdatedEvent;

	private AuthenticationRequestedHandler AuthenticationRequestedEvent;

	private OperationFinishedHandler OperationFinishedEvent;

	private ConfiguratorEventHandler ConfiguratorEventEvent;

	private ConfiguratorEventHandler m_handlersPtr;

	/// <summary>
	/// Holds the worker from the latest Start and stays set after that thread ends; Start and
	/// Cancel read its ThreadState to decide whether an operation is running.
	/// </summary>
	private Thread m_workingThreadPtr;

	private NetLibEventTranslator m_eventTranslatorPtr;

	private unsafe CNetLibCallbackHandler* m_callbackHandlerPtr;

	/// <summary>
	/// Shared with the translator and with callers through Params. Start writes its
	/// NativeRouterInfo, and DoConfiguration reads the result fields from it after the native call.
	/// </summary>
	private ConfigurationParams m_routerInfoPtr;

	public unsafe PortForwardingConfigurator()
	{
		m_routerInfoPtr = new ConfigurationParams();
		m_eventTranslatorPtr = new NetLibEventTranslator(m_routerInfoPtr);
		m_eventTranslatorPtr.StatusUpdated += OnStatusUpdated;
		m_eventTranslatorPtr.ConfigValueUpdated += OnConfigValueUpdated;
		m_eventTranslatorPtr.AuthenticationRequested += OnAuthenticationRequested;
		// The three translator subscriptions are made before this handler exists; its pointer is
		// then stored in the native router info that the native configuration call receives.
		m_callbackHandlerPtr = Module1.SMNetLibCreateCallbackHandler(m_eventTranslatorPtr);
		m_routerInfoPtr.NativeRouterInfo->pCallbackHandler = m_callbackHandlerPtr;
	}

	public virtual ArrayList GetIPAdapters(int maxEntries) => new Utils().GetIPAdapters(maxEntries);

	public event OperationStartedHandler OperationStarted
	{
		// Synchronized accessors lock on this instance, so concurrent adds and removes on these
		// events don't overwrite each other's handler lists.
		[MethodImpl(MethodImplOptions.Synchronized)]
		add => OperationStartedEvent = (OperationStartedHandler)Delegate.Combine(OperationStartedEvent, value);
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove => OperationStartedEvent = (OperationStartedHandler)Delegate.Remove(OperationStartedEvent, value);
	}

	protected void raise_OperationStarted()
	{
		// Copying to a local before the null check means a handler removed on another thread
		// between the check and the call can't cause a null dereference.
		var operationStartedEvent = OperationStartedEvent;
		operationStartedEvent?.Invoke();
	}

	public event StatusUpdatedHandler StatusUpdated
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add => StatusUpdatedEvent = (StatusUpdatedHandler)Delegate.Combine(StatusUpdatedEvent, value);
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove => StatusUpdatedEvent = (StatusUpdatedHandler)Delegate.Remove(StatusUpdatedEvent, value);
	}

	protected void raise_StatusUpdated(StatusUpdatedEventArgs value0)
	{
		var statusUpdatedEvent = StatusUpdatedEvent;
		statusUpdatedEvent?.Invoke(value0);
	}

	public event ConfigValueUpdatedHandler ConfigValueUpdated
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add => ConfigValueUpdatedEvent = (ConfigValueUpdatedHandler)Delegate.Combine(ConfigValueUpdatedEvent, value);
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove => ConfigValueUpdatedEvent = (ConfigValueUpdatedHandler)Delegate.Remove(ConfigValueUpdatedEvent, value);
	}

	protected void raise_ConfigValueUpdated(ConfigValueUpdatedEventArgs value0)
	{
		var configValueUpdatedEvent = ConfigValueUpdatedEvent;
		configValueUpdatedEvent?.Invoke(value0);
	}

	public event AuthenticationRequestedHandler AuthenticationRequested
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add => AuthenticationRequestedEvent = (AuthenticationRequestedHandler)Delegate.Combine(AuthenticationRequestedEvent, value);
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove => AuthenticationRequestedEvent = (AuthenticationRequestedHandler)Delegate.Remove(AuthenticationRequestedEvent, value);
	}

	protected void raise_AuthenticationRequested(AuthenticationRequestedEventArgs value0)
	{
		var authenticationRequestedEvent = AuthenticationRequestedEvent;
		authenticationRequestedEvent?.Invoke(value0);
	}

	public event OperationFinishedHandler OperationFinished
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add => OperationFinishedEvent = (OperationFinishedHandler)Delegate.Combine(OperationFinishedEvent, value);
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove => OperationFinishedEvent = (OperationFinishedHandler)Delegate.Remove(OperationFinishedEvent, value);
	}

	protected void raise_OperationFinished(OperationFinishedEventArgs value0)
	{
		var operationFinishedEvent = OperationFinishedEvent;
		operationFinishedEvent?.Invoke(value0);
	}

	public virtual event ConfiguratorEventHandler ConfiguratorEvent
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add => ConfiguratorEventEvent = (ConfiguratorEventHandler)Delegate.Combine(ConfiguratorEventEvent, value);
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove => ConfiguratorEventEvent = (ConfiguratorEventHandler)Delegate.Remove(ConfiguratorEventEvent, value);
	}

	protected virtual void raise_ConfiguratorEvent(PortForwardingConfigurator value0, EventId value1, NetLibEventArgs value2)
	{
		var configuratorEventEvent = ConfiguratorEventEvent;
		configuratorEventEvent?.Invoke(value0, value1, value2);
	}

	private unsafe void ReleaseResources()
	{
		// Joining from the worker itself would block forever. So when disposal runs on the worker,
		// for example from an OperationFinished handler, the cancel and join are skipped.
		if (m_workingThreadPtr != null && m_workingThreadPtr != Thread.CurrentThread)
		{
			Cancel();
			m_workingThreadPtr.Join();
		}
		var routerInfoPtr = m_routerInfoPtr;
		routerInfoPtr?.Dispose();
		var callbackHandlerPtr = m_callbackHandlerPtr;
		if (callbackHandlerPtr != null)
		{
			// The result is discarded and the field is cleared, so a second Dispose skips the
			// destroy call.
			_ = Module1.SMNetLibDestroyCallbackHandler(callbackHandlerPtr, 1u);
			m_callbackHandlerPtr = null;
		}
	}

	/// <summary>
	/// Writes the same value to both outputs for any iidRef and returns 0; both pointers must point
	/// to writable memory.
	/// </summary>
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

	/// <summary>
	/// Runs on the worker with the configurator passed through Thread.Start. The result code,
	/// HRESULT, router port and URI are read only after the native call returns. Both finish events
	/// fire on this worker thread, generic first.
	/// </summary>
	private static unsafe void DoConfiguration(object configuratorPtr)
	{
		var portForwardingConfigurator = (PortForwardingConfigurator)configuratorPtr;
		var routerInfoPtr = portForwardingConfigurator.m_routerInfoPtr.NativeRouterInfo;
		var routerIpAddress = Module1.SMNetLibConfigurePortForwarding(routerInfoPtr);
		var operationFinishedEventArgs = new OperationFinishedEventArgs((SMNetLibRouterInfo.EResult)routerInfoPtr->eResult, routerIpAddress, (uint)routerInfoPtr->nHResult, routerInfoPtr->nRouterIpPort, routerInfoPtr->tszRouterURIPtr);
		portForwardingConfigurator.raise_ConfiguratorEvent(portForwardingConfigurator, EventId.OperationFinished, operationFinishedEventArgs);
		portForwardingConfigurator.OperationFinishedEvent?.Invoke(operationFinishedEventArgs);
	}

	/// <summary>
	/// Called through the translator; like every notification here, the generic event goes out
	/// before the typed one.
	/// </summary>
	private void OnStatusUpdated(StatusUpdatedEventArgs eventArgsPtr)
	{
		raise_ConfiguratorEvent(this, EventId.StatusUpdated, eventArgsPtr);
		StatusUpdatedEvent?.Invoke(eventArgsPtr);
	}

	private void OnConfigValueUpdated(ConfigValueUpdatedEventArgs eventArgsPtr)
	{
		raise_ConfiguratorEvent(this, EventId.ConfigValueUpdated, eventArgsPtr);
		ConfigValueUpdatedEvent?.Invoke(eventArgsPtr);
	}

	private void OnAuthenticationRequested(AuthenticationRequestedEventArgs eventArgsPtr)
	{
		raise_ConfiguratorEvent(this, EventId.AuthenticationRequested, eventArgsPtr);
		AuthenticationRequestedEvent?.Invoke(eventArgsPtr);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public virtual unsafe bool Start(int ipAddress, int ipPort)
	{
		bool result;
		// A worker that isn't Stopped, including one still Unstarted, makes Start return false
		// without touching the router info; a finished worker is simply replaced.
		if (m_workingThreadPtr != null && m_workingThreadPtr.ThreadState != ThreadState.Stopped)
		{
			result = false;
		}
		else
		{
			// Both casts keep the low bits. An ipAddress of -1 becomes 0xFFFFFFFF, and an ipPort
			// of 70000 becomes 4464, since only the low 16 bits survive.
			m_routerInfoPtr.NativeRouterInfo->nHostIpAddress = (uint)ipAddress;
			m_routerInfoPtr.NativeRouterInfo->nHostIpPort = (ushort)ipPort;
			// Cleared before the worker starts, so a value from an earlier run is not carried into
			// this one.
			m_routerInfoPtr.NativeRouterInfo->bCancel = 0;
			m_workingThreadPtr = new Thread(DoConfiguration);
			m_workingThreadPtr.Priority = ThreadPriority.Normal;
			m_workingThreadPtr.IsBackground = true;
			m_workingThreadPtr.Name = "PortForwardingConfigurator";
			m_workingThreadPtr.Start(this);
			// These fire on the calling thread after the worker has started, so handlers may see
			// worker events such as StatusUpdated before OperationStarted.
			raise_ConfiguratorEvent(this, EventId.OperationStarted, null);
			raise_OperationStarted();
			result = true;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public virtual unsafe bool Cancel()
	{
		bool result;
		if (m_workingThreadPtr == null)
		{
			result = false;
		}
		else
		{
			// This is an exact equality test, so a worker whose state combines Background with
			// another flag, such as WaitSleepJoin or Stopped, makes Cancel return false without
			// calling the native layer.
			if (m_workingThreadPtr.ThreadState == ThreadState.Background)
			{
				result = Module1.SMNetLibCancelPortForwarding(m_routerInfoPtr.NativeRouterInfo) == 0;
			}
			else
			{
				result = false;
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the same instance the translator and the worker use, not a copy.
	/// </summary>
	public virtual ConfigurationParams Params
	{
		get
		{
			return m_routerInfoPtr;
		}
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool t)
	{
		if (t)
		{
			ReleaseResources();
		}
	}

	public void Dispose()
	{
		Dispose(t: true);
		GC.SuppressFinalize(this);
	}
}
