/*
 * Lists verdict confidence levels; the first four count up from 0, then SILENT and FALSE_ALARM are
 * set to 6 and 7.
 */
namespace SDKScan.Core.SdkTypes;

internal enum Confidence
{
    SURE,
    PARTIAL,
    HEURISTIC,
    PROBABLE,
    SILENT = 6,
    FALSE_ALARM = 7,
}
