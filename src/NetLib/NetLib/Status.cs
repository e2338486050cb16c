/*
 * Progress stages reported through IStatusUpdatedEventArgs.OperationStatus, valued 0 through 7.
 */
namespace NetLib;

public enum Status
{
	DownloadUpdates = 7,
	CheckForUpdates = 6,
	WaitRouterRestart = 5,
	HttpSetForwarding = 4,
	HttpEnableUpnp = 3,
	HttpOpen = 2,
	DetectingUpnpIGD = 1,
	Cancelling = 0
}
