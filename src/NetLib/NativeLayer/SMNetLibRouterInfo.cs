/*
 * Native block shared by the configuration code and its caller, holding the inputs, the outputs
 * and the cancel flag.
 */
namespace NativeLayer;

internal unsafe struct SMNetLibRouterInfo
{
	internal enum EResult
	{
		HttpOk = 2,
		UpnpOk = 1,
		DidNotRun = 0,
		Failed = -1
	}

	internal int eResult;
	internal int nHResult;
	internal ushort nRouterIpPort;
	internal char* tszRouterURIPtr;
	internal uint nHostIpAddress;
	internal ushort nHostIpPort;
	internal char* tszUserNamePtr;
	internal char* tszPasswordPtr;
	internal char* tszUpdateURLPtr;
	internal char* tszLogFileNamePtr;
	internal int nFlags;
	internal CNetLibCallbackHandler* pCallbackHandler;
	/// <summary>
	/// Volatile so that a cancel written by another thread is seen by the polling loop.
	/// </summary>
	internal volatile int bCancel;
}
