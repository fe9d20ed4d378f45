/*
 * Immutable record holding a fingerprint, profiled elements and a truncation flag; equality
 * compares Elements by the list's own Equals, not item by item.
 */
namespace ScreenAssist.Agent.Core;

public sealed record ProfileResult(
    string Fingerprint,
    IReadOnlyList<ProfiledElement> Elements,
    bool Truncated);
