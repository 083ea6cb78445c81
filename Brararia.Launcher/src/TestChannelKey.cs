using System.IO;
using System.Reflection;
using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>
/// Gives the public key for the test channel. Override, when set, takes precedence over the
/// embedded resource.
/// </summary>
internal static class TestChannelKey
{
    internal static string? Override { get; set; }
    /// <summary>
    /// The resource is read again on every access; nothing is cached.
    /// </summary>
    public static string PublicKey => Override ?? Read();

    private static string Read()
    {
        // A build without the resource fails here with InvalidDataException rather than returning
        // an empty key.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TestChannelTrust.PublicKeyResource)
            ?? throw new InvalidDataException("The launcher's embedded BrarariaTest key is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
