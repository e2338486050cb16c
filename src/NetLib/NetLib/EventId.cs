/*
 * Codes passed as the eventId argument of ConfiguratorEvent, valued 0 through 4.
 */
namespace NetLib;

public enum EventId
{
	OperationFinished = 4,
	AuthenticationRequested = 3,
	ConfigValueUpdated = 2,
	StatusUpdated = 1,
	OperationStarted = 0
}
