/*
 * Adds a native context, a typed scanner and a callback contract to the running scan; each GetNode
 * overload turns its wrapper into a nint and defers to the abstract GetNode(nint), with the
 * pkav_context overload first mapping to its klav context.
 */
namespace SDKScan.Core.Scan {
using SdkTypes = SDKScan.Core.SdkTypes;
using SDKScan.Core.SdkTypes;
using SDKScan.Core.Tree;

public abstract class SdkRunningScan : AbstractRunningScan
{
    public abstract unsafe kav_context* Ctx { get; }
    public AbstractSdkScanner Scanner
    {
        get { return base.Scanner as AbstractSdkScanner; }
    }
    protected SdkRunningScan(AbstractSdkScanner scanner):base(scanner)
    {}

    public abstract unsafe SdkTypes.KLAV_ERR ScanCallback(pkav_context pctx, KAV_CB_CODE cbCode, PKLAV_Properties par);
    public abstract ScanNode GetNode(nint ctx);
    public unsafe ScanNode GetNode(PKLAV_Context ctx)
    {
        return GetNode((nint)ctx.ctx);
    }
    public unsafe ScanNode? GetNode(pkav_context ctx)
    {
        return GetNode((nint)Scanner.GetKlavContext(ctx.ctx));
    }
}
}
