/*
 * Holds a scan bound to its scanner: subclasses prepare it through Initialize and build a tree for
 * each action through ScanTree, and disposing the scan reports it back to the scanner.
 */
using System;
using System.Threading;

namespace SDKScan.Core.Scan
{
    public abstract class AbstractRunningScan : IDisposable
    {
        private bool disposedValue;

        public readonly AbstractScanner Scanner;

        public abstract void Initialize();

        public abstract Tree.ScanTree ScanTree(string action);

        /// <summary>
        /// The default token can never be cancelled.
        /// </summary>
        public virtual CancellationToken Token => default;
        public AbstractRunningScan(AbstractScanner scanner) : base()
        {
            Scanner = scanner ?? throw new ArgumentNullException(nameof(scanner), "Scanner cannot be null");
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls notify the scanner only once.
            if (!disposedValue)
            {
                Scanner.OnScanDisposed(this);
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
