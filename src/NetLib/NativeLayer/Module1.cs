/*
 * Configures a router to forward a TCP port to a host, driving everything through one native
 * SMNetLibRouterInfo block that holds the inputs, the outputs and the cancel flag. It first tries
 * UPnP: an SSDP search, then a SOAP AddPortMapping call. Failing that, it logs into the router's
 * web interface over plain HTTP/1.0, fetches key=value paths from an update file, and either
 * switches the router's UPnP on and retries or calls a forwarding path. Each step reports status
 * through pInfo->pCallbackHandler and is a cancellation point, and log lines go to the block's log
 * file. Callers create the block, set its strings, configure it and destroy it, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NetLib;

namespace NativeLayer;

internal static unsafe class Module1
{
	/// <summary>
	/// HRESULTs that the catch in SMNetLibConfigurePortForwarding stores in nHResult: E_ABORT for
	/// cancellation, E_ACCESSDENIED for a refused or abandoned login, E_FAIL for anything else.
	/// </summary>
	private const uint E_FAIL = 0x80004005;
	private const uint E_ACCESSDENIED = 0x80070005;
	private const uint E_ABORT = 0x80004004;

	/// <summary>
	/// Zeroed memory makes every string pointer null and every flag 0, so the first
	/// SMNetLibSetString on a field frees nothing, and bCancel starts cleared.
	/// </summary>
	internal static SMNetLibRouterInfo* SMNetLibCreateRouterInfo() => (SMNetLibRouterInfo*)NativeMemory.AllocZeroed((nuint)sizeof(SMNetLibRouterInfo));

	/// <summary>
	/// Clears every string field before freeing the block, so pInfo must not be used afterwards.
	/// The callback handler it points to is not freed here; that handler has its own destroy call.
	/// </summary>
	internal static void SMNetLibDestroyRouterInfo(SMNetLibRouterInfo* pInfo)
	{
		SMNetLibSetString(&pInfo->tszRouterURIPtr, null);
		SMNetLibSetString(&pInfo->tszUserNamePtr, null);
		SMNetLibSetString(&pInfo->tszPasswordPtr, null);
		SMNetLibSetString(&pInfo->tszUpdateURLPtr, null);
		SMNetLibSetString(&pInfo->tszLogFileNamePtr, null);
		NativeMemory.Free(pInfo);
	}

	/// <summary>
	/// A null pointer gives a null string, which the callers test with string.IsNullOrEmpty.
	/// </summary>
	internal static string SMNetLibGetString(char* tszValue) => Marshal.PtrToStringUni((IntPtr)tszValue);

	/// <summary>
	/// Frees the field's current buffer, then stores a fresh UTF-16 copy of value; null stores a
	/// null pointer, which is how SMNetLibDestroyRouterInfo clears the fields. Because each field
	/// owns its buffer, two fields must never share one pointer.
	/// </summary>
	internal static void SMNetLibSetString(char** ptszValue, string value)
	{
		Marshal.FreeHGlobal((IntPtr)(*ptszValue));
		*ptszValue = (char*)Marshal.StringToHGlobalUni(value);
	}

	/// <summary>
	/// The GCHandle keeps the translator reachable while only native memory refers to it, and it is
	/// turned back into the object through GCHandle.FromIntPtr.
	/// </summary>
	internal static CNetLibCallbackHandler* SMNetLibCreateCallbackHandler(EventTranslator translator)
	{
		var pHandler = (CNetLibCallbackHandler*)NativeMemory.Alloc((nuint)sizeof(CNetLibCallbackHandler));
		pHandler->m_translatorPtr = GCHandle.ToIntPtr(GCHandle.Alloc(translator));
		return pHandler;
	}

	/// <summary>
	/// Always releases the translator's GCHandle, but frees the handler's own memory only when bit
	/// 1 of nFlags is set; otherwise the caller still owns that memory. Returns 0 in every case.
	/// </summary>
	internal static int SMNetLibDestroyCallbackHandler(CNetLibCallbackHandler* pHandler, uint nFlags)
	{
		GCHandle.FromIntPtr(pHandler->m_translatorPtr).Free();
		if ((nFlags & 1) != 0)
		{
			NativeMemory.Free(pHandler);
		}
		return 0;
	}

	internal static int SMNetLibGetIPAdapters(uint* pAddresses, int nMaxEntries)
	{
		var nCount = 0;
		foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
			{
				continue;
			}
			foreach (var address in adapter.GetIPProperties().UnicastAddresses)
			{
				if (address.Address.AddressFamily == AddressFamily.InterNetwork && nCount < nMaxEntries)
				{
					pAddresses[nCount++] = (uint)address.Address.Address;
				}
			}
		}
		return nCount;
	}

	/// <summary>
	/// Only sets the volatile flag. The running configuration notices it at its next
	/// SMNetLibCheckCancel, which happens at every step and every 100 ms during the SSDP wait, and
	/// then throws OperationCanceledException.
	/// </summary>
	internal static int SMNetLibCancelPortForwarding(SMNetLibRouterInfo* pInfo)
	{
		pInfo->bCancel = 1;
		return 0;
	}

	/// <summary>
	/// Returns the router's IPv4 address, or 0 on failure. The outcome is left in eResult,
	/// nHResult, nRouterIpPort and tszRouterURIPtr. These are reset first so that a reused block
	/// never shows the previous run's result.
	/// </summary>
	internal static uint SMNetLibConfigurePortForwarding(SMNetLibRouterInfo* pInfo)
	{
		pInfo->eResult = (int)SMNetLibRouterInfo.EResult.DidNotRun;
		pInfo->nHResult = 0;
		pInfo->nRouterIpPort = 0;
		SMNetLibSetString(&pInfo->tszRouterURIPtr, null);
		var nRouterIpAddress = 0u;
		try
		{
			// With AlwaysDownloadUpdates the update file is fetched before any UPnP attempt.
			// Otherwise it is fetched only after the web login succeeds, at the ??= below.
			var updates = (pInfo->nFlags & (int)ConfigurationFlags.AlwaysDownloadUpdates) != 0 ? SMNetLibDownloadUpdates(pInfo) : null;
			var bUpnp = (pInfo->nFlags & (int)ConfigurationFlags.NoUPnP) == 0;
			// When NoUPnP is set the assignment is skipped and nRouterIpAddress stays 0. A nonzero
			// mapping result returns UpnpOk at once, without touching the web interface.
			if (bUpnp && (nRouterIpAddress = SMNetLibAddUpnpMapping(pInfo)) != 0)
			{
				pInfo->eResult = (int)SMNetLibRouterInfo.EResult.UpnpOk;
				return nRouterIpAddress;
			}
			// NETLIB_ROUTER_ADDRESS, given as host:port, overrides the router address. Otherwise
			// the first IPv4 gateway of any adapter is used with port 80. If there is no such
			// gateway, First throws and the run ends with E_FAIL.
			var router = IPEndPoint.Parse(Environment.GetEnvironmentVariable("NETLIB_ROUTER_ADDRESS") ?? NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(adapter => adapter.GetIPProperties().GatewayAddresses)
				.First(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork).Address + ":80");
			var routerUri = new Uri($"http://{router}/");
			SMNetLibStep(pInfo, Status.HttpOpen);
			// Each 401 is logged and normally hands the decision to the callback, which can end
			// the login by returning true. The third refusal throws before the callback runs, so
			// wrong credentials give at most two callbacks. Any status other than 401, even 404,
			// ends the loop.
			for (var nRefusals = 1; SMNetLibHttpGet(pInfo, routerUri) == 401; nRefusals++)
			{
				SMNetLibLog(pInfo, "Login refused");
				if (nRefusals == 3 || pInfo->pCallbackHandler->AuthenticationRequested())
				{
					throw new UnauthorizedAccessException();
				}
			}
			updates ??= SMNetLibDownloadUpdates(pInfo);
			// When the update file names an HttpEnableUpnp path, that path is requested, the
			// router is allowed to restart, and UPnP is tried again. Success here still ends as
			// HttpOk, below.
			if (bUpnp && updates.TryGetValue("HttpEnableUpnp", out var tszPath))
			{
				SMNetLibStep(pInfo, Status.HttpEnableUpnp);
				SMNetLibHttpGet(pInfo, new Uri(routerUri, tszPath));
				SMNetLibWaitRouterRestart(pInfo, routerUri);
				nRouterIpAddress = SMNetLibAddUpnpMapping(pInfo);
			}
			if (nRouterIpAddress == 0)
			{
				var forwardingUri = new Uri(routerUri, updates["HttpSetForwarding"].Replace("%IP%", new IPAddress(pInfo->nHostIpAddress).ToString()).Replace("%PORT%", pInfo->nHostIpPort.ToString()));
				SMNetLibStep(pInfo, Status.HttpSetForwarding);
				SMNetLibHttpGet(pInfo, forwardingUri);
				SMNetLibWaitRouterRestart(pInfo, routerUri);
				// For web forwarding, the reported router is the web interface's own address and
				// port, and the URI is the forwarding request itself.
				nRouterIpAddress = (uint)router.Address.Address;
				pInfo->nRouterIpPort = (ushort)router.Port;
				SMNetLibSetString(&pInfo->tszRouterURIPtr, forwardingUri.ToString());
			}
			pInfo->eResult = (int)SMNetLibRouterInfo.EResult.HttpOk;
			return nRouterIpAddress;
		}
		catch (Exception e)
		{
			// Cancelling is reported through SMNetLibStatus rather than SMNetLibStep, because the
			// cancel check in SMNetLibStep would throw again inside this handler.
			if (e is OperationCanceledException)
			{
				SMNetLibStatus(pInfo, Status.Cancelling);
			}
			pInfo->eResult = (int)SMNetLibRouterInfo.EResult.Failed;
			pInfo->nHResult = (int)(e is OperationCanceledException ? E_ABORT : e is UnauthorizedAccessException ? E_ACCESSDENIED : E_FAIL);
			SMNetLibLog(pInfo, e.Message);
			return 0;
		}
		finally
		{
			// Runs on success and on failure, so every run ends its log with one summary line.
			SMNetLibLog(pInfo, $"Result {(Result)pInfo->eResult}, HResult 0x{pInfo->nHResult:X8}, router {new IPAddress(nRouterIpAddress)}:{pInfo->nRouterIpPort} {SMNetLibGetString(pInfo->tszRouterURIPtr)}");
		}
	}

	/// <summary>
	/// Broadcasts an SSDP M-SEARCH for an InternetGatewayDevice, to NETLIB_SSDP_ADDRESS if that is
	/// set. It reads the description at the LOCATION URL and posts AddPortMapping for TCP, with the
	/// external port equal to the host port and lease 0. Returns the LOCATION host as the router
	/// address. No answer, a non-200 reply or any exception gives 0, and exceptions are logged.
	/// </summary>
	private static uint SMNetLibAddUpnpMapping(SMNetLibRouterInfo* pInfo)
	{
		SMNetLibStep(pInfo, Status.DetectingUpnpIGD);
		using var udp = new UdpClient(AddressFamily.InterNetwork);
		var search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
		udp.Send(search, search.Length, IPEndPoint.Parse(Environment.GetEnvironmentVariable("NETLIB_SSDP_ADDRESS") ?? "239.255.255.250:1900"));
		var location = Match.Empty;
		// Up to 30 polls of 100000 µs (100 ms) each, which is about 3 s. A cancel check precedes
		// every poll, so a cancel takes effect within about 100 ms.
		for (var nWait = 0; nWait < 30 && !location.Success; nWait++)
		{
			SMNetLibCheckCancel(pInfo);
			if (udp.Client.Poll(100000, SelectMode.SelectRead))
			{
				IPEndPoint sender = null;
				// A reply without a LOCATION header leaves location unmatched, and the wait goes
				// on. (?im) makes the header name case-insensitive and lets ^ match at each line
				// start.
				location = Regex.Match(Encoding.ASCII.GetString(udp.Receive(ref sender)), @"(?im)^LOCATION:\s*(\S+)");
			}
		}
		if (!location.Success)
		{
			return 0;
		}
		try
		{
			var locationUri = new Uri(location.Groups[1].Value);
			// The status code is ignored here; an error body simply fails to parse as XML, and the
			// catch below returns 0.
			SMNetLibHttpRequest(locationUri, "", null, out var tszDescription);
			XNamespace device = "urn:schemas-upnp-org:device-1-0";
			// The first service whose type contains WANIPConnection or WANPPPConnection is chosen.
			// If none matches, First throws and the catch returns 0.
			var service = XDocument.Parse(tszDescription).Descendants(device + "service")
				.First(candidate => Regex.IsMatch((string)candidate.Element(device + "serviceType"), "WAN(IP|PPP)Connection"));
			var tszServiceType = (string)service.Element(device + "serviceType");
			var controlUri = new Uri(locationUri, (string)service.Element(device + "controlURL"));
			var tszPort = pInfo->nHostIpPort.ToString();
			var tszBody = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>"
				+ $"<u:AddPortMapping xmlns:u=\"{tszServiceType}\"><NewRemoteHost></NewRemoteHost><NewExternalPort>{tszPort}</NewExternalPort><NewProtocol>TCP</NewProtocol>"
				+ $"<NewInternalPort>{tszPort}</NewInternalPort><NewInternalClient>{new IPAddress(pInfo->nHostIpAddress)}</NewInternalClient><NewEnabled>1</NewEnabled>"
				+ "<NewPortMappingDescription>NetLib</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration></u:AddPortMapping></s:Body></s:Envelope>";
			// Only status 200 counts as a mapping; a SOAP fault returns 0, and the caller falls
			// back to the web interface.
			if (SMNetLibHttpRequest(controlUri, $"Content-Type: text/xml; charset=\"utf-8\"\r\nSOAPAction: \"{tszServiceType}#AddPortMapping\"\r\n", tszBody, out _) != 200)
			{
				return 0;
			}
			pInfo->nRouterIpPort = (ushort)locationUri.Port;
			SMNetLibSetString(&pInfo->tszRouterURIPtr, controlUri.ToString());
			// IPAddress.Parse needs an IP literal in LOCATION. A host name throws, which is
			// caught, so the result is 0.
			return (uint)IPAddress.Parse(locationUri.Host).Address;
		}
		catch (Exception e)
		{
			SMNetLibLog(pInfo, e.Message);
			return 0;
		}
	}

	/// <summary>
	/// Returns the key=value pairs of the file at UpdateURL, reporting each one to the callback.
	/// With no URL the dictionary is empty and nothing is reported. Failures other than
	/// cancellation are logged and give whatever was read so far. For example, a non-200 reply
	/// yields an empty dictionary. Cancellation propagates to the caller.
	/// </summary>
	private static Dictionary<string, string> SMNetLibDownloadUpdates(SMNetLibRouterInfo* pInfo)
	{
		var updates = new Dictionary<string, string>();
		var tszUpdateURL = SMNetLibGetString(pInfo->tszUpdateURLPtr);
		if (string.IsNullOrEmpty(tszUpdateURL))
		{
			return updates;
		}
		SMNetLibStep(pInfo, Status.CheckForUpdates);
		try
		{
			if (SMNetLibHttpRequest(new Uri(tszUpdateURL), "", null, out var tszUpdates) != 200)
			{
				throw new IOException("HTTP error " + tszUpdates);
			}
			SMNetLibStep(pInfo, Status.DownloadUpdates);
			foreach (var tszLine in tszUpdates.Split('\n'))
			{
				// Trim strips the \r of CRLF lines. Split at the first '=' only, so "a=b=c" gives
				// key "a" and value "b=c". Lines without '=' are skipped, and a repeated key keeps
				// its last value.
				if (tszLine.Trim().Split('=', 2) is [var tszKey, var tszValue])
				{
					updates[tszKey] = tszValue;
					SMNetLibLog(pInfo, $"ConfigValueUpdated {tszKey}={tszValue}");
					pInfo->pCallbackHandler->ConfigValueUpdated(tszKey, tszValue);
				}
			}
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			SMNetLibLog(pInfo, "Update download failed: " + e.Message);
		}
		return updates;
	}

	/// <summary>
	/// Retries a GET on the router once per second. Any HTTP answer, even a 401, counts as
	/// restarted, because only a thrown exception means the router is not answering. After the 61st
	/// failure (nSeconds 60) the exception propagates. Each pass is a step, so it reports the
	/// elapsed seconds out of 60 and can be cancelled.
	/// </summary>
	private static void SMNetLibWaitRouterRestart(SMNetLibRouterInfo* pInfo, Uri routerUri)
	{
		for (var nSeconds = 0; ; nSeconds++)
		{
			SMNetLibStep(pInfo, Status.WaitRouterRestart, nSeconds, 60);
			try
			{
				SMNetLibHttpGet(pInfo, routerUri);
				return;
			}
			catch (Exception) when (nSeconds < 60)
			{
				using var pause = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// Poll takes microseconds, so this is a one-second wait between attempts.
				pause.Poll(1000000, SelectMode.SelectRead);
			}
		}
	}

	private static int SMNetLibHttpGet(SMNetLibRouterInfo* pInfo, Uri uri)
	{
		var tszUserName = SMNetLibGetString(pInfo->tszUserNamePtr);
		// Basic authentication uses the UTF-8 bytes of "user:password" in base64: "admin:secret"
		// becomes YWRtaW46c2VjcmV0. A null password adds nothing after the colon, and with no user
		// name no header is sent.
		var tszAuthorization = string.IsNullOrEmpty(tszUserName) ? "" : $"Authorization: Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(tszUserName + ":" + SMNetLibGetString(pInfo->tszPasswordPtr)))}\r\n";
		return SMNetLibHttpRequest(uri, tszAuthorization, null, out _);
	}

	/// <summary>
	/// A minimal HTTP/1.0 client over a fresh TCP connection. It sends GET when tszBody is null and
	/// POST otherwise, and tszHeaders must be whole CRLF-terminated lines. With Connection: close
	/// it reads until the server closes, within 10 s timeouts, and returns the second token of the
	/// status line: "HTTP/1.1 401 Unauthorized" gives 401. Connection failures throw.
	/// </summary>
	private static int SMNetLibHttpRequest(Uri uri, string tszHeaders, string tszBody, out string tszResponseBody)
	{
		using var client = new TcpClient { ReceiveTimeout = 10000, SendTimeout = 10000 };
		client.Connect(uri.Host, uri.Port);
		var stream = client.GetStream();
		stream.Write(Encoding.UTF8.GetBytes($"{(tszBody == null ? "GET" : "POST")} {uri.PathAndQuery} HTTP/1.0\r\nHost: {uri.Authority}\r\nConnection: close\r\n"
			+ $"{tszHeaders}Content-Length: {Encoding.UTF8.GetByteCount(tszBody ?? "")}\r\n\r\n{tszBody}"));
		var tszResponse = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
		tszResponseBody = tszResponse[(tszResponse.IndexOf("\r\n\r\n") + 4)..];
		return int.Parse(tszResponse.Split(' ', 3)[1]);
	}

	private static void SMNetLibCheckCancel(SMNetLibRouterInfo* pInfo)
	{
		if (pInfo->bCancel != 0)
		{
			throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// Every reported step passes through the cancel check first, which is what makes cancellation
	/// take effect between steps.
	/// </summary>
	private static void SMNetLibStep(SMNetLibRouterInfo* pInfo, Status status, int nParam1 = 0, int nParam2 = 0)
	{
		SMNetLibCheckCancel(pInfo);
		SMNetLibStatus(pInfo, status, nParam1, nParam2);
	}

	private static void SMNetLibStatus(SMNetLibRouterInfo* pInfo, Status status, int nParam1 = 0, int nParam2 = 0)
	{
		SMNetLibLog(pInfo, $"StatusUpdated {status} {nParam1} {nParam2}");
		pInfo->pCallbackHandler->StatusUpdated(status, nParam1, nParam2);
	}

	/// <summary>
	/// Opens and appends the file once per line, prefixing local time as yyyy-MM-dd HH:mm:ss.fff.
	/// With no log file name, logging is skipped.
	/// </summary>
	private static void SMNetLibLog(SMNetLibRouterInfo* pInfo, string tszLine)
	{
		var tszLogFileName = SMNetLibGetString(pInfo->tszLogFileNamePtr);
		if (!string.IsNullOrEmpty(tszLogFileName))
		{
			File.AppendAllText(tszLogFileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {tszLine}{Environment.NewLine}");
		}
	}
}
