/*
 * Names two operating systems, Windows as 0 and Linux as 1.
 */
namespace SDKScan.Core.Native;

public enum Platform : uint
{
    Windows,
    Linux,
}
