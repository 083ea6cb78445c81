using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brararia.Launcher.Core;

/// Keeps one client archive and lets the user switch languages without betting on a pack.
public sealed partial class LanguagePackService
{
    public const string StateFolder = ".brararia-lang";
    readonly string _root;
    readonly HttpClient _http;
    private readonly DownloadBandwidthLimiter? _limiter;
    public LanguagePackService(string root, HttpClient http, DownloadBandwidthLimiter? limiter = null)
    {
        _root = Path.GetFullPath(root);
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _limiter = limiter;
    }
    string Archive => SafePaths.Resolve(_root, LanguagePackCatalog.ArchivePath);
    string Folder => SafePaths.Resolve(_root, StateFolder);
    string StatePath => Path.Combine(Folder, "state.json");
    string EnglishCache(string sha) => Path.Combine(Folder, "en", sha + ".ipf");
    string PackCache(string sha) => Path.Combine(Folder, "packs", sha + ".ipf");

    /// Reports the language this install should use, including the pre-pack launcher state.
    public string ChosenLanguage()
    {
        var store = GameLanguageStore.ForGame(_root);
        if (store.Exists) return store.Load();
        var migrated = ReadState()?.Language;
        if (migrated is not null and not GameLanguages.English && GameLanguages.IsKnown(migrated))
        {
            // Move the preference only after the game accepted it, so a failed
            // game write cannot leave a choice present in only one language file.
            store.Save(migrated);
            return migrated;
        }
        return GameLanguages.English;
    }
    /// True while the verified English archive is being replaced by a language pack.
    public async Task<bool> HasAppliedPackAsync(
        CancellationToken token = default)
    {
        var state = ReadState();
        return state is not null
            && await MatchesAsync(Archive, state.Pack, token).ConfigureAwait(false);
    }

    /// Restores the committed signed English archive captured before a pack.
    public async Task<bool> RestoreEnglishAsync(
        CancellationToken token = default)
    {
        var state = ReadState();
        if (state is null) return true;
        if (!await MatchesAsync(Archive, state.Pack, token).ConfigureAwait(false))
        {
            // A newer official patcher already moved the game past this historical pack.
            ClearState();
            return true;
        }
        var cached = EnglishCache(state.English.Sha256);
        if (!await MatchesAsync(cached, state.English, token).ConfigureAwait(false)) return false;
        await ReplaceArchiveAsync(cached, state.English, token).ConfigureAwait(false);
        ClearState();
        return true;
    }

