namespace SDKScan.Core.SdkTypes;

public enum TRACE_LEVEL
{
    DEBUG = 0,
    INFO = 2,
    WARNING = 3,
    ERROR = 4,
    /// <summary>
    /// MAX is a bound, not a level to log at.
    /// </summary>
    MAX = 0xFFFF,
    // The engine's names for the same numbers.
    TRACE_INFO = 0,
    TRACE_PLUGIN_INIT = 1,
    TRACE_PLUGIN_INFO = 2,
    TRACE_VERBOSE = 3,
    TRACE_ALLMESS = 4,
    TRACE_NONE = 0xFFFF
}
