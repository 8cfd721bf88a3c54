/*
 * Asks the loaded scanner for its record count and update time, and throws when the call reports
 * an error.
 */
using SDKScan.Core.SdkTypes;

namespace SDKScan.Core;

/// <summary>What KAV_GetBaseInfo tells of the loaded bases.</summary>
public class KavBaseInfo
{
    public readonly uint RecordCount;
    public readonly DateTime UpdateDate;

    public unsafe KavBaseInfo(AbstractSdkScanner scanner)
    {
        kav_base_info_t info;
        // The cast fails unless the scanner is an SdkScanner; the native call fills info.
        var err = ((SdkScanner)scanner).GetBaseInfo(&info);
        if (err != KLAV_ERR.KAV_OK)
            throw new InvalidOperationException("Cannot get base info: " + err.ToString("x"));
        RecordCount = info.record_count;
        // The parts are taken as UTC, and out-of-range parts make the DateTime constructor throw.
        UpdateDate = new DateTime(info.update_year, info.update_month, info.update_day, info.update_hour, info.update_min, info.update_sec, DateTimeKind.Utc);
    }

    public override string ToString() => $"{RecordCount} records, {UpdateDate:u}";
}
