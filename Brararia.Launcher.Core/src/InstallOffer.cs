using System.Security.Cryptography;
using System.Text;

namespace Brararia.Launcher.Core;

public sealed record InstallOffer(
    Uri RootUri,
    LegacyManifest Root,
    LegacyManifest Latest,
    ClientFileBaseline List,
    ClientDefaults Defaults,
    byte[] Terms,
    byte[] Settings)
{
    /// <summary>
    /// Lowercase hex hash of the exact terms bytes, used to tell which terms text was shown.
    /// </summary>
    public string TermsSha256 => Convert.ToHexStringLower(SHA256.HashData(Terms));
    public string TermsText
    {
        get
        {
            // Invalid UTF-8 is replaced rather than thrown; a leading BOM is removed by hand since
            // GetString keeps it.
            var text = new UTF8Encoding(false, false).GetString(Terms);
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
    }

    /// <summary>
    /// Fixed 80 MiB allowance for the launcher, added to the file and defaults sizes when computing
    /// required space.
    /// </summary>
    public long LauncherBytesEstimate => 80L * 1024 * 1024;
    public long RequiredBytes => InstallFolderRules.RequiredBytes(
        List.TotalBytes, Defaults.TotalBytes, LauncherBytesEstimate, Defaults.WorkingSpaceBytes);
}
