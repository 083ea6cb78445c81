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
