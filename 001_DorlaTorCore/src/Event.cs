/*
 * Extension methods that invoke a handler with the given sender and args; a null handler is
 * skipped, and args default to null.
 */
namespace DorlaTor.Core;

public static class Event
{
    public static void RaiseEvent(this object sender, EventHandler handler, EventArgs args = null)
    {
        handler?.Invoke(sender, args);
    }

    public static void RaiseEvent<TArgs>(this object sender, EventHandler<TArgs> handler, TArgs args = null)
        where TArgs : EventArgs
    {
        handler?.Invoke(sender, args);
    }
}
