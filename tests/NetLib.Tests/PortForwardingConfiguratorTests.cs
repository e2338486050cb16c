using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Router;
using Xunit;

namespace NetLib.Tests;

public class PortForwardingConfiguratorTests
{
	private static readonly int HostIp = (int)IPAddress.Parse("192.0.2.10").Address;

	private int m_httpPort;

	private static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	private RouterStandIn StartRouter(bool upnp, string user = null, string password = null)
	{
		var ssdpPort = FreePort();
		// m_httpPort is kept so assertions can build the expected router URIs.
		m_httpPort = FreePort();
		Environment.SetEnvironmentVariable("NETLIB_SSDP_ADDRESS", $"127.0.0.1:{ssdpPort}");
		Environment.SetEnvironmentVariable("NETLIB_ROUTER_ADDRESS", $"127.0.0.1:{m_httpPort}");
		return new RouterStandIn(ssdpPort, m_httpPort, upnp, user, password);
	}

	private static List<(EventId Id, NetLibEventArgs Args)> Run(PortForwardingConfigurator configurator, int port, Action whileRunning = null)
	{
		var events = new List<(EventId, NetLibEventArgs)>();
		var finished = new ManualResetEventSlim();
		// The handler is attached before Start so no event is missed. The lock guards the list in
		// case events arrive on another thread.
		configurator.ConfiguratorEvent += (sender, eventId, eventArgs) =>
		{
			lock (events)
			{
				events.Add((eventId, eventArgs));
			}
			if (eventId == EventId.OperationFinished)
			{
				finished.Set();
			}
		};
		Assert.True(configurator.Start(HostIp, port));
		// whileRunning runs right after Start, while the run is still in progress. This is where
		// the cancel test acts.
		whileRunning?.Invoke();
		Assert.True(finished.Wait(30000));
		return events;
	}

	/// <summary>
	/// Drops the start and finish events. StatusUpdated events become their OperationStatus name,
	/// and all other events become their event id, so callbacks show up as
	/// "AuthenticationRequested" or "ConfigValueUpdated".
	/// </summary>
	private static IEnumerable<string> Steps(List<(EventId Id, NetLibEventArgs Args)> events) => events
		.Where(e => e.Id is not (EventId.OperationStarted or EventId.OperationFinished))
		.Select(e => e.Args is StatusUpdatedEventArgs status ? status.OperationStatus.ToString() : e.Id.ToString());

	private static (Result, int) Outcome(List<(EventId Id, NetLibEventArgs Args)> events)
	{
		// Also asserts that the last event is the finish event.
		var finished = Assert.IsType<OperationFinishedEventArgs>(events[^1].Args);
		return (finished.OperationResult, finished.HResult);
	}

