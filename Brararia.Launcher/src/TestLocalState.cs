using System.Net.Http;
using System.Net.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>
/// An action the player may choose for the test client; None means no action is pending.
/// </summary>
internal enum TestClientAction
{
    None,
    Rebuild,
    Remove
}

/// <summary>
/// Stages of local test client preparation, ordered from none to ready.
/// </summary>
internal enum TestLocalStateKind
{
    NotPrepared,
    Incomplete,
    Copied,
    Ready
}

/// <summary>Where the local test client stands, as the server choice shows it.</summary>
internal static class TestLocalState
{
    /// <summary>No marker: not prepared; an unfinished seed: incomplete; a finished copy: copied; sealed: ready.</summary>
    public static TestLocalStateKind Of(ClientMarker? marker) => marker switch
    {
        null => TestLocalStateKind.NotPrepared,
        { State: ClientMarkerState.Sealed } => TestLocalStateKind.Ready,
        _ when TestClientService.IsCopied(marker) => TestLocalStateKind.Copied,
        _ => TestLocalStateKind.Incomplete,
    };
}
