using SDKScan.Core;
using SDKScan.Core.SdkTypes;

namespace SDKScan.Core;

/// <summary>
/// Instances passed to native code must stay referenced while the engine can invoke them.
/// </summary>
internal unsafe delegate KLAV_ERR HandleByteFunc(void* arg1, int arg2, sbyte* arg3);
internal unsafe delegate KLAV_ERR HandleFindFunc(IntPtr arg1, KLAV_Engine* arg2,
    KLAV_Properties* arg3);

internal unsafe delegate KLAV_ERR HandleObjFunc(void* arg1, kav_context* arg2, uint arg3,
    KLAV_Properties* arg4);

/// <summary>
/// These are bit flags, so INFO | DEBUG gives 3.
/// </summary>
[Flags]
public enum PreloadFlags : int
{
    NONE = 0,
    INFO = 1,
    DEBUG = 2,
}
