/*
 * Keeps one language code in a small JSON file, {"version":1,"gameLanguage":code}, stored under
 * local application data or in a game folder. Load checks the file's size, shape and code, and
 * returns English for anything it cannot accept. Save writes a temporary file and then moves it
 * over the old one. Both catch only the exception types IsStorageError lists.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Brararia.Launcher.Core;

/// <summary>
/// The selected in-game language. Every storage failure reads as English.
/// </summary>
public sealed class GameLanguageStore
{
    private readonly string _path;

    /// <summary>Stores the launcher's state next to the game instead.</summary>
    public static GameLanguageStore ForGame(string gameDirectory) =>
        new(Path.Combine(Path.GetFullPath(gameDirectory), ".brararia-lang"));

    /// <summary>
    /// With no directory the state lives under the user's local application data, in a
    /// BrarariaLauncher folder.
    /// </summary>
    public GameLanguageStore(string? directory = null)
    {
        var stateDirectory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrarariaLauncher");
        // GetFullPath resolves a relative directory against the current directory at construction,
        // so later working-directory changes do not move the file.
        _path = Path.Combine(Path.GetFullPath(stateDirectory), "game-language.json");
    }

    /// <summary>Whether a saved choice exists at all. A missing file is a
    /// first launch; a corrupt one already reads as English, so checking the
    /// file keeps those two cases apart without a sentinel language.</summary>
    public bool Exists
    {
        get
        {
            try
            {
                return File.Exists(_path);
            }
            catch (Exception error) when (IsStorageError(error))
            {
                return false;
            }
        }
    }

    public string Load()
    {
        try
        {
            SafePaths.EnsureSafeFileSystemPath(_path);
            // Empty files and files over 256 bytes are never parsed, while a valid document for
            // any listed code is under 40 bytes.
            if (!File.Exists(_path) || new FileInfo(_path).Length is <= 0  or > 256)
                return GameLanguages.English;
            using var document = JsonDocument.Parse(
                File.ReadAllBytes(_path),
                new JsonDocumentOptions { MaxDepth = 2 });
            var root = document.RootElement;
            // Requires exactly two properties, version as integer 1 and gameLanguage as a string;
            // an extra property, version 2 or a numeric language all fall back to English.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2 ||
                !root.TryGetProperty("version", out var version) ||
                !version.TryGetInt32(out var parsedVersion) || parsedVersion != 1 ||
                !root.TryGetProperty("gameLanguage", out var language) ||
                language.ValueKind != JsonValueKind.String)
            {
                return GameLanguages.English;
            }

            var code = language.GetString();
            // A well-formed file naming a code that GameLanguages does not list, such as "fr",
            // also reads as English.
            return GameLanguages.IsKnown(code) ? code! : GameLanguages.English;
        }
        catch (Exception error) when (IsStorageError(error))
        {
            return GameLanguages.English;
        }
    }

    public bool Save(string code)
    {
        if (!GameLanguages.IsKnown(code)) return false;
        // A fresh GUID suffix keeps concurrent saves off each other's temporary file, and
        // CreateNew refuses to reuse an existing one.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            SafePaths.EnsureSafeFileSystemPath(_path);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { version = 1, gameLanguage = code });
            using (var output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                output.Write(bytes);
                output.Flush(true);
            }
            // The file at _path changes only through this move, and only after the complete bytes
            // were flushed to disk.
            File.Move(temporary, _path, overwrite: true);
            return true;
        }
        catch (Exception error) when (IsStorageError(error))
        {
            return false;
        }
        finally
        {
            try
            {
                // After a successful move the temporary file is gone and this does nothing; after
                // a failure it removes the leftover, ignoring storage errors.
                File.Delete(temporary);
            }
            catch (Exception error) when (IsStorageError(error))
            {
            }
        }
    }

    /// <summary>
    /// Any other exception type escapes Load, Save and Exists.
    /// </summary>
    private static bool IsStorageError(Exception error) =>
        error is IOException or UnauthorizedAccessException or JsonException or
            InvalidDataException or ArgumentException or NotSupportedException or
            System.Security.SecurityException;
}
