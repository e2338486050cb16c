/*
 * Bit flags for IConfigurationParams.Flags; NoUPnP | AlwaysDownloadUpdates gives 3.
 */
using System;

namespace NetLib;

[Flags]
public enum ConfigurationFlags
{
	NoUPnP = 2,
	AlwaysDownloadUpdates = 1
}