	[Fact]
	public void GetIPAdaptersReturnsThisMachinesIPv4AddressesUpToMaxEntries()
	{
		var own = NetworkInterface.GetAllNetworkInterfaces().SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses).Select(address => address.Address).ToList();
		var adapters = new Utils().GetIPAdapters(16).Cast<int>().Select(address => new IPAddress((uint)address)).ToList();
		Assert.NotEmpty(adapters);
		Assert.All(adapters, address => Assert.Contains(address, own));
		Assert.DoesNotContain(IPAddress.Loopback, adapters);
		using var configurator = new PortForwardingConfigurator();
		// A limit of 0 returns no addresses.
		Assert.Empty(configurator.GetIPAdapters(0));
	}

	[Fact]
	public void StartForwardsThePortThroughTheUpnpGateway()
	{
		using var router = StartRouter(upnp: true);
		using var configurator = new PortForwardingConfigurator();
		var events = Run(configurator, 5001);
		// Sorting all but the last event ids checks for exactly one start and one status event in
		// any order, followed by the finish event last.
		Assert.Equal(new[] { EventId.OperationStarted, EventId.StatusUpdated, EventId.OperationFinished }, events.SkipLast(1).Select(e => e.Id).Order().Append(events[^1].Id));
		Assert.Equal(new[] { "DetectingUpnpIGD" }, Steps(events));
		var finished = (OperationFinishedEventArgs)events[^1].Args;
		Assert.Equal((Result.UpnpOk, 0, "127.0.0.1", m_httpPort, $"http://127.0.0.1:{m_httpPort}/upnp/control"),
			(finished.OperationResult, finished.HResult, new IPAddress((uint)finished.RouterIpAddress).ToString(), (int)(ushort)finished.RouterIpPort, finished.RouterURI));
		Assert.Equal(new[] { "mapping TCP 5001 -> 192.0.2.10:5001" }, router.Records);
		Assert.Equal((IPAddress.Parse("192.0.2.10"), (short)5001), (configurator.Params.HostIpAddress, configurator.Params.HostIpPort));
	}

	[Fact]
	public void StartFailsWhenNoGatewayAnswersAndLogsTheRun()
	{
		Environment.SetEnvironmentVariable("NETLIB_SSDP_ADDRESS", $"127.0.0.1:{FreePort()}");
		Environment.SetEnvironmentVariable("NETLIB_ROUTER_ADDRESS", $"127.0.0.1:{FreePort()}");
		var logFileName = Path.GetTempFileName();
		using var configurator = new PortForwardingConfigurator();
		configurator.Params.LogFileName = logFileName;
		var events = Run(configurator, 5001);
		// Nothing answers the SSDP search, so detection gives up after about 3 s. HttpOpen then
		// fails to connect to the unused port, which gives E_FAIL (0x80004005).
		Assert.Equal(new[] { "DetectingUpnpIGD", "HttpOpen" }, Steps(events));
		Assert.Equal((Result.Failed, unchecked((int)0x80004005)), Outcome(events));
		var log = File.ReadAllLines(logFileName);
		File.Delete(logFileName);
		Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} StatusUpdated DetectingUpnpIGD", log[0]);
		Assert.Contains("StatusUpdated HttpOpen", log[1]);
		Assert.Contains("Result Failed, HResult 0x80004005", log[^1]);
	}

	[Fact]
	public void StartForwardsThroughTheWebInterfaceAfterLogin()
	{
		using var router = StartRouter(upnp: false, "admin", "secret");
		using var configurator = new PortForwardingConfigurator();
		configurator.Params.UpdateURL = $"http://127.0.0.1:{m_httpPort}/updates.txt";
		configurator.Params.Flags = ConfigurationFlags.NoUPnP;
		configurator.AuthenticationRequested += e => (configurator.Params.UserName, configurator.Params.Password) = ("admin", "secret");
		var events = Run(configurator, 5002);
		Assert.Equal(new[] { "HttpOpen", "AuthenticationRequested", "CheckForUpdates", "DownloadUpdates", "ConfigValueUpdated", "ConfigValueUpdated", "HttpSetForwarding", "WaitRouterRestart" }, Steps(events));
		Assert.Equal(new[] { "HttpEnableUpnp", "HttpSetForwarding" }, events.Select(e => e.Args).OfType<ConfigValueUpdatedEventArgs>().Select(e => e.Key));
		Assert.Equal((Result.HttpOk, 0), Outcome(events));
		Assert.Equal($"http://127.0.0.1:{m_httpPort}/forward?ip=192.0.2.10&port=5002", ((OperationFinishedEventArgs)events[^1].Args).RouterURI);
		Assert.Equal(new[] { "forwarding TCP 5002 -> 192.0.2.10:5002" }, router.Records);
	}

	[Fact]
	public void StartSwitchesTheRoutersUpnpOnWithUpdatesDownloadedFirst()
	{
		using var router = StartRouter(upnp: false);
		using var configurator = new PortForwardingConfigurator();
		configurator.Params.UpdateURL = $"http://127.0.0.1:{m_httpPort}/updates.txt";
		configurator.Params.Flags = ConfigurationFlags.AlwaysDownloadUpdates;
		var events = Run(configurator, 5003);
		Assert.Equal(new[] { "CheckForUpdates", "DownloadUpdates", "ConfigValueUpdated", "ConfigValueUpdated", "DetectingUpnpIGD", "HttpOpen", "HttpEnableUpnp", "WaitRouterRestart", "DetectingUpnpIGD" }, Steps(events));
		Assert.Equal((Result.HttpOk, 0), Outcome(events));
		Assert.Equal(new[] { "mapping TCP 5003 -> 192.0.2.10:5003" }, router.Records);
	}

	/// <summary>
	/// With CancelLogin set, the run ends after the first callback. With a refused password, three
	/// 401s give two callbacks, because the third refusal throws before asking. Both cases give
	/// E_ACCESSDENIED (0x80070005).
	/// </summary>
	[Theory]
	[InlineData(true, 1)]
	[InlineData(false, 2)]
	public void LoginEndsWithAccessDeniedWhenCancelledOrRefusedThreeTimes(bool cancelLogin, int authenticationRequests)
	{
		using var router = StartRouter(upnp: false, "admin", "secret");
		using var configurator = new PortForwardingConfigurator();
		configurator.Params.Flags = ConfigurationFlags.NoUPnP;
		configurator.Params.UserName = "admin";
		configurator.Params.Password = "wrong";
		configurator.AuthenticationRequested += e => e.CancelLogin = cancelLogin;
		var events = Run(configurator, 5004);
		Assert.Equal(Enumerable.Repeat("AuthenticationRequested", authenticationRequests).Prepend("HttpOpen"), Steps(events));
		Assert.Equal((Result.Failed, unchecked((int)0x80070005)), Outcome(events));
	}

	[Fact]
	public void CancelOrDisposeStopsTheDetectionAndStartIsRefusedDuringARun()
	{
		using var router = StartRouter(upnp: false);
		using var configurator = new PortForwardingConfigurator();
		// With no run in progress, Cancel returns false.
		Assert.False(configurator.Cancel());
		var events = Run(configurator, 5005, () =>
		{
			Assert.False(configurator.Start(HostIp, 5005));
			Thread.Sleep(500);
			Assert.True(configurator.Cancel());
		});
		Assert.Equal(new[] { "DetectingUpnpIGD", "Cancelling" }, Steps(events));
		Assert.Equal((Result.Failed, unchecked((int)0x80004004)), Outcome(events));
		var disposed = new PortForwardingConfigurator();
		OperationFinishedEventArgs finished = null;
		disposed.OperationFinished += e => finished = e;
		Assert.True(disposed.Start(HostIp, 5006));
		// Disposing during a run ends it with E_ABORT (0x80004004) through OperationFinished, and
		// the second Dispose must not throw.
		disposed.Dispose();
		Assert.Equal(unchecked((int)0x80004004), finished?.HResult);
		disposed.Dispose();
	}
}
