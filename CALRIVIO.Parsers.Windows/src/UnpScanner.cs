/*
 * Scanner whose CreateScan produces UnpRunningScan sessions, so every scan it starts includes the
 * packer-name check. Null arguments give no session.
 */
using SDKScan.Core;
using CALRIVIO.Scanner;
using SDKScan.Core.Scan;

namespace CALRIVIO.Parsers.Windows
{
    public class UnpScanner : KScanner
    {
        public UnpScanner(BaseParams args, int cioMemLimit, string product, string version) : base(args, cioMemLimit, product, version)
        {
        }

        public override RunningScan CreateScan(ScanArgs args)
        {
            if (args == null)
                return null;
            return new UnpRunningScan(this, args);
        }
    }
}
