/*
 * Turns native callbacks into managed events: each callback builds an event-args object and passes
 * it to the EventTranslator that the GCHandle in m_translatorPtr points to.
 */
using System;
using System.Runtime.InteropServices;
using NetLib;

namespace NativeLayer;

internal struct CNetLibCallbackHandler
{
	/// <summary>
	/// Must hold a GCHandle whose target is an EventTranslator, because Raise casts the target to
	/// that type.
	/// </summary>
	internal IntPtr m_translatorPtr;

	private readonly void Raise(NetLibEventArgs eventArgsPtr) => ((EventTranslator)GCHandle.FromIntPtr(m_translatorPtr).Target).Translate(eventArgsPtr);

	internal readonly void StatusUpdated(Status status, int nParam1, int nParam2) => Raise(new StatusUpdatedEventArgs(status, nParam1, nParam2));

	internal readonly void ConfigValueUpdated(string tszKey, string tszValue) => Raise(new ConfigValueUpdatedEventArgs(tszKey, tszValue));

	internal readonly bool AuthenticationRequested()
	{
		var eventArgsPtr = new AuthenticationRequestedEventArgs();
		Raise(eventArgsPtr);
		// Handlers can set CancelLogin while Raise runs, so reading it afterwards returns their
		// choice.
		return eventArgsPtr.CancelLogin;
	}
}
