using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Brararia.Launcher.Core;

/// <summary>One <c>.lnk</c>: what it launches, with what, and from where.</summary>
public sealed record ShortcutSpec(
    string Name,
    string Target,
    string Arguments,
    string WorkingDirectory,
    string Description);

/// <summary>
/// Brararia's Start Menu folder and optional desktop icon: creating and
/// removing them as ordinary files, and reading a <c>.lnk</c> back through
/// Shell's own <see cref="IShellLinkW"/>.
/// </summary>
/// <remarks>
/// A <c>.lnk</c> is a file and removing it is deleting the file. What has to
/// hold is that Brararia never deletes a shortcut it did not create, so
/// <see cref="DeleteIfOurs"/> reads the file first.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ShellShortcuts
{
    /// <summary>The folder Brararia's shortcuts live in, even when it is empty.</summary>
    public static string StartMenuFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Brararia");

    /// <summary>The current user's desktop folder.</summary>
    public static string DesktopFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// Every shortcut an install lays down, paired with the folder it goes in.
    /// The three Start Menu entries always; the desktop one only when asked.
    /// One list, so the writer and the uninstaller cannot disagree about
    /// what the names are.
    /// </summary>
    public static IReadOnlyList<(string Folder, ShortcutSpec Spec)> ForInstall(
        string root, bool desktop, string startMenu, string desktopFolder)
    {
        // Every entry's target lies inside root, which is what DeleteIfOurs checks before it
        // removes one.
        string launcher = Path.Combine(root, "BrarariaLauncher.exe");

        var list = new List<(string, ShortcutSpec)>
        {
            (startMenu, new ShortcutSpec("Brararia", launcher, "",
                root, "Brararia - Granado Espada")),
            (startMenu, new ShortcutSpec("Game Settings",
                Path.Combine(root, "release", "geConfig.exe"), "",
                Path.Combine(root, "release"), "Granado Espada game settings")),
            (startMenu, new ShortcutSpec("Uninstall Brararia", launcher, "--uninstall",
                root, "Remove Brararia from this PC")),
        };
        // The desktop icon reuses the name "Brararia" but lives in another folder, so it never
        // collides with the Start Menu entry.
        if (desktop)
        {
            list.Add((desktopFolder, new ShortcutSpec("Brararia", launcher, "",
                root, "Brararia - Granado Espada")));
        }
        return list;
    }

    /// <summary>
    /// Creates the shortcut in <paramref name="folder"/> under a name that is
    /// free, and returns the path it wrote. A second shortcut with the same
    /// name gets " 2", " 3" — but only when what is there is somebody else's:
    /// one that already points at the same place and means the same thing is
    /// returned as it is, so two consecutive installs of the same directory
    /// leave one "Brararia" entry, not two.
    /// </summary>
    public static string Create(string folder, ShortcutSpec spec)
    {
        Directory.CreateDirectory(folder);
        // Tries at most 99 names: "Brararia", then "Brararia 2" through "Brararia 99", and throws once
        // all of them are taken by foreign shortcuts.
        for (int n = 1; n < 100; n++)
        {
            string path = Path.Combine(folder,
                (n == 1 ? spec.Name : $"{spec.Name} {n}") + ".lnk");
            if (File.Exists(path))
            {
                // An unreadable file counts as somebody else's and is skipped, never overwritten.
                var existing = TryRead(path);
                // Only target and arguments decide sameness, so "Brararia" and "Uninstall Brararia",
                // which share a target, stay distinct; description and working directory may
                // differ.
                if (existing is not null
                    && existing.Target.Equals(spec.Target, StringComparison.OrdinalIgnoreCase)
                    && existing.Arguments == spec.Arguments)
                {
                    return path; // ours, already: idempotent upgrade
                }
                continue;        // somebody's: keep both
            }
            // The name is free here, so Write never replaces an existing file.
            Write(path, spec);
            return path;
        }
        throw new IOException("Too many shortcuts with the same name.");
    }

    /// <summary>
    /// Deletes the file only if it is a shortcut into <paramref name="root"/>
    /// — the only kind Brararia ever writes. Returns whether it did.
    /// </summary>
    /// <remarks>
    /// The folder goes with it when that emptied it and it is Brararia's own
    /// folder. It is left alone when anything else is in it.
    /// </remarks>
    public static bool DeleteIfOurs(string path, string root)
    {
        // The extension check keeps Shell from being asked to load arbitrary files.
        if (!File.Exists(path) || !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            return false;
        var spec = TryRead(path);
        // The trailing separator stops a sibling such as "C:\Games\Brararia2" from matching root
        // "C:\Games\Brararia".
        string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))
            + Path.DirectorySeparatorChar;
        // A link Shell cannot read, or one with no target, proves nothing about ownership and is
        // kept.
        if (spec is null || string.IsNullOrEmpty(spec.Target)
            || !Path.GetFullPath(spec.Target).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        File.Delete(path);
        string? folder = Path.GetDirectoryName(path);
        try
        {
            // Only a folder named "Brararia" is removed, so emptying the desktop never deletes the
            // desktop folder.
            if (folder is not null && Path.GetFileName(folder).Equals("Brararia", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(folder)
                && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (IOException) { }
        return true;
    }

    /// <summary>
    /// What the shortcut at <paramref name="path"/> launches and with what,
    /// or <c>null</c> when the file is not a shortcut Shell can read.
    /// </summary>
    public static ShortcutSpec? TryRead(string path)
    {
        object? obj = null;
        try
        {
            // Each call gets its own Shell link object, released in finally whatever happens.
            obj = Activator.CreateInstance(Type.GetTypeFromCLSID(ShellLinkClsid, throwOnError: true)!);
            var persist = (IPersistFile)obj!;
            persist.Load(path, 0);
            var link = (IShellLinkW)obj;

            var target = new System.Text.StringBuilder(1024);
            // Paths longer than 1023 characters come back cut short, and then the prefix test in
            // DeleteIfOurs fails and the file is kept.
            link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            var args = new System.Text.StringBuilder(1024);
            link.GetArguments(args, args.Capacity);
            var work = new System.Text.StringBuilder(1024);
            link.GetWorkingDirectory(work, work.Capacity);
            var desc = new System.Text.StringBuilder(1024);
            link.GetDescription(desc, desc.Capacity);

            return new ShortcutSpec(Path.GetFileNameWithoutExtension(path),
                target.ToString(), args.ToString(), work.ToString(), desc.ToString());
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException or InvalidCastException)
        {
            // not a shell link Shell can read; ownership cannot be proven.
            return null;
        }
        finally
        {
            // Releases the COM object at once instead of waiting for the finalizer.
            if (obj is not null) Marshal.FinalReleaseComObject(obj);
        }
    }

    private static readonly Guid ShellLinkClsid =
        new("00021401-0000-0000-C000-000000000046");

    private static void Write(string path, ShortcutSpec spec)
    {
        // When setting the icon fails, retry without a forced icon rather
        // than presenting that as an install error.
        try
        {
            // A failure before Save leaves no file, so the retry writes the same path afresh.
            Write(path, spec, withIcon: true);
        }
        catch (COMException)
        {
            Write(path, spec, withIcon: false);
        }
    }

    private static void Write(string path, ShortcutSpec spec, bool withIcon)
    {
        object obj = Activator.CreateInstance(Type.GetTypeFromCLSID(ShellLinkClsid, throwOnError: true)!)!;
        try
        {
            var link = (IShellLinkW)obj;
            link.SetPath(spec.Target);
            link.SetArguments(spec.Arguments);
            link.SetWorkingDirectory(spec.WorkingDirectory);
            link.SetDescription(spec.Description);
            if (withIcon)
                link.SetIconLocation(spec.Target, 0); // the target's own icon
            ((IPersistFile)obj).Save(path, true);
        }
        finally
        {
            Marshal.FinalReleaseComObject(obj);
        }
    }

    /// <summary>
    /// Members are in vtable order; reordering or removing one would make calls land on the wrong
    /// method.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file,
            int maxPath, nint findData, int flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder directory, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder arguments, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder iconPath,
            int maxPath, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
        void Resolve(nint window, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
