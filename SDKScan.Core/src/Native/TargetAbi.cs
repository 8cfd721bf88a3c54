/*
 * Gives two ABI choices fixed numbers, Ms as 0 and SysV as 16.
 */
namespace SDKScan.Core.Native;

public enum TargetAbi : uint
{
    Ms = 0,
    SysV = 16
}
