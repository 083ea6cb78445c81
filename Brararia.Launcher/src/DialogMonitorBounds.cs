using System.Windows;

namespace Brararia.Launcher;

/// <summary>Keeps a dialog inside the screen's work area, however large the text is scaled.</summary>
internal static class DialogMonitorBounds
{
    public static void Attach(Window dialog, double width)
    {
        var area = SystemParameters.WorkArea;
        dialog.Width = Math.Min(width, area.Width);
        dialog.MaxHeight = area.Height;
        // Once laid out, the dialog is moved back inside the work area if it reaches past it.
        dialog.Loaded += (_, _) =>
        {
            dialog.Left = Math.Max(area.Left, Math.Min(dialog.Left, area.Right - dialog.ActualWidth));
            dialog.Top = Math.Max(area.Top, Math.Min(dialog.Top, area.Bottom - dialog.ActualHeight));
        };
    }
}