    /// Cannot silently choose a language after a new official patch changed the
    /// archive without refreshing the signed language list.
    public async Task<LanguageOutcome> EnsureAsync(
        LanguagePackCatalog? catalog, LegacyManifest manifest, string language,
        IProgress<PatchProgress>? progress, CancellationToken token = default)
    {
        // A null catalog is allowed and only ever leads to the English path, because a pack is
        // looked up only when a catalog exists.
        ArgumentNullException.ThrowIfNull(manifest);
        if (!GameLanguages.IsKnown(language)) language = GameLanguages.English;
        if (catalog != null)
            LanguagePackCatalog.RequireAgreement(catalog, manifest);
        LanguageArchive? pack = null;
        if (language != GameLanguages.English && catalog != null)
            catalog.Packs.TryGetValue(language, out pack);
        if (pack is null)
        {
            await RestoreOrFetchEnglishAsync(catalog, manifest, token).ConfigureAwait(false);
            return language == GameLanguages.English ? LanguageOutcome.AlreadyApplied : LanguageOutcome.PackUnavailable;
        }

        // The archive may already hold this pack, for example after a state-file loss. The state
        // is then rebuilt without downloading again.
        if (await MatchesAsync(Archive, pack, token).ConfigureAwait(false))
        {
            var current = ReadState();
            // The state is rewritten only when the recorded pack digest differs, so a repeated
            // launch does no extra write.
            if (current?.Pack.Sha256 != pack.Sha256)
                WriteState(new State(catalog!.Version, language, pack, catalog.English));
            return LanguageOutcome.AlreadyApplied;
        }
        // Cache the English archive first.
        var englishCache = EnglishCache(catalog!.English.Sha256);
        if (!await MatchesAsync(englishCache, catalog.English, token).ConfigureAwait(false))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(englishCache)!);
            // Only proceed when the current archive is provably the signed English one.
            // Caching whatever happens to be at ge/dictionary.ipf would poison every future
            // restore if the player had already fetched a pack or a third party had edited it.
            if (await MatchesAsync(Archive, catalog.English, token).ConfigureAwait(false))
                await CopyVerifiedAsync(Archive, englishCache, catalog.English, token).ConfigureAwait(false);
            else
                await DownloadAsync(new Uri(manifest.PatchBaseUri, "../files/"), catalog.English,
                    englishCache, "English game text", progress, token).ConfigureAwait(false);
        }
        var packCache = PackCache(pack.Sha256);
        Directory.CreateDirectory(Path.GetDirectoryName(packCache)!);
        await DownloadAsync(catalog.FilesBase, pack, packCache, "Game text " + language,
            progress, token).ConfigureAwait(false);
        // The state is written only after the replacement is verified. A failure before this point
        // leaves the previous state describing the archive.
        await ReplaceArchiveAsync(packCache, pack, token).ConfigureAwait(false);
        WriteState(new State(catalog.Version, language, pack, catalog.English));
        // The kept names are the digests just written to the state, so pruning never removes the
        // files the next restore needs.
        Prune(catalog.English.Sha256, pack.Sha256);
        return LanguageOutcome.Applied;
    }

    async Task RestoreOrFetchEnglishAsync(
        LanguagePackCatalog? catalog, LegacyManifest manifest, CancellationToken token)
    {
        var state = ReadState();
        if (state is null) return;
        if (!await MatchesAsync(Archive, state.Pack, token).ConfigureAwait(false))
        {
            ClearState();
            return;
        }
        // RestoreEnglishAsync returns false when the cached English file is missing or no longer
        // matches its digest. That case falls through to a fresh download.
        if (await RestoreEnglishAsync(token).ConfigureAwait(false) && ReadState() is null)
        {
            Prune(null, null);
            return;
        }
        // The signed catalog is required here: its file name is the archive digest.
        // Without it the cached English archive cannot be located at all.
        if (catalog is null)
            throw new InvalidDataException(
                "The English game text cannot be restored without the signed catalog.");
        var cached = EnglishCache(catalog.English.Sha256);
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        await DownloadAsync(new Uri(manifest.PatchBaseUri, "../files/"), catalog.English,
            cached, "English game text", null, token).ConfigureAwait(false);
        await ReplaceArchiveAsync(cached, catalog.English, token).ConfigureAwait(false);
        ClearState();
        Prune(null, null);
    }

    async Task DownloadAsync(
        Uri filesBase, LanguageArchive archive, string finalPath, string label,
        IProgress<PatchProgress>? progress, CancellationToken token)
    {
        // The base Uri (with its trailing slash) is produced from the address the launcher was
        // configured with, so verify the complete URL once rather than every file from a fragment.
        SignedChannel.RequireHttps(filesBase, "Language archive store");
        // The file is stored under its digest, so the request path is the SHA-256 itself and a
        // finished download is accepted only if its length and digest match.
        await VerifiedDownload.GetAsync(_http, new Uri(filesBase, archive.Sha256), finalPath,
            finalPath + ".partial", archive.Length,
            requireHttps: true, retainPartial: true,
            verifier: (path, cancellation) => PatchService.FileMatchesAsync(
                path, archive.Length, archive.Sha256, cancellation),
            label, (received, total) => progress?.Report(new PatchProgress(label,
                total is > 0 ? received * 100.0 / total.Value : 0, received,
                total ?? archive.Length)), token,
            _limiter).ConfigureAwait(false);
    }

    static async Task CopyVerifiedAsync(string source, string destination,
        LanguageArchive archive, CancellationToken token)
    {
        // The copy goes to a side file and is verified before it is moved, so the destination
        // never holds unverified bytes.
        var temporary = destination + ".copy";
        File.Copy(source, temporary, true);
        if (!await MatchesAsync(temporary, archive, token).ConfigureAwait(false))
        {
            File.Delete(temporary);
            throw new InvalidDataException("The game text archive changed while it was being saved.");
        }
        File.Move(temporary, destination, true);
    }

    async Task ReplaceArchiveAsync(
        string source, LanguageArchive archive, CancellationToken token)
    {
        var target = Archive;
        // The staging file sits next to the target, so the final move is a rename within one
        // folder rather than a copy across volumes.
        var staged = target + ".brararia-lang.tmp";
        SafePaths.EnsureSafeFileSystemPath(staged);
        await CopyVerifiedAsync(source, staged, archive, token).ConfigureAwait(false);
        File.Move(staged, target, true);
        // The target is checked again after the move, because the rename itself is not verified by
        // CopyVerifiedAsync.
        if (!await MatchesAsync(target, archive, token).ConfigureAwait(false))
            throw new InvalidDataException("The game text archive could not be verified after the change.");
    }

    /// <summary>
    /// A missing file counts as a mismatch rather than an error, so callers can treat "absent" and
    /// "wrong" alike.
    /// </summary>
    static Task<bool> MatchesAsync(string path, LanguageArchive archive, CancellationToken token)
        => File.Exists(path)
            ? PatchService.FileMatchesAsync(path, archive.Length, archive.Sha256, token)
            : Task.FromResult(false);

    void WriteState(State state)
    {
        Directory.CreateDirectory(Folder);
        // The pack fields are serialized as Sha256 and Length, while the English fields get
        // explicit names so the two digests do not collide.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            state.Version, state.Language, state.Pack.Sha256, state.Pack.Length,
            EnglishSha256 = state.English.Sha256, EnglishLength = state.English.Length
        });
        // Writing to a temporary file and then moving it means a reader sees either the old state
        // or the new one, never a half-written file.
        var temporary = StatePath + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, StatePath, true);
    }

    void ClearState()
    {
        if (File.Exists(StatePath))
            File.Delete(StatePath);
    }

    /// Keeps only the two archives a switch needs (the selected language and its English
    /// fallback) instead of accumulating every language the player has ever tried.
    void Prune(string? keepEnglish, string? keepPack)
    {
        foreach (var (folder, keep) in new[]
            { (Path.Combine(Folder, "en"), keepEnglish), (Path.Combine(Folder, "packs"), keepPack) })
        {
            if (!Directory.Exists(folder)) continue;
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(path);
                // The match is a prefix match, so side files of the kept digest, such as
                // ".partial", survive. A null key deletes every file in that folder.
                if (keep is not null && name.StartsWith(keep, StringComparison.Ordinal)) continue;
                // A file that cannot be deleted now, for example because it is still open, is left
                // in place and tried again on the next prune.
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    private sealed record State(uint Version, string Language, LanguageArchive Pack, LanguageArchive English);

    /// Reads back what WriteState wrote; null when the file is missing, damaged or names a digest
    /// that cannot build a cache path.
    State? ReadState()
    {
        try
        {
            if (!File.Exists(StatePath) || new FileInfo(StatePath).Length > 64 * 1024) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(StatePath));
            var root = document.RootElement;
            var pack = new LanguageArchive(root.GetProperty("Sha256").GetString()!, root.GetProperty("Length").GetInt64());
            var english = new LanguageArchive(root.GetProperty("EnglishSha256").GetString()!, root.GetProperty("EnglishLength").GetInt64());
            var language = root.GetProperty("Language").GetString();
            if (language is null || !ValidArchive(pack) || !ValidArchive(english)) return null;
            return new State(root.GetProperty("Version").GetUInt32(), language, pack, english);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                                      or InvalidOperationException or KeyNotFoundException or FormatException
                                      or NullReferenceException)
        {
            return null;
        }
    }

    static bool ValidArchive(LanguageArchive archive) =>
        archive.Sha256 is { Length: 64 } sha && sha.All(char.IsAsciiHexDigitLower)
        && archive.Length is > 0 and <= LanguagePackCatalog.MaximumArchiveBytes;
}

