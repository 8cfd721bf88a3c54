namespace SDKScan.Core.SdkTypes;

/// <summary>
/// Object scan modes.
/// </summary>
public enum KLAV_OBJECT_PROCESSING_MODE
{
    /// <summary>Default processing</summary>
    DEFAULT = 0,

    /// <summary>Manual scan</summary>
    ON_DEMAND,

    /// <summary>On access scan</summary>
    ON_ACCESS,

    /// <summary>Scan before start</summary>
    ON_EXECUTE,

    /// <summary>Download scan</summary>
    ON_DOWNLOAD,

    /// <summary>System startup scan</summary>
    ON_STARTUP,

    /// <summary>Email scan</summary>
    ON_MAIL,

    /// <summary>ScanPostpone Scan</summary>
    ON_POSTPONE,

    /// <summary>Disinfection scan</summary>
    ON_DISINFECT,

    /// <summary>Vulnerable scan</summary>
    ON_VULNERABILITY,

    /// <summary>First launch scan</summary>
    ON_FIRST_LAUNCH,

    /// <summary>Engine load scan</summary>
    ON_ENGINE_LOAD,

    /// <summary>Quarantine rescan</summary>
    QUARANTINE_RESCAN,

    /// <summary>Web request scan</summary>
    WEB_REQUEST,

    /// <summary>AMSI scan</summary>
    AMSI,
    
    /// <summary>MS Office AV scan</summary>
    MS_OFFICE_AV,

    /// <summary>Manual full scan</summary>
    MOB_MTSCANNER_FULL = 0x80,

    /// <summary>Manual quick scan</summary>
    MOB_MTSCANNER_QUICK = 0x81,

    /// <summary>Manual folder scan</summary>
    MOB_MTSCANNER_FOLDER = 0x82,

    /// <summary>Manual apps scan</summary>
    MOB_MTSCANNER_APPLICATION = 0x83,

    /// <summary>On-demand file scan</summary>
    MOB_SCANNER_FILE = 0x88,

    /// <summary>On-demand folder scan</summary>
    MOB_SCANNER_FOLDER = 0x89,

    /// <summary>On-demand app scan</summary>
    MOB_SCANNER_APP = 0x8A,

    /// <summary>On-demand memory scan</summary>
    MOB_SCANNER_MEMORY = 0x8B,

    /// <summary>Project self-scan</summary>
    MOB_SCANNER_SELF = 0x8C,

    /// <summary>
    /// These keep the values shown; inserting a member above without an explicit value would shift
    /// every implicit value before 0x80.
    /// </summary>
    MOB_ESCANNER_BASIC = 0x90,
    MOB_ESCANNER_FULL = 0x91,
    MOB_ESCANNER_LIGHT = 0x92,
    MOB_ESCANNER_LIGHTP = 0x93,
    MOB_ESCANNER_RECOMMENDED = 0x94,

    /// <summary>Root detector</summary>
    MOB_ROOT_DETECTOR = 0x98
}
