/*
 * Abstract base for objects that take an event-args object and dispatch it.
 */
namespace NativeLayer;

internal abstract class EventTranslator
{
	internal abstract void Translate(object eventArgsPtr);
}
