/*
 * Declares the signatures of native callbacks for log text, engine preloading and scan events,
 * each returning KLAV_ERR, plus combinable preload flags.
 */
using SDKScan.Core;
using SDKScan.Core.SdkTypes;

namespace SDKScan.Core;

internal unsafe delegate KLAV_ERR LoggerFuncCallback(void* userArg, int level, sbyte* text);
internal unsafe delegate KLAV_ERR PreloadFuncCallback(IntPtr userArg, KLAV_Engine* engine,
    KLAV_Properties* props);

internal unsafe delegate KLAV_ERR ScanFuncCallback(void* userArg, kav_context* ctx, uint code,
    KLAV_Properties* props);

[Flags]
public enum PreloadFlags : int
{
    NONE = 0,
    INFO = 1,
    DEBUG = 2,
}
