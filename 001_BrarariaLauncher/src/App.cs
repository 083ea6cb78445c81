using System.Windows;

namespace Brararia.Launcher;

/// <summary>
/// The launcher's entry point. It decides what one start does and opens that window.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnLastWindowClose };
        return app.Run();
    }
}
