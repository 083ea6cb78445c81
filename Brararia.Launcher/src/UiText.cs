/*
 * Resolves Launcher text through LauncherTextCatalog for the current language and keeps WPF
 * properties translated. Every binding made here points at the Revision counter of one shared
 * source and uses a converter that ignores the bound value and reruns a text function. SetLanguage
 * bumps that counter, so WPF re-reads each bound property in the new language. SetText, Bind,
 * BindDynamic, LocalizeTree and the XAML TextExtension all build their bindings through
 * CreateBinding, and failure codes map to catalog key families for titles and help texts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>All visible Launcher text resolves through the shared locale catalog.</summary>
internal static class UiText
{
    /// <summary>
    /// Single notifier shared by every binding; it exists to announce a language change.
    /// </summary>
    private static readonly LocaleBindingSource Source = new();
    public static string LanguageCode { get; private set; } = GameLanguages.English;

    public static event EventHandler? LanguageChanged;

    public static void SetLanguage(string languageCode)
    {
        // The check uses the normalized code, so a call that normalizes to the current language
        // returns without refreshing bindings or raising LanguageChanged.
        var normalized = LauncherTextCatalog.NormalizeLanguage(languageCode);
        if (normalized == LanguageCode)
            return;
        LanguageCode = normalized;
        // Refresh must come after LanguageCode is updated, because the converters read
        // LanguageCode when WPF re-evaluates them.
        Source.Refresh();
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    public static string T(string key, params object[] arguments) =>
        LauncherTextCatalog.Get(LanguageCode, key, arguments);

    /// <summary>
    /// Title and help keys share one family: NETWORK reads Error.network.title, INSTALL-DISK-FULL
    /// reads Install.error.disk-full.title, and an unlisted code falls back to Error.launch.title.
    /// </summary>
    public static string FailureTitle(LauncherFailure failure) =>
        T(FailureFamily(failure.Code) + ".title");

    public static string FailureGuidance(LauncherFailure failure) =>
        T(FailureFamily(failure.Code) + ".help");

    /// <summary>
    /// An installer code reads the install window's texts: its family prefix plus the code's
    /// distinguishing tail, lower-cased. Every other code reads its category's.
    /// </summary>
    internal static string FailureFamily(string code) => code.StartsWith("INSTALL-", StringComparison.Ordinal)
        ? "Install.error." + code["INSTALL-".Length..].ToLowerInvariant()
        : "Error." + FailureCategory(code);

    /// <summary>
    /// Several codes can share one category; any code not listed here reads the generic launch
    /// texts.
    /// </summary>
    private static string FailureCategory(string code) => code switch
    {
        "TEST-CLIENT-VERSION" => "testClient",
        "TEST-CLIENT-SPACE" => "testSpace",
        "TEST-CLIENT-ERROR" or "TEST-CLIENT-SEED" => "testSeed",
        "TEST-CLIENT-LIVE-DIRTY" => "testDirty",
        "TEST-CLIENT-REBUILDING" => "testRebuilding",
        "TEST-CLIENT-CHANNEL-DENIED" => "testDenied",
        "TEST-CLIENT-CHANNEL-DOWN" => "testDown",
        "TEST-CLIENT-UNAVAILABLE" => "testUnavailable",
        "TEST-CLIENT-EXE-NOT-APPROVED" => "testExe",
        "TEST-CLIENT-FOREIGN-FOLDER" => "testForeign",
        "TEST-CLIENT-GAME-OPEN" => "testGameOpen",
        "TEST-CLIENT-FOLDER" => "testFolder",
        "TEST-CLIENT-NOT-PREPARED" => "testNotPrepared",
        "TEST-CLIENT-BUSY" or "FILE-LOCKED" or "GAME-FILES-BUSY" => "locked",
        "TEST-CLIENT-KR64-OUTDATED" => "testKr64Outdated",
        "TEST-CLIENT-KR64-UNAVAILABLE" => "testKr64Unavailable",
        "TEST-CLIENT-KR64-XIGNCODE" => "testKr64Xigncode",
        "DISK-FULL" => "disk",
        "NETWORK" => "network",
        "CLIENT-LOCATION" => "location",
        "SIGNIN-RATE-LIMIT" => "rate",
        "SESSION-REVOKED" or "GAME-SESSION" => "session",
        "UPDATE-OTHER-LAUNCHER" => "other",
        "UPDATE-GAME-OPEN" => "gameOpen",
        "SIGNIN-VERIFY" => "signInVerify",
        "GAME-IDENTITY-MISMATCH" or "GAME-VERIFY" or "UPDATE-VERIFY" => "verify",
        "GAME-DEPENDENCY" or "GAME-MISSING" => "missing",
        "FILE-ACCESS" => "access",
        "SIGNIN-SERVICE" => "signInService",
        "SIGNIN-REFUSED" => "signInRefused",
        "UPDATE-STATE" => "state",
        "GAME-LIMIT" => "limit",
        "GAME-BUSY" => "busy",
        "UPDATE-IO" => "files",
        "LAUNCHER-ERROR" => "launcher",
        _ => "launch"
    };

    /// <summary>Translates a literal text property now and when the language changes.</summary>
    public static void SetText(TextBlock target, string key, params object[] arguments) =>
        Bind(target, TextBlock.TextProperty, key, arguments);

    /// <summary>
    /// Arguments are captured once, so a bound text is re-translated on a language change but keeps
    /// the values it was given.
    /// </summary>
    public static void Bind(DependencyObject target, DependencyProperty property, string key, params object[] arguments) =>
        BindDynamic(target, property, () => T(key, arguments));

    /// <summary>
    /// The function runs again on every refresh, so it can produce text that depends on current
    /// state, not only on a fixed key.
    /// </summary>
    public static void BindDynamic(DependencyObject target, DependencyProperty property, Func<string> value) =>
        BindingOperations.SetBinding(target, property, CreateBinding(value));

    /// <summary>Resolves XAML strings stored as bare catalog keys and leaves other text untouched.</summary>
    public static void LocalizeTree(DependencyObject root)
    {
        // Editable controls hold user values, not catalog keys.
        if (root is ComboBox or TextBox or PasswordBox)
            return;
        // A Window is also a ContentControl, so both its title and its content are checked.
        if (root is Window window)
            BindKnown(window, Window.TitleProperty);
        if (root is TextBlock text)
            BindKnown(text, TextBlock.TextProperty);
        if (root is ContentControl content)
            BindKnown(content, ContentControl.ContentProperty);
        if (root is FrameworkElement element)
            BindKnown(element, FrameworkElement.ToolTipProperty);
        // Recursion follows the logical tree only, and the editable controls skipped above are not
        // descended into.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject dependencyChild)
                LocalizeTree(dependencyChild);
    }

    public static void BindKnown(DependencyObject target, DependencyProperty property)
    {
        // Only a string the catalog recognizes as a key is replaced; the binding overrides the
        // local value, and any other text or non-string content stays as set.
        if (target.GetValue(property) is string key &&
            LauncherTextCatalog.TryResolveKey(key, out var resolved))
            Bind(target, property, resolved);
    }

    /// <summary>
    /// The path names Revision only to receive change notifications; the converter discards the
    /// value it is given.
    /// </summary>
    internal static Binding CreateBinding(Func<string> value) => new(nameof(LocaleBindingSource.Revision))
    {
        Source = Source,
        Mode = BindingMode.OneWay,
        Converter = new TextConverter(value)
    };

    private sealed class LocaleBindingSource : System.ComponentModel.INotifyPropertyChanged
    {
        public int Revision { get; private set; }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public void Refresh()
        {
            // Raising PropertyChanged for Revision makes every binding sourced here call its
            // converter again.
            Revision++;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Revision)));
        }
    }

    private sealed class TextConverter(Func<string> text) : System.Windows.Data.IValueConverter
    {
        public object? Convert(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) => text();
        /// <summary>
        /// Bindings are one-way, so nothing is ever written back to the source.
        /// </summary>
        public object? ConvertBack(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }
}

/// <summary>XAML text token such as Text="{ui:Text Play.start}".</summary>
[System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
public sealed class TextExtension(string key) : System.Windows.Markup.MarkupExtension
{
    public string Key { get; set; } = key;

    /// <summary>
    /// The closure reads Key on each evaluation, so it uses the property's value at refresh time
    /// rather than only the constructor argument.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        UiText.CreateBinding(() => UiText.T(Key)).ProvideValue(serviceProvider);
}
