/*
 * Immutable records report the outcomes of validating, applying, uninstalling and
 * integrity-checking a package, each as lists of path strings or errors alongside a manifest or
 * package version.
 */
using System.Collections.Generic;

namespace Zenrelix.Packaging;

public sealed record KbValidation(bool Ok, KbManifest? Manifest, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Builds a failed result with exactly one error. For example, Fail("x") gives Ok false, a null
    /// manifest and Errors ["x"].
    /// </summary>
    public static KbValidation Fail(string error, KbManifest? m = null) =>
        new(false, m, [error]);
}

public sealed record KbApplyResult(KbManifest State, IReadOnlyList<string> OverwrittenLocal);

public sealed record KbUninstallResult(
    int PackageVersion,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> PreservedLocal);

public sealed record KbIntegrity(
    int PackageVersion,
    IReadOnlyList<string> Modified,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Local);
