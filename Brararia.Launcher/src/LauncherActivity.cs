namespace Brararia.Launcher;

/// <summary>The part of the Launcher that is in use.</summary>
internal enum LauncherActivity
{
    /// <summary>
    /// Stages of the Launcher's work; Other covers anything not listed.
    /// </summary>
    Startup,
    Update,
    SignIn,
    Launch,
    Settings,
    Account,
    Other
}
