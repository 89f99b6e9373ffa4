/*
 * Finding kinds; the first two share names with the exit-code constants Broken and Incomplete.
 */
namespace WeldaTor;

internal enum FindingKind
{
    Broken,
    Incomplete,
    Note,
}
