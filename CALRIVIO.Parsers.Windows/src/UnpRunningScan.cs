/*
 * Scan session that adds a packer check to the base callback. For KKE and error callbacks it looks
 * up the current node's "packer_name" attribute and returns KSE_KKESCAN_TREE_INDETERMINATE when
 * the attribute has a value. All other cases return 0.
 */
using SDKScan.Core.Scan;
using CALRIVIO.Scanner;
using SDKScan.Core.SdkTypes;
using SDKScan.Sdk;
using SDKScan.Core.Tree;

namespace CALRIVIO.Parsers.Windows
{
    public class UnpRunningScan : RunningScan
    {
        public UnpRunningScan(KScanner scanner, ScanArgs args) : base(scanner, args)
        {
        }

        public override KLAV_ERR ScanCallback(pkav_context pctx, KAV_CB_CODE cbCode, PKLAV_Properties par)
        {
            var ret = base.ScanCallback(pctx, cbCode, par);
            // A nonzero base result is returned unchanged, so the packer check runs only after the
            // base callback succeeds.
            if (ret != 0)
                return ret;

            switch (cbCode)
            {
                case KAV_CB_CODE.KAV_CB_KKE:
                case KAV_CB_CODE.KAV_CB_ERROR:
                    var node = GetNode(pctx);
                    var packerName = node?["packer_name"] as StringNodeAttr;
                    if (packerName?.Value == null)
                        return 0;
                    return SDKScCode.KSE_KKESCAN_TREE_INDETERMINATE;
            }
            
            return 0;
        }
    }
}
