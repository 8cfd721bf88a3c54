/*
 * Holds what one scan needs (scanner, optional object name, user value and cancellation token) and
 * leaves PrepareScan to subclasses, which can bind the context to an IO pointer pair, a memory
 * buffer or a file through the protected helpers.
 */
using SDKScan.Core.SdkTypes;
namespace SDKScan.Core.Scan{
using SdkTypes = SDKScan.Core.SdkTypes;
public abstract class ScanArgs
:IDisposable
{
    public readonly AbstractSdkScanner Scanner;
    public readonly string ObjectName;
    public readonly object UserArg;

    public readonly CancellationToken Token;
	/// <summary> prepares and configures scan context </summary>
    public abstract KLAV_ERR PrepareScan(pkav_context pctx);

    public ScanArgs(AbstractSdkScanner scanner, string objectName, object userArg, CancellationToken token)
    {
        // The scanner is required; objectName may be null, in which case RunningScan skips setting
        // the object name.
        this.Scanner = scanner ?? throw new ArgumentNullException("scanner");
        ObjectName = objectName;
        UserArg = userArg;
        this.Token = token;
    }
    protected unsafe KLAV_ERR PrepareIOScan(pkav_context pctx, nint ptr, nint opaque)
    => Scanner.Abi.KAV_PrepareIOScan(pctx.ctx, (void*) ptr, (void*) opaque);
    protected unsafe KLAV_ERR PrepareMemoryScan(pkav_context pctx, nint buf, ulong length)
    => Scanner.Abi.KAV_PrepareMemoryScan(pctx.ctx, (void*)buf, length);
    protected unsafe KLAV_ERR PrepareFileScan(pkav_context pctx, string name)
    {
        // The converted name bytes stay pinned only for the duration of the native call.
        fixed( byte *pname = AbstractSdkScanner.Cstr(name))
        {
            return Scanner.Abi.KAV_PrepareFileScan(pctx.ctx, (sbyte*) pname);
        }
    }
    /// <summary>
    /// Empty hook; subclasses override it to release their own resources.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {}
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
}
