/*
 * Event data for an updated configuration entry; the key and value are set once by the internal
 * constructor and then only read through the COM interface.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using NetLib.COM;

namespace NetLib;

[ComDefaultInterface(typeof(IConfigValueUpdatedEventArgs))]
[Guid("380B7F79-356B-4622-8056-2B5DA24F5A06")]
[ClassInterface(ClassInterfaceType.None)]
public class ConfigValueUpdatedEventArgs : NetLibEventArgs, IConfigValueUpdatedEventArgs
{
	private string m_keyPtr;

	private string m_valuePtr;

	/// <summary>
	/// Stores both arguments exactly as given, null included, because no checks are made; only code
	/// inside NetLib can create instances.
	/// </summary>
	internal ConfigValueUpdatedEventArgs(string key, string value)
	{
		m_keyPtr = key;
		m_valuePtr = value;
	}

	public virtual string Key
	{
		get
		{
			var keyPtr = m_keyPtr;
			return keyPtr;
		}
	}

	public virtual string Value
	{
		get
		{
			var valuePtr = m_valuePtr;
			return valuePtr;
		}
	}
}
