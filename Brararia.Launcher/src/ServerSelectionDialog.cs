using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brararia.Launcher;

/// <summary>
/// Modal server picker built in code. Callers read TestSelected and Kr64Chosen only after
/// ShowDialog returns true; Cancel leaves DialogResult false.
/// </summary>
internal sealed class ServerSelectionDialog : Window
{
    private readonly RadioButton _live;
    private readonly RadioButton _test;
    private readonly CheckBox _kr64;
    /// <summary>
    /// Fixed in the constructor: true only when a current Odin choice was passed, so Kr64Chosen can
    /// tell "not offered" from "unchecked".
    /// </summary>
    private readonly bool _kr64Offered;

    public bool TestSelected => _test.IsChecked == true;
    /// Odin Valley opt-in, offered only when the caller passes a current
    /// choice. Null means no Odin choice offered;
    /// false/true is a genuine decision the player made here.
    public bool? Kr64Chosen => _kr64Offered ? _kr64.IsChecked == true : null;

    /// <summary>
    /// No status line and no Odin opt-in; Kr64Chosen stays null.
    /// </summary>
    public ServerSelectionDialog(Window owner, bool testSelected) : this(owner, testSelected, null)
    {
    }

    /// <summary>
    /// Shows the status line when testState is not blank, but still offers no Odin opt-in.
    /// </summary>
    public ServerSelectionDialog(Window owner, bool testSelected, string? testState) : this(owner, testSelected, testState, null)
    {
    }

    public ServerSelectionDialog(Window owner, bool testSelected, string? testState, bool? kr64)
    {
        _live = new RadioButton { Content = "Brararia", GroupName = "Server", Margin = new Thickness(0, 0, 0, 14), FontSize = 16 };
        _test = new RadioButton { Content = "BrarariaTest", GroupName = "Server", Margin = new Thickness(0, 0, 0, 14), FontSize = 16 };
        _kr64 = new CheckBox { Margin = new Thickness(26, 2, 0, 4), FontSize = 13 };
        Owner = owner; Title = UiText.T("Test.chooseTitle"); Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(17, 22, 17)); Foreground = new SolidColorBrush(Color.FromRgb(233, 212, 161));
        _live.Foreground = Foreground; _test.Foreground = Foreground;
        var panel = new StackPanel { Margin = new Thickness(25) };
        panel.Children.Add(new TextBlock { Text = UiText.T("Test.chooseTitle"), FontFamily = new FontFamily("Georgia"), FontSize = 24, Margin = new Thickness(0, 0, 0, 20) });
        panel.Children.Add(new TextBlock { Text = UiText.T("Test.chooseHelp"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20) });
        panel.Children.Add(_live);
        panel.Children.Add(_test);
        // Live-service answer while the client picks, so testing never
        // happens against a dead target without the player seeing why.
        if (!string.IsNullOrWhiteSpace(testState))
        {
            panel.Children.Add(new TextBlock { Text = testState, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(26, -8, 0, 6), Foreground = Foreground });
        }
        if (kr64 is bool current)
        {
            _kr64Offered = true;
            _kr64.Content = new TextBlock { Text = UiText.T("Test.kr64"), TextWrapping = TextWrapping.Wrap, Foreground = Foreground };
            _kr64.Foreground = Foreground;
            _kr64.IsChecked = current;
            // Starts disabled when the live server is preselected, matching the Checked handlers
            // below, which only fire on later changes.
            _kr64.IsEnabled = testSelected;
            // The opt-in is test-only; a player who picks the live server
            // cannot keep entering Test just because Odin was checked.
            _test.Checked += (_, _) => _kr64.IsEnabled = true;
            // Disabling does not clear the tick, so Kr64Chosen still reports the last checked
            // state even with live selected.
            _live.Checked += (_, _) => _kr64.IsEnabled = false;
            panel.Children.Add(_kr64);
            panel.Children.Add(new TextBlock { Text = UiText.T("Test.kr64Help"), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(26, 0, 0, 6), Foreground = Foreground });
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var cancel = new Button { Content = UiText.T("Common.cancel"), IsCancel = true, MinWidth = 100, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 10, 0) };
        var choose = new Button { Content = UiText.T("Test.choose"), IsDefault = true, MinWidth = 100, Padding = new Thickness(10, 7, 10, 7), Background = new SolidColorBrush(Color.FromRgb(186, 150, 87)), Foreground = Brushes.Black };
        choose.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(cancel);
        buttons.Children.Add(choose);
        panel.Children.Add(buttons);
        // Never scrolls at normal text scaling, but at an enlarged
        // Windows text size the Odin line + its help + both buttons can be taller
        // than the screen and the buttons end up off screen with no
        // way to reach them. Scrolling keeps the decision path reachable at any scaling.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Set after the Checked handlers are attached, so the preselection runs them and the
        // checkbox state agrees with the selected server.
        _test.IsChecked = testSelected;
        _live.IsChecked = !testSelected;
        // Keeps the dialog within the owner's monitor at the 520 width set above.
        DialogMonitorBounds.Attach(this, 520);
    }
}
