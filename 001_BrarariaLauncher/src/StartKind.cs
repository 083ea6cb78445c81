using System.Net.Http;
using System.Net.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Brararia.Launcher.Core;
using W = System.Windows;
using Win = System.Windows.Controls;

namespace Brararia.Launcher;

/// <summary>
/// Which window or flow the Launcher opens at start; Uninstall leads to the removal window.
/// </summary>
internal enum StartKind
{
    Main,
    Uninstall,
    InstallChoose,
    InstallResume,
    InstallAdopt
}
