/*
 * Immutable records describe a Kb package manifest with per-file SHA-256 hashes and sizes, the
 * list of installed packages, and the result of one install.
 */
using System.Collections.Generic;

namespace Zenrelix.Packaging;

public sealed record KbFileEntry(string Path, string Sha256, long Size);

public sealed record KbManifest(
    int Format,
    string KbId,
    string KbName,
    string Type,
    int Version,
    int BaseVersion,
    string CreatedUtc,
    IReadOnlyList<KbFileEntry> Files,
    IReadOnlyList<string> Removals);

public sealed record InstalledPackage(
    string KbId,
    string KbName,
    int Version,
    string InstallRoot,
    string CreatedUtc,
    IReadOnlyList<KbFileEntry> Files);

public sealed record InstalledPackages(IReadOnlyList<InstalledPackage> Packages)
{
    /// <summary>
    /// Shared empty instance backed by an empty array, so callers get an empty list rather than
    /// null.
    /// </summary>
    public static InstalledPackages Empty { get; } = new(System.Array.Empty<InstalledPackage>());
}

public sealed record KbInstallResult(
    InstalledPackage Package,
    bool Replaced,
    IReadOnlyList<string> OverwrittenLocal);
