/*
 * Holds the single debug callback code, 0x134, kept apart from the main callback codes.
 */
namespace SDKScan.Core.SdkTypes;

public enum KAV_DBG_CODE
{
    DEBUG_EVENT = 0x134
}
