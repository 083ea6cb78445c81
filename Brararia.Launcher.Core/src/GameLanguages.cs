using System.Collections.Generic;
using System.Linq;

namespace Brararia.Launcher.Core;
/// <summary>
/// A language choice: its code and its name in that language.
/// </summary>
public sealed record GameLanguageChoice(string Code, string NativeName);

/// <summary>
/// The translated client set. English is the client's own language.
/// </summary>
public static class GameLanguages
{
    /// <summary>
    /// English has no pack of its own; the catalog rejects it as a pack key and gives its archive
    /// separately.
    /// </summary>
    public const string English = "en";
    /// <summary>All selectable languages, in display order: English then
    /// the four translations.</summary>
    public static readonly IReadOnlyList<GameLanguageChoice> All =
    [
        new GameLanguageChoice(English, "English"),
        new GameLanguageChoice("zh-CN", "简体中文"),
        new GameLanguageChoice("zh-TW", "繁體中文"),
        new GameLanguageChoice("ko", "한국어"),
        new GameLanguageChoice("ru", "Русский"),
    ];

    /// <summary>True only for a code listed in <see cref="All"/>.</summary>
    public static bool IsKnown(string code) =>
        code is not null && All.Any(choice => choice.Code == code);
}
