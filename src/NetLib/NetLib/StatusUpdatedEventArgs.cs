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

	private int m_param1Ptr;

	private int m_param2Ptr;

	internal StatusUpdatedEventArgs(Status status, int param1, int param2)
	{
		m_status = status;
		m_param1Ptr = param1;
		m_param2Ptr = param2;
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
			var param1Ptr = m_param1Ptr;
			return param1Ptr;
		}
	}

	public virtual int Param2
	{
		get
		{
			var param2Ptr = m_param2Ptr;
			return param2Ptr;
		}
	}
}
