/*
 * Gives each timing a test value and a normal value at its call site; in this build the normal
 * value always wins and the test switch is off.
 */
namespace Pridedex.Guest;

/// <summary>
/// Explicit test overrides: set ONLY these, never the normal values, so the
/// released behaviour is easy to tell apart and cannot be left on by accident.
/// Every use is a named choice at one specific call site.
/// </summary>
internal static class Test
{
    public const bool Always = false;

    // The effective value of a timing; in this build always the normal one.
    public static float Or(float test, float normal) => normal;
}
