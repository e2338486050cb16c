// NetLib's example: does the part of a setup page that hosts the control.
// Usage: NetLib.Example <hostIp> <port> [--update-url URL] [--user NAME] [--password PASSWORD] [--log FILE] [--no-upnp] [--always-download]
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using NetLib;

// Prints each adapter address returned by GetIPAdapters as an IPAddress.
foreach (int address in new Utils().GetIPAdapters(16))
{
	Console.WriteLine($"IP adapter: {new IPAddress((uint)address)}");
}

var options = new List<string>(args);
// Returns the argument right after the first occurrence of the flag, or null when the flag is
// absent.
string Option(string name) => options.IndexOf(name) is var i and >= 0 ? options[i + 1] : null;
using var configurator = new PortForwardingConfigurator();
var cfgParams = configurator.Params;
cfgParams.UpdateURL = Option("--update-url");
cfgParams.UserName = Option("--user");
cfgParams.Password = Option("--password");
cfgParams.LogFileName = Option("--log");
// Each flag that is present adds its bit and each absent one adds 0, so giving both yields NoUPnP
// | AlwaysDownloadUpdates.
cfgParams.Flags = (options.Contains("--no-upnp") ? ConfigurationFlags.NoUPnP : 0) | (options.Contains("--always-download") ? ConfigurationFlags.AlwaysDownloadUpdates : 0);

// OperationFinished sets this, and the wait at the end keeps the program and the configurator
// alive until then.
var finished = new ManualResetEventSlim();
configurator.OperationStarted += () => Console.WriteLine("OperationStarted");
configurator.StatusUpdated += e => Console.WriteLine($"StatusUpdated {e.OperationStatus} {e.Param1} {e.Param2}");
configurator.ConfigValueUpdated += e => Console.WriteLine($"ConfigValueUpdated {e.Key}={e.Value}");
configurator.AuthenticationRequested += e =>
{
	Console.Write("AuthenticationRequested\nUser name: ");
	var userName = Console.ReadLine();
	// An empty user name, or null at end of input, cancels the login; otherwise the typed
	// credentials replace those in cfgParams.
	e.CancelLogin = string.IsNullOrEmpty(userName);
	if (!e.CancelLogin)
	{
		Console.Write("Password: ");
		cfgParams.UserName = userName;
		cfgParams.Password = Console.ReadLine();
	}
};
configurator.OperationFinished += e =>
{
	Console.WriteLine($"OperationFinished {e.OperationResult}, HResult 0x{e.HResult:X8}, router {new IPAddress((uint)e.RouterIpAddress)}:{(ushort)e.RouterIpPort}, URI {e.RouterURI}");
	finished.Set();
};
Console.CancelKeyPress += (_, e) =>
{
	// Stops Ctrl+C from ending the process, so cancelling goes through Cancel and
	// OperationFinished can still release the wait.
	e.Cancel = true;
	Console.WriteLine($"Cancel returned {configurator.Cancel()}");
};

// Both arguments are required: the host address is converted to an int, and the port is parsed as
// one.
configurator.Start((int)IPAddress.Parse(args[0]).Address, int.Parse(args[1]));
finished.Wait();
