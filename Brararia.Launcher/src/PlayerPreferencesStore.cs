using System.IO;
using System.Text.Json;
using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>The player's launcher choices: the interface language, and whether it was chosen.</summary>
internal sealed record PlayerPreferences(string LanguageCode, bool LanguageChosen);

/// <summary>
/// Keeps PlayerPreferences in preferences.json under the launcher's local data. Every storage
/// failure reads as the defaults (English, not chosen).
/// </summary>
internal sealed class PlayerPreferencesStore
{
    private static readonly PlayerPreferences Defaults = new(GameLanguages.English, false);
    private readonly string _path;

    public PlayerPreferencesStore(string? directory = null)
    {
        var stateDirectory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrarariaLauncher");
        _path = Path.Combine(Path.GetFullPath(stateDirectory), "preferences.json");
    }

    public PlayerPreferences Load()
    {
        try
        {
            // Only files of 1 to 1024 bytes are parsed.
            if (!File.Exists(_path) || new FileInfo(_path).Length is <= 0 or > 1024)
                return Defaults;
            using var document = JsonDocument.Parse(File.ReadAllBytes(_path), new JsonDocumentOptions { MaxDepth = 2 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version) || !version.TryGetInt32(out var parsed) || parsed != 1
                || !root.TryGetProperty("languageCode", out var language) || language.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("languageChosen", out var chosen) || chosen.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Defaults;
            return new PlayerPreferences(LauncherTextCatalog.NormalizeLanguage(language.GetString()), chosen.GetBoolean());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return Defaults;
        }
    }

    public bool Save(PlayerPreferences preferences)
    {
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = 1,
                languageCode = LauncherTextCatalog.NormalizeLanguage(preferences.LanguageCode),
                languageChosen = preferences.LanguageChosen,
            }));
            // The move replaces the saved file in one step, so a reader sees the old or the new.
            File.Move(temporary, _path, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temporary); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }
}
