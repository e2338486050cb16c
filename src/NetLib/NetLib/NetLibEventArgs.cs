/*
 * Common base class, with no members, for the event-args objects passed to Raise.
 */
namespace NetLib;

public class NetLibEventArgs
{
}