/// Starts the official ge.exe after the user accepts the patch.
public sealed partial class GameLaunchService
{
    static readonly string[] NativeDependencies =
    {
        "BugTrap.dll", "fmod.dll", "d3dx9_41.dll", "libcurl.dll", "SpeedTreeRT.dll", "MSVCP60.dll", "PathEngine.DLL"
    };
    static readonly string[] NativeDependencies64 =
    {
        "BugTrap_x64.dll", "fmod64.dll", "d3dx9_41_x64.dll", "libcurl_x64.dll", "PathEngine_x64.dll"
    };
    /// Both clients of either build, for the two-client limit.
    internal static readonly string[] GameProcessNames = { "ge", "ge64" };
    LauncherSettings _settings;

    /// A process object does not own a Windows process-start lease. Use a fresh
    /// process name snapshot before authentication instead of long-lived handles.
    public static int CountRunningGameClients()
    {
        var running = 0;
        foreach (var process in GameProcessNames.SelectMany(Process.GetProcessesByName))
            using (process)
            {
                try
                {
                    // Processes that have already exited are not counted toward the limit.
                    if (!process.HasExited) running++;
                }
                catch (InvalidOperationException) { continue; }
                catch (System.ComponentModel.Win32Exception)
                {
                    // An access failure stops the launch rather than undercounting clients and
                    // starting a third one.
                    throw new InvalidOperationException(
                        "Cannot verify the number of running game clients.");
                }
            }
        return running;
    }
    public GameLaunchService(LauncherSettings settings) => _settings = settings;
    public ProcessStartInfo BuildStartInfo(bool windowed) =>
        BuildStartInfo(windowed, null, null);
    internal ProcessStartInfo BuildStartInfo(bool windowed, string? authorizedAccount,
                                             string? nativeTicket = null)
    {
        var fileName = ResolveExecutable(_settings.Executable);
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = Path.GetDirectoryName(fileName),
            UseShellExecute = false
        };
        // ArgumentList preserves normal Windows quoting for arguments with spaces/quotes while
        // never routing account, token, or files through cmd.exe or PowerShell.
        foreach (var configured in _settings.Arguments)
            startInfo.ArgumentList.Add(configured.Replace("{windowmode}", windowed ? "1" : "0",
                StringComparison.Ordinal));
        // Middle-login arguments are added only when the settings enable them and an account was
        // authorized. Otherwise the configured arguments are used alone.
        if (_settings.UseMiddleLogin && authorizedAccount != null)
        {
            startInfo.ArgumentList.Add("-UseMiddle");
            startInfo.ArgumentList.Add("-KEY");
            startInfo.ArgumentList.Add(nativeTicket == null
                ? MiddleLoginKeyEncoder.Encode(authorizedAccount)
                : MiddleLoginKeyEncoder.Encode(authorizedAccount, nativeTicket));
        }
        return startInfo;
    }
    public Process Launch(bool windowed) => Launch(windowed, null);
    internal Process Launch(bool windowed, Action? beforeStart) =>
        Launch(windowed, null, () => { beforeStart?.Invoke(); return null; });
    internal Process Launch(bool windowed, string? authorizedAccount,
                            Func<string?>? beforeStart)
    {
        var missing = Validate();
        if (missing.Count != 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, missing));
        // The "Global\" name makes the lock shared across all user sessions on the machine, so two
        // launchers cannot both pass the client count at the same time.
        using var launch = new Mutex(false, @"Global\Brararia.GameClientLaunch");
        var owned = false;
        try
        {
            try
            {
                owned = launch.WaitOne(TimeSpan.FromSeconds(30));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still owned by this thread after the wait, so it must be
                // released like a normal acquisition.
                owned = true;
            }
            if (!owned)
                throw new InvalidOperationException(
                    "Another game launch is still in progress.");
            // The count is taken while the lock is held, and the start happens under the same
            // lock, so two launchers cannot both see one client and each start another.
            if (CountRunningGameClients() >= 2)
                throw new InvalidOperationException(
                    "Two game clients are already running on this PC.");
            // beforeStart runs only after the limit check passes, so a ticket is never produced
            // for a launch that is refused.
            var nativeTicket = beforeStart?.Invoke();
            return Process.Start(BuildStartInfo(windowed, authorizedAccount, nativeTicket))
                ?? throw new InvalidOperationException("Windows did not return a game process.");
        }
        finally
        {
            // The mutex is released only when it was acquired. Releasing a mutex this thread does
            // not own would throw.
            if (owned) launch.ReleaseMutex();
        }
    }

    /// Opens the game's own settings tool. A game build that does not contain
    /// it degrades to an error instead of launching something else.
    public Process OpenSettings()
    {
        var executable = ResolveExecutable(_settings.SettingsExecutable);
        if (!File.Exists(executable))
            throw new FileNotFoundException("The game's settings tool was not found.", executable);
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false
        };
        return Process.Start(startInfo)
            ?? throw new InvalidOperationException("Windows did not return a settings process.");
    }
    public bool IsGameRunning()
    {
        var executable = ResolveExecutable(_settings.Executable);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            using (process)
            {
                try
                {
                    // The full path is compared, so a same-named executable in another folder does
                    // not count as this game.
                    if (process.MainModule?.FileName is string path
                        && Path.GetFullPath(path).Equals(executable, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception exception) when (
                    exception is System.ComponentModel.Win32Exception or InvalidOperationException
                        or NotSupportedException) { }
            }
        return false;
    }
    string ResolveExecutable(string relative) => SafePaths.Resolve(_settings.GameDirectory, relative);

    /// One line per file the game needs that is missing: the executable and the native
    /// libraries beside it (the 64-bit set for ge64).
    public IReadOnlyList<string> Validate()
    {
        var executable = ResolveExecutable(_settings.Executable);
        if (!File.Exists(executable))
            return [$"The game executable is missing: {_settings.Executable}"];
        var folder = Path.GetDirectoryName(executable)!;
        var dependencies = Path.GetFileNameWithoutExtension(executable)
            .Equals("ge64", StringComparison.OrdinalIgnoreCase) ? NativeDependencies64 : NativeDependencies;
        return dependencies.Where(name => !File.Exists(Path.Combine(folder, name)))
            .Select(name => $"A game library is missing: {name}").ToList();
    }
}
