using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>
/// What the Launcher already knows with no network at all. Both values are embedded in the
/// executable as resources, and no remote value may change the key.
/// </summary>
internal static class UpdateTrust
{
    /// <summary>
    /// Passed to envelope verification, so only data signed for this client identity is accepted.
    /// </summary>
    public const string ClientId = "brararia-thai";

    /// <summary>
    /// The key is read from the embedded resource on every access, so no setting or download can
    /// replace it.
    /// </summary>
    public static string PublicKey => Read("Brararia.UpdatePublicKey");

    /// <summary>The signed manifest embedded in the executable.</summary>
    public static LegacyManifest Baseline => LegacyManifest.Parse(SignedChannel.VerifyEnvelope(
        Encoding.UTF8.GetBytes(Read("Brararia.UpdateBaseline")), PublicKey, ClientId));

    private static string Read(string name)
    {
        // A missing resource throws InvalidDataException, the same type callers already catch for
        // bad data.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidDataException("The launcher's embedded update trust data is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
