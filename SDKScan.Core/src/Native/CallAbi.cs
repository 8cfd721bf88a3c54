/*
 * Packs a platform into the low four bits of one uint and a target ABI into the next four bits,
 * and reads each back by masking.
 */
using static System.Runtime.InteropServices.RuntimeInformation;
using System.Runtime.InteropServices;
namespace SDKScan.Core.Native{
using SdkTypes= SDKScan.Core.SdkTypes;
public struct CallAbi
{
    uint Value ;
    public TargetAbi TargetAbi
    { get{return (TargetAbi)( Value & 0xF0); }}
    public Platform Platform
    {get{ return (Platform)(Value & 0xF); }}

    public CallAbi()
    {
        Value = 0;
    }
    public CallAbi(Platform p, TargetAbi t )
    {
        // Neither value is shifted, so TargetAbi values must already sit in bits 4 to 7; bits
        // outside each mask are dropped, e.g. p = 0x13 and t = 0x20 give Value 0x23.
        Value = ((uint)p & 0xf) | ((uint)t & 0xf0);
    }
}
}
