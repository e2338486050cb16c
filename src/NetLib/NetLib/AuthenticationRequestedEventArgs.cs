/*
 * Event data for an authentication request: a handler sets CancelLogin, a flag that starts false
 * and is only stored here for the raising code to read back.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using NetLib.COM;

namespace NetLib;

[Guid("11C9C573-6798-42b8-AD7C-E2E6B92E2CE4")]
[ClassInterface(ClassInterfaceType.None)]
[ComDefaultInterface(typeof(IAuthenticationRequestedEventArgs))]
public class AuthenticationRequestedEventArgs : NetLibEventArgs, IAuthenticationRequestedEventArgs
{
	private bool m_cancelLogin;

	internal AuthenticationRequestedEventArgs()
	{
	}

	public virtual bool CancelLogin
	{
		// U1 marshals the bool as one byte for COM callers instead of the default VARIANT_BOOL.
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			var cancelLogin = m_cancelLogin;
			return cancelLogin;
		}
		[param: MarshalAs(UnmanagedType.U1)]
		set => m_cancelLogin = value;
	}
}
