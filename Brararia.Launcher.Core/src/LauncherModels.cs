using System;
using System.Collections.Generic;

namespace Brararia.Launcher.Core;

/// <summary>
/// Optional byte and speed fields stay null when unreported for the current step.
/// </summary>
public sealed record PatchProgress(
    string Message,
    double Percent,
    long? DownloadedBytes = null,
    long? DownloadTotalBytes = null,
    double? BytesPerSecond = null,
    TimeSpan? EstimatedRemaining = null,
    long? RequiredFreeBytes = null,
    long? AvailableFreeBytes = null,
    long? ExpandedBytes = null,
    long? StagedBytes = null,
    long? CheckedBytes = null,
    long? CheckTotalBytes = null);

public sealed record PatchDownloadEstimate(int PendingPatches, long? AdvertisedDownloadBytes, long AvailableFreeBytes)
{
    /// <summary>
    /// True whenever any patch is pending, since the expanded size is not part of this estimate;
    /// zero pending patches means nothing needs space.
    /// </summary>
    public bool ExpandedSpaceUnknown => PendingPatches > 0;
}

public sealed record PatchCheck(LegacyManifest Manifest, uint InstalledVersion, IReadOnlyList<PatchDescriptor> Pending);

/// <summary>The signed launcher image a manifest's [SelfUpdate] section offers.</summary>
public sealed record SelfUpdateDescriptor(Version Version, Uri Url, string Sha256);

/// <summary>One patch of the chain: its version, MD5, download URL, file name and optional SHA-256.</summary>
public sealed record PatchDescriptor(uint Version, string Md5, Uri Url, string FileName, string? Sha256);
