using System;

namespace PEInspector;

/// <summary>Raised when a PE file cannot be parsed.</summary>
public class PEParsingException : Exception
{
    public PEParsingException(string message) : base(message) { }
    /// <summary>
    /// Keeps the underlying failure available to callers through InnerException.
    /// </summary>
    public PEParsingException(string message, Exception inner) : base(message, inner) { }
}
