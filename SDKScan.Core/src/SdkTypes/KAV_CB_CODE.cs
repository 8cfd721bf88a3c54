/*
 * Names the native callback event codes, which fall into hex ranges: 0x1xx for loading,
 * environment, info and child-context events, 0x2xx for per-object processing, packers and
 * archives, 0x3xx for cure and delete outcomes, and 0x6xx and 0x7xx for ML features and engine
 * errors.
 */
namespace SDKScan.Core.SdkTypes;

public enum KAV_CB_CODE
{
    // Database loading progress
    DB_LOAD_PROGRESS = 0x111,

    // Object processing
    OBJECT_BEGIN = 0x200,
    OBJECT_DONE = 0x201,
    OBJECT_DETECT = 0x202,
    OBJECT_SKIPPED = 0x205,
    OBJECT_CORRUPTED = 0x20D,
    OBJECT_PROTECTED = 0x20E,
    OBJECT_PROCESSING_ERROR = 0x213,
    GET_PASSWORD = 0x211,

    PACKER_FOUND = 0x209,
    ARCHIVE_FOUND = 0x20A,

    OBJECT_ARCHIVE_OBJECT = 0x20B,
    OBJECT_ARCHIVE_DONE = 0x20C,

    OBJECT_CURED = 0x300,
    OBJECT_CURE_FAILED = 0x301,
    OBJECT_DELETED = 0x302,
    OBJECT_DELETE_FAILED = 0x303,

    GET_ENV_VAR = 0x118,

    INFO_EVENT = 0x131,

    CHILD_CONTEXT_CREATE = 0x141,
    CHILD_CONTEXT_DESTROY = 0x142,

    OBJECT_ML_FEATURES_COLLECTED = 0x610,

    KAV_CB_KKE = 0x700,
    KAV_CB_ERROR = 0x701
}
