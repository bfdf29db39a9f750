/*
 * Combines trigger signals into whether a press is armed and whether the delayed press counts,
 * with a block that lasts until the held trigger is let go.
 */
namespace WristUiF;

// Trigger gating: Arm is set by a held or delayed press; Read passes the delayed press through
// unless blocked, and a block lasts until the trigger is released.
internal static class WristTrigger
{
    internal static bool Arm(bool held, bool delayed) => held || delayed;

    internal static bool Read(bool held, bool delayed, ref bool blocked)
    {
        if (blocked)
        {
            blocked = held;
            return false;
        }
        return delayed;
    }
}
