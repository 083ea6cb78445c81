/*
 * Immutable record holding a path, a length and a SHA-256 string.
 */
namespace Brararia.Launcher.Core;
public sealed record ClientDefaultEntry(string Path, long Length, string Sha256);
