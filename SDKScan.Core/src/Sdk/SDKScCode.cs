using SDKScan.Core.SdkTypes;

namespace SDKScan.Sdk;

/// <summary>Result codes of scan callbacks beyond KLAV_ERR.</summary>
public static class SDKScCode
{
    /// <summary>The scan tree cannot be settled yet; not an error (high bit clear), so processing goes on.</summary>
    public const KLAV_ERR KSE_KKESCAN_TREE_INDETERMINATE = (KLAV_ERR)0x1ABE0100;
}
