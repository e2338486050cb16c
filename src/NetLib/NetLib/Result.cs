/*
 * Outcome codes for OperationFinishedEventArgs; its constructor casts native EResult values to
 * these by number.
 */
namespace NetLib;

public enum Result
{
	HttpOk = 2,
	UpnpOk = 1,
	DidNotRun = 0,
	Failed = -1
}
