/*
 * Extends the shared context with two Windows-only settings, the bases specification and the trace
 * flag, which the packed-file parser receives.
 */
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Windows.Context;

public class CalrivioWinContext : CalrivioContext
{
    /// <summary>
    /// The constructor sets both fields once, and they stay public and writable.
    /// </summary>
    public BaseSpecification Bases;
    public bool AvTraces;

    public CalrivioWinContext(string productName, string productVersion, int specVersion, string scannerPath, bool indent, bool ignoreLocale, string usock, OperatingMode mode, bool avtraces, BaseSpecification bases) : base(productName, productVersion, specVersion, scannerPath, indent, ignoreLocale, usock, mode)
    {
        AvTraces = avtraces;
        Bases    = bases;
    }
}
