using System.Text;

namespace Brararia.Launcher.Core;

/// <summary>
/// Pure parts of the Apps list entry: its name and the guard on which
/// names may be touched. No registry here — see <see cref="IAppsRegistry"/>.
/// </summary>
public static class AppsEntryNames
{
    /// <summary>Prefix of every name Brararia uses in the Apps list.</summary>
    public const string Prefix = "BrarariaLauncher.";

    /// <summary>The subkey of the Inno Setup uninstall entry.</summary>
    public const string InnoKey = "{B0E1033D-4B1D-4D27-94EB-B0479B626513}_is1";

    /// <summary>
    /// The subkey for an installation at <paramref name="root"/>: deterministic
    /// per path, so a second install elsewhere is a second entry and an
    /// upgrade in place is the first one again.
    /// </summary>
    /// <returns><c>BrarariaLauncher.</c> and 16 hex digits.</returns>
    public static string For(string root)
    {
        // Case and a trailing separator are removed first, so "C:\Games\Brararia\" and
        // "c:\games\brararia" give the same key.
        string canonical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant();
        // 16 hex digits are the first 8 bytes of the SHA-256, upper case, which is the form
        // IsOwnKeyName accepts.
        string hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..16];
        return Prefix + hash;
    }

    /// <summary>
    /// Whether a subkey name is one Brararia may touch — the removal path's
    /// guard, so it can delete nothing it did not write. The check, not the
    /// caller, is what makes deleting safe to attempt blind.
    /// </summary>
    public static bool IsOwnKeyName(string name) =>
        name.Length == Prefix.Length + 16
        && name.StartsWith(Prefix, StringComparison.Ordinal)
        && name[Prefix.Length..].All(c => c is (>= '0' and <= '9') or (>= 'A' and <= 'F'));
}

/// <summary>
/// The Apps entry's values and registration.
/// The registry calls are in <see cref="WindowsAppsRegistry"/>.
/// </summary>
public static class AppsEntry
{
    /// <summary>The values of the Apps entry for an installation at <paramref name="root"/>.</summary>
    public static IReadOnlyDictionary<string, object> ValuesFor(
        string root, uint clientVersion, long estimatedBytes)
    {
        string launcher = Path.Combine(root, "BrarariaLauncher.exe");
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["DisplayName"] = "Brararia - Granado Espada",
            ["DisplayIcon"] = launcher,
            ["InstallLocation"] = root,
            ["Publisher"] = "Brararia",
            ["URLInfoAbout"] = "https://game.example/",
            ["UninstallString"] = $"\"{launcher}\" --uninstall",
            ["NoModify"] = 1,
            ["NoRepair"] = 1,
            // EstimatedSize is in KiB and must never read as 0.
            ["EstimatedSize"] = (int)Math.Min(int.MaxValue, Math.Max(1, estimatedBytes / 1024)),
            // The client's own identity, lowercase hex.
            ["DisplayVersion"] = $"0x{clientVersion:x8}",
        };
    }

    /// <summary>Creates or refreshes the record and returns its subkey.</summary>
    public static string Register(
        IAppsRegistry registry, string root, uint clientVersion, long estimatedBytes)
    {
        string keyName = AppsEntryNames.For(root);
        registry.Write(keyName, ValuesFor(root, clientVersion, estimatedBytes));
        return keyName;
    }

    /// <summary>
    /// The absolute <c>InstallLocation</c> the Inno uninstall entry
    /// advertises, or <c>null</c>.
    /// </summary>
    public static string? InnoInstallLocation(IAppsRegistry registry)
    {
        // A relative or missing location is treated as absent and gives null.
        if (registry.Read(AppsEntryNames.InnoKey) is { } values
            && values.TryGetValue("InstallLocation", out object? v)
            && v is string path
            && Path.IsPathFullyQualified(path))
            return Path.TrimEndingDirectorySeparator(path);
        return null;
    }
}

/// <summary>
/// <see cref="IAppsRegistry"/> over the current user's Uninstall key in
/// HKCU. HKCU rather than HKLM on purpose: the launcher installs without
/// elevation, so the machine-wide hive would be out of reach.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsAppsRegistry : IAppsRegistry
{
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public void Write(string keyName, IReadOnlyDictionary<string, object> values)
    {
        if (!AppsEntryNames.IsOwnKeyName(keyName))
            throw new InvalidOperationException(
                "Only the launcher's own Apps entry is written.");

        // Every value of the given dictionary is set; names it leaves out keep what the key
        // already had.
        using var key = Microsoft.Win32.Registry.CurrentUser
            .CreateSubKey($@"{UninstallKey}\{keyName}", writable: true)!;
        foreach (var (name, value) in values)
            // Integers as DWORD, everything else as a string.
            key.SetValue(name, value,
                value is int ? Microsoft.Win32.RegistryValueKind.DWord
                             : Microsoft.Win32.RegistryValueKind.String);
    }

    public IReadOnlyDictionary<string, object>? Read(string keyName)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser
            .OpenSubKey($@"{UninstallKey}\{keyName}");
        if (key is null) return null;
        // Values that read back as null are left out, so callers get no null entries.
        return key.GetValueNames()
            .Where(name => key.GetValue(name) is not null)
            .ToDictionary(name => name, name => key.GetValue(name)!, StringComparer.Ordinal);
    }

    public bool Delete(string keyName)
    {
        if (!AppsEntryNames.IsOwnKeyName(keyName))
            throw new InvalidOperationException(
                "Only the launcher's own Apps entry is removed.");

        using var uninstall = Microsoft.Win32.Registry.CurrentUser
            .OpenSubKey(UninstallKey, writable: true);
        // Probing first is how Delete tells a removal apart from nothing to remove.
        using (var existing = uninstall?.OpenSubKey(keyName))
        {
            if (existing is null) return false;
        }
        // uninstall cannot be null here, since a missing Uninstall key already returned false
        // above.
        uninstall!.DeleteSubKeyTree(keyName, throwOnMissingSubKey: false);
        return true;
    }
}
