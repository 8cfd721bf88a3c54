/*
 * Names the numeric property codes that are cast to the uint code argument of the native property
 * getters and setters. Every listed value fits in a uint; the largest are 0x10004034 and nearby
 * codes.
 */
namespace SDKScan.Core.SdkTypes;

public enum KLAV_PROPS
{
    // Mask of inheritable properties
    F_INHERITABLE = 0x8000000,

    VERDICT_DETECT_SEVERITY = 0x2000321,

    // Object of scan procedure
    OBJECT = 0x7000100,

    DEBUG_EVENT_ID = 0x2000008,
    DEBUG_EVENT_INFO = 0x7000009,

    VAR_NAME = 0x6000030,
    VAR_VALUE = 0x6000031,

    CONTEXT = 0x7000001,
    PARENT_CONTEXT = 0x7000020,

    OBJECT_SIZE = 0x3000127,
    INFO_CATEGORY = 0x6000040,
    INFO_TYPE = 0x6000041,
    INFO_MESSAGE = 0x6000042,
    INFO_TEXT = 0x6000043,

    OBJECT_PATH = 0x6000102,
    OBJECT_CTIME = 0x5000128,
    OBJECT_MTIME = 0x5000129,
    INSTALLER_APP_NAME = 0x6004030,

    VERDICT_ENGINE_NAME = 0x6000325,
    MOBILE_ML_VERSION = 0x2004032,
    MOBILE_ML_DATA = 0x10004033,
    MOBILE_ML_FEATURES = 0x10004034,

    OBJECT_HASH_MD5 = 0x1000011A,

    ENGINE_DEBUG_FLAGS = 0x2001001,

    VERDICT_NAME = 0x6000301,
    VERDICT_RECORD_ID = 0x2000304,
    VERDICT_TYPE = 0x2000305,
    VERDICT_DANGER = 0x2000306,
    VERDICT_CONFIDENCE = 0x2000307,
    VERDICT_CURABILITY = 0x2000308,

    /// Name of processed object
    OBJECT_NAME = 0x6000103,
    OBJECT_PASSWORD = 0x6001300,
    TRANSFORMER_NAME = 0x600002B,
    TRANSFORMER_FLAGS = 0x200002A,

    DB_LOAD_MSG = 0x6001020,
    DB_LOAD_FILE = 0x6001021,

    // Error code
    ERROR_CODE = 0x2000004,
    // Reason of file skipping
    OBJECT_SKIP_REASON = 0x2000159,

    /// <summary>
    /// 0xA000118 is 0x2000118 with the F_INHERITABLE bit 0x8000000 set, and it is the only listed
    /// code that carries that bit.
    /// </summary>
    OBJECT_PROCESSING_MODE = 0xA000118
}
