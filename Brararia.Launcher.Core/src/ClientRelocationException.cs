using System;
using System.IO;

namespace Brararia.Launcher.Core;

/// <summary>A client ownership or launch constraint was violated.</summary>
public sealed class ClientRelocationException : IOException
{
    /// <summary>Creates a human-readable client operation error.</summary>
    public ClientRelocationException(string message) : base(message) { }

    /// <summary>Creates a client operation error with an underlying cause.</summary>
    public ClientRelocationException(string message, Exception inner) : base(message, inner) { }
}
