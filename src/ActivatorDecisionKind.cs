/*
 * Lists the four outcomes an activator decision can take: none, start once, start held and stop
 * held.
 */
namespace InputStitch
{
    internal enum ActivatorDecisionKind
    {
        None,
        StartOnce,
        StartHeld,
        StopHeld
    }
}
