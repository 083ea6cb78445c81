/*
 * Declares what a browser surface offers: readiness, economy visibility, asynchronous suspend and
 * resume.
 */
namespace Brararia.Launcher;

internal interface IEconomyBrowserSurface
{
    bool IsInitialized { get; }
    void SetEconomyVisibility(bool hidden);
    Task<bool> SuspendAsync();
    void Resume();
}
