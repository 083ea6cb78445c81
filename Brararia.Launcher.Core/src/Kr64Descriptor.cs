/*
 * Immutable records describing a KR64 update: each file's path, length, hash and download name; a
 * descriptor adding proxy settings and base and payload hashes; sync counts; and a prepared result
 * tying root, descriptor, executable hash and sync together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brararia.Launcher.Core;

public sealed record Kr64File(string Path, long Length, string Sha256, string DownloadName)
{
    /// <summary>
    /// Plain concatenation onto a fixed base, so DownloadName acts as a relative path beneath it.
    /// </summary>
    public Uri Url => new("https://downloads.example/updates/test/kr64/" + DownloadName);
}

public sealed record Kr64Descriptor(
    int Version,
    string ProxyHost,
    int ProxyPort,
    string BaseBgSha256,
    string BaseBgCommonSha256,
    IReadOnlyList<Kr64File> Files,
    string PayloadSha256)
{
    /// <summary>
    /// Single throws unless exactly one entry has this path; the match is an exact, case-sensitive
    /// string comparison.
    /// </summary>
    public string ExecutableSha256 =>
        Files.Single(file => file.Path == "release/ge64.exe").Sha256;
}

public sealed record Kr64SyncResult(int Linked, int Copied, int Unchanged, int Removed, bool CopyFallback);

public sealed record Kr64Prepared(
    Kr64Root Root,
    Kr64Descriptor Descriptor,
    string ExecutableSha256,
    Kr64SyncResult Sync);

/// <summary>The BrarariaTest root and the KR64 folder prepared beside it.</summary>
public sealed record Kr64Root(string TestRoot, string Root);
