/*
 * Holds the data for one status update: the status and two integer parameters. They are fixed at
 * construction and returned unchanged by the getters. The constructor is internal, so only this
 * assembly creates instances.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using NetLib.COM;

namespace NetLib;

[Guid("5A42E326-F647-4de2-9B14-DE3212EFE993")]
[ClassInterface(ClassInterfaceType.None)]
[ComDefaultInterface(typeof(IStatusUpdatedEventArgs))]
public class StatusUpdatedEventArgs : NetLibEventArgs, IStatusUpdatedEventArgs
{
	private Status m_status;

	private int m_param1;

	private int m_param2;

	internal StatusUpdatedEventArgs(Status status, int param1, int param2)
	{
		m_status = status;
		m_param1 = param1;
		m_param2 = param2;
	}

	public virtual Status OperationStatus
	{
		get
		{
			var status = m_status;
			return status;
		}
	}

	public virtual int Param1
	{
		get
		{
			var param1 = m_param1;
			return param1;
		}
	}

	public virtual int Param2
	{
		get
		{
			var param2 = m_param2;
			return param2;
		}
	}
}
