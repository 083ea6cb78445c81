// Stand-in data access: the data folder's files, their SHA-256, and the development key that
// signs every document the stand-in serves.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Brararia.Stubs;

public sealed class DataFolder(string root)
{
    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>One file of a folder: its forward-slash path, length and lower-case SHA-256.</summary>
    public sealed record Entry(string Path, long Length, string Sha256, string FullPath);

    /// <summary>Every file under the folder, ordered by path, hashed now.</summary>
    public IReadOnlyList<Entry> Files(string folder)
    {
        var full = System.IO.Path.Combine(Root, folder);
        if (!Directory.Exists(full)) return [];
        return Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories)
            .Select(path => new Entry(System.IO.Path.GetRelativePath(full, path).Replace('\\', '/'),
                new FileInfo(path).Length, Hash(path), path))
            .OrderBy(entry => entry.Path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>A file anywhere in the data folder with this SHA-256, or null.</summary>
    public string? FindContent(string sha256) =>
        Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories)
            .FirstOrDefault(path => Hash(path) == sha256);

    /// <summary>A section of portal.ini, read now.</summary>
    public IReadOnlyDictionary<string, string> Section(string section)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var current = "";
        foreach (var raw in File.ReadAllLines(System.IO.Path.Combine(Root, "portal.ini")))
        {
            var line = raw.Trim();
            if (line.StartsWith('[')) current = line.Trim('[', ']');
            else if (current == section && line.IndexOf('=') is > 0 and var split)
                values[line[..split]] = line[(split + 1)..];
        }
        return values;
    }

    /// <summary>A [section] key of portal.ini.</summary>
    public string Setting(string section, string key) =>
        Section(section).TryGetValue(key, out var value) ? value : throw new InvalidDataException($"portal.ini has no [{section}] {key}.");

    public uint Version => uint.Parse(Setting("Portal", "Version")[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>The signed envelope: the payload and its Ed25519 signature by the development key.</summary>
    public byte[] Sign(string payload)
    {
        var pem = File.ReadAllText(System.IO.Path.Combine(Root, "..", "keys", "development-private.pem"));
        var fields = PemEncoding.Find(pem);
        var key = (Ed25519PrivateKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(pem[fields.Base64Data]));
        var data = Encoding.UTF8.GetBytes(payload);
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(data, 0, data.Length);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload, signature = Convert.ToBase64String(signer.GenerateSignature()) });
    }

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
