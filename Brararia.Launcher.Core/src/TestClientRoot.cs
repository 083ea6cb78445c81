namespace Brararia.Launcher.Core;

/// <summary>The launcher's second, local game folder.</summary>
public sealed class TestClientRoot
{
    /// <summary>Markers written by an older launcher, which may not be claimed.</summary>
    public const string LegacyMarker = ".brararia-test-client.json";

    /// <summary>The folder assumed when none is typed, next to the live game folder.</summary>
    public static string DefaultFor(string liveRoot)
    {
        // The trailing separator is trimmed first so the parent is taken; with "C:\Games\Brararia\"
        // the result is "C:\Games\BrarariaTest". At a drive root there is no parent, so the root
        // itself is used.
        var trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(liveRoot));
        return Path.Combine(Path.GetDirectoryName(trimmed) ?? trimmed, "BrarariaTest");
    }

    private TestClientRoot(string liveRoot, string root, string livePhysical, string rootPhysical)
    {
        LiveRoot = liveRoot;
        Root = root;
        LivePhysical = livePhysical;
        RootPhysical = rootPhysical;
    }

    /// <summary>The live game folder.</summary>
    public string LiveRoot { get; }

    /// <summary>The BrarariaTest folder.</summary>
    public string Root { get; }

    /// <summary>The live folder with links resolved, for ownership claims.</summary>
    public string LivePhysical { get; }

    /// <summary>The BrarariaTest folder with links resolved, for ownership claims.</summary>
    public string RootPhysical { get; }

    /// <summary>Checks the live folder and the chosen BrarariaTest folder before they are used.</summary>
    /// <remarks>
    /// Both paths must be absolute, the live folder and the target drive must exist, the
    /// target must pass the install folder rules, neither path may contain a link, and the
    /// target must not be the live folder, overlap it, or resolve to the same installation.
    /// </remarks>
    public static TestClientRoot Create(string liveRoot, string testRoot)
    {
        if (string.IsNullOrWhiteSpace(liveRoot) || string.IsNullOrWhiteSpace(testRoot)
            || !Path.IsPathFullyQualified(liveRoot) || !Path.IsPathFullyQualified(testRoot))
        {
            throw Folder("Both client folders must be absolute paths.");
        }

        // Full paths with no trailing separator, so later comparisons are not thrown off by a
        // final slash.
        var live = Path.TrimEndingDirectorySeparator(Path.GetFullPath(liveRoot));
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(testRoot));
        if (!Directory.Exists(live))
        {
            throw Folder("The Brararia folder does not exist.");
        }

        // Only the drive has to exist here; the BrarariaTest folder itself may not exist yet.
        var drive = Path.GetPathRoot(root);
        if (drive == null || drive.Length == 0 || !Directory.Exists(drive))
        {
            throw Folder("The BrarariaTest drive is not available.");
        }

        var check = InstallFolderRules.Check(root);
        if (check.Refusal != null)
        {
            throw Folder($"The BrarariaTest folder is not allowed: {check.Refusal}");
        }

        string livePhysical, rootPhysical;
        try
        {
            // Both paths are checked before they are resolved, so a path holding a link is refused
            // instead of being followed.
            SafePaths.EnsureSafeFileSystemPath(live);
            SafePaths.EnsureSafeFileSystemPath(root);
        }
        catch (InvalidDataException exception)
        {
            throw Folder("A client folder path contains a link.", exception);
        }

        livePhysical = PhysicalPaths.Resolve(live);
        rootPhysical = PhysicalPaths.Resolve(root);
        // The target may not equal the live folder, lie inside it or contain it; the
        // case-insensitive check catches the same folder typed in a different case.
        if (root.Equals(live, StringComparison.OrdinalIgnoreCase)
            || PhysicalPaths.Overlap(live, root))
        {
            throw Folder("The BrarariaTest folder must not be the Brararia folder, inside it, or contain it.");
        }

        // Compared on both the typed and the resolved paths, so a target reaching the live
        // installation through another spelling or a link is still refused even when the plain
        // overlap check passes.
        if (SharedRelayWindows.InstallationKey(live) == SharedRelayWindows.InstallationKey(root)
            || SharedRelayWindows.InstallationKey(livePhysical) == SharedRelayWindows.InstallationKey(rootPhysical))
        {
            throw Folder("The BrarariaTest folder resolves to the Brararia installation.");
        }

        return new TestClientRoot(live, root, livePhysical, rootPhysical);
    }

    /// <summary>Empty, owned by this client, foreign to it, or too damaged to tell.</summary>
    public TestFolderState Inspect()
    {
        // A missing folder and an existing folder with no entries both count as empty, so either
        // one may be set up as a new client.
        if (!Directory.Exists(Root) || !Directory.EnumerateFileSystemEntries(Root).Any())
        {
            return TestFolderState.Empty;
        }

        // A folder holding the older launcher's marker is never claimed, even when a current
        // marker is also present.
        if (File.Exists(Path.Combine(Root, LegacyMarker)))
        {
            return TestFolderState.Foreign;
        }

        ClientMarker? marker;
        try
        {
            marker = ClientMarker.TryRead(Root);
        }
        catch (InvalidDataException)
        {
            return TestFolderState.Foreign;
        }
        catch (IOException)
        {
            return TestFolderState.Foreign;
        }
        catch (UnauthorizedAccessException)
        {
            return TestFolderState.Foreign;
        }

        // Ownership needs a test-client marker whose resolved paths match both this client's
        // folder and its live folder; a marker made for another live folder makes this one
        // foreign.
        return marker != null && marker.Kind == ClientKind.Test && OwnedBy(marker)
            ? TestFolderState.Own : TestFolderState.Foreign;
    }

    /// <summary>True when the folder's marker claims this client's two paths.</summary>
    public bool OwnedBy(ClientMarker marker) =>
        marker.Kind == ClientKind.Test
        && string.Equals(marker.RootPhysical, RootPhysical, StringComparison.OrdinalIgnoreCase)
        && string.Equals(marker.LiveRootPhysical, LivePhysical, StringComparison.OrdinalIgnoreCase);

    /// <summary>The folder's marker, if this client may touch the folder at all.</summary>
    public ClientMarker? ReadMarker()
    {
        if (File.Exists(Path.Combine(Root, LegacyMarker)))
        {
            throw new TestClientException(TestClientCodes.ForeignFolder,
                "The folder holds a BrarariaTest client of an older launcher.");
        }

        // A folder without a marker returns null here, and only a marker claimed by another client
        // is refused.
        var marker = ClientMarker.TryRead(Root);
        if (marker != null && !OwnedBy(marker))
        {
            throw new TestClientException(TestClientCodes.ForeignFolder, "The folder holds another client.");
        }

        return marker;
    }

    /// <summary>The live settings carried over for this client.</summary>
    /// <remarks>
    /// The client always logs in through the launcher and uses no patch manifest. The web
    /// addresses are taken verbatim from the live settings.
    /// </remarks>
    public LauncherSettings Settings(LauncherSettings live) => new()
    {
        GameDirectory = Root,
        Executable = live.Executable,
        Arguments = live.Arguments,
        UseMiddleLogin = true,
        SettingsExecutable = live.SettingsExecutable,
        PatchManifestUrl = null,
        RequireLauncherAuthentication = true,
        WebsiteUrl = live.WebsiteUrl,
        RegisterUrl = live.RegisterUrl,
        NewsUrl = live.NewsUrl,
        RankingsUrl = live.RankingsUrl,
    };

    private static TestClientException Folder(string message, Exception? inner = null) =>
        new(TestClientCodes.Folder, message, inner);
}
