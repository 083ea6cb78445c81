using System.IO;
using System.Windows;
using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>
/// The launcher's entry point. A helper mode runs first, without a window or the instance lease;
/// otherwise InstallEntry.Decide chooses the window: uninstall, install, or the main window.
/// </summary>
public sealed class App : Application
{
    internal InstanceLease? InstanceLease { get; private set; }

    [STAThread]
    public static int Main() => new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        var self = Environment.ProcessPath ?? throw new IOException("Cannot resolve the running launcher.");
        if (args.Length > 0 && await RunHelperAsync(self, args))
            return;

        InstanceLease = InstanceLease.Acquire();
        var start = InstallEntry.Decide(Path.GetDirectoryName(self)!, args);
        switch (start.Kind)
        {
            case StartKind.Uninstall:
                Open(new UninstallWindow(start.Root!));
                break;
            case StartKind.Main:
                await StartMainAsync(Path.GetDirectoryName(self)!, args);
                break;
            default:
                UiText.SetLanguage(new PlayerPreferencesStore().Load().LanguageCode);
                Open(new InstallWindow(start, InstallServices.CreateDefault()));
                break;
        }
    }

    /// <summary>The helper modes; true when one ran (the application is then shut down).</summary>
    private async Task<bool> RunHelperAsync(string self, string[] args)
    {
        int Number(int index) => int.Parse(args[index], System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            switch (args[0])
            {
                case InstallEntry.UninstallApplyArgument when args.Length >= 3:
                    try
                    {
                        await UninstallWindow.ApplyAsync(args[1], Number(2));
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
                        or UninstallRefusedException or FormatException or OperationCanceledException)
                    {
                        InstallLog.Write("UNINSTALL-ERROR");
                        MessageBox.Show(UiText.T("Uninstall.refused." + (error is UninstallRefusedException refused ? refused.Reason : UninstallRefusals.Busy)),
                            UiText.T("Uninstall.title"));
                    }
                    break;
                case "--apply-self-update" when args.Length >= 4:
                    await SelfUpdateService.ApplyAsync(args[1], args[2], Number(3));
                    break;
                case "--rollback-self-update" when args.Length >= 5:
                    await SelfUpdateService.RollbackAsync(args[1], args[2], args[3], Number(4));
                    break;
                case "--relay-broker" when args.Length >= 2:
                    await SharedGameRelayServer.RunAsync(self, args[1]);
                    break;
                default:
                    return false;
            }
            Shutdown();
        }
        catch (Exception error)
        {
            // A helper has no window to show its failure in; the log keeps its code.
            InstallLog.Write("HELPER-ERROR " + error.GetType().Name);
            Shutdown(1);
        }
        return true;
    }

    /// <summary>
    /// Settles a pending self update first: a start that never confirmed asks for the rollback;
    /// otherwise the main window opens and, once it runs, the update is confirmed.
    /// </summary>
    private async Task StartMainAsync(string root, string[] args)
    {
        UiText.SetLanguage(new PlayerPreferencesStore().Load().LanguageCode);
        var confirm = Array.IndexOf(args, "--confirm-self-update");
        string? current = confirm >= 0 && confirm + 2 < args.Length ? args[confirm + 1] : null;
        string? previous = confirm >= 0 && confirm + 2 < args.Length ? args[confirm + 2] : null;
        var startup = await SelfUpdateService.RegisterStartupAsync(current, previous, InstanceLease!.HasOtherInstances());
        if (startup is { RollbackRequired: true })
        {
            SelfUpdateService.StartRollback(startup.CurrentHash, startup.PreviousHash);
            Shutdown();
            return;
        }
        Open(new MainWindow(root));
        if (startup is not null && current is not null)
        {
            // The helper watches the restarted launcher; a few healthy seconds confirm it.
            await Task.Delay(TimeSpan.FromSeconds(5));
            await SelfUpdateService.ConfirmStartupAsync(startup.CurrentHash, startup.PreviousHash);
        }
    }

    private void Open(Window window)
    {
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ChatWindow.CloseIfOpen();
        InstanceLease?.Dispose();
        base.OnExit(e);
    }
}
