namespace Brararia.Launcher.Core;

/// <summary>One line per core event in the launcher's log, beside the install lines.</summary>
internal static class BrarariaDiagnostics
{
    public static void Write(string level, string message)
    {
        try
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrarariaLauncher", "launcher.log");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Each line is a UTC round-trip timestamp, the level and the message; any write
            // failure is ignored so logging never stops the caller.
            File.AppendAllText(file, $"{DateTimeOffset.UtcNow:O} {level} {message}\n");
        }
        catch { }
    }
}
