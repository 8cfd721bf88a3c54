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
    MAX = 0xFFFF
}
