/*
 * Dual COM interface for connection settings: host address and port are read-only, while
 * credentials, update URL, log file name and flags can be set.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetLib.COM;

[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[Guid("D00D90A7-87E3-4955-8DEC-11CFA2A0C7BC")]
public interface IConfigurationParams
{
	IPAddress HostIpAddress { get; }

	short HostIpPort { get; }

	string UserName { get; set; }

	string Password { get; set; }

	string UpdateURL { get; set; }

	string LogFileName { get; set; }

	ConfigurationFlags Flags { get; set; }
}
