namespace Brararia.Launcher.Core;

/// <summary>
/// Carries one of the InstallCodes values alongside the message.
/// </summary>
public sealed class ClientInstallException(
    string code, string message, Exception? inner = null) : Exception(message, inner)
{
    public string Code { get; } = code;
}
