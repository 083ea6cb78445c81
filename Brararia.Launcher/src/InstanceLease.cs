using System.IO;

namespace Brararia.Launcher;

/// <summary>
/// Marks this process as a running launcher until disposed: an exclusive lock file per process
/// under the launcher's local data. Other launchers' files stay locked while they run.
/// </summary>
internal sealed class InstanceLease : IDisposable
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrarariaLauncher", "instances");
    private readonly FileStream _file;

    private InstanceLease(FileStream file) => _file = file;

    public static InstanceLease Acquire(string? folder = null)
    {
        folder ??= Folder;
        Directory.CreateDirectory(folder);
        return new(new FileStream(Path.Combine(folder, Environment.ProcessId + ".lock"), FileMode.Create,
            FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
    }

    /// <summary>True while another launcher holds its lock file in the same folder.</summary>
    public bool HasOtherInstances()
    {
        foreach (var path in Directory.EnumerateFiles(Path.GetDirectoryName(_file.Name)!, "*.lock"))
        {
            if (string.Equals(path, _file.Name, StringComparison.Ordinal)) continue;
            try
            {
                // A lock file that opens is a leftover of a launcher that ended.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                File.Delete(path);
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
        return false;
    }

    public void Dispose() => _file.Dispose();
}
