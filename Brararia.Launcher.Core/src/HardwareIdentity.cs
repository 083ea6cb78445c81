using Microsoft.Win32;

namespace Brararia.Launcher.Core;

/// <summary>
/// Kind and Value are free strings; nothing in this record restricts them.
/// </summary>
public sealed record HardwareComponent(string Kind, string Value);
public sealed record HardwareReport(string Schema, IReadOnlyList<HardwareComponent> Components)
{
    public const string CurrentSchema = "brararia-hwid/2";
}

/// <summary>Collects the hardware report a sign-in carries.</summary>
public static class HardwareIdentity
{
    /// <summary>
    /// The machine's own identifier (Windows' MachineGuid; machine-id elsewhere) and processor
    /// count, each sent only as a SHA-256 so no raw identifier leaves the PC.
    /// </summary>
    public static HardwareReport Collect()
    {
        string? machine = null;
        try
        {
            machine = OperatingSystem.IsWindows()
                ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return new HardwareReport(HardwareReport.CurrentSchema,
        [
            new HardwareComponent("machine", Sha256.Bytes(System.Text.Encoding.UTF8.GetBytes(machine ?? Environment.MachineName))),
            new HardwareComponent("cpu", Sha256.Bytes(System.Text.Encoding.UTF8.GetBytes(Environment.ProcessorCount.ToString()))),
        ]);
    }
}
