namespace Brararia.Launcher.Core;

/// <summary>
/// Source delta together with the local path of its payload.
/// </summary>
public sealed record IpfResourcePatchInput(IpfDeltaDescriptor Delta, string PayloadPath);
