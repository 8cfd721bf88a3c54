using SDKScan.Core.Native;
using SDKScan.Core.SdkTypes;

namespace SDKScan.Core.Scan;

/// <summary>Arguments of the scan that receives callbacks while bases load; it prepares no object.</summary>
public class LoadScanArgs : ScanArgs
{
    public LoadScanArgs(SdkScanner scanner, CancellationToken token) : base(scanner, null, null, token)
    {
    }

    public override KLAV_ERR PrepareScan(pkav_context pctx) => KLAV_ERR.KAV_OK;
}

public class FileScanArgs : ScanArgs
{
    public readonly string FileName;

    public FileScanArgs(SdkScanner scanner, string fileName, string objectName, object userArg, CancellationToken token)
        : base(scanner, objectName, userArg, token)
    {
        FileName = fileName;
    }

    public override KLAV_ERR PrepareScan(pkav_context pctx) => PrepareFileScan(pctx, FileName);
}

/// <summary>Scans a buffer that the caller keeps pinned until the scan ends.</summary>
public class MemoryScanArgs : ScanArgs
{
    public readonly IntPtr Data;
    public readonly ulong Length;

    public MemoryScanArgs(SdkScanner scanner, IntPtr data, ulong length, string objectName, object userArg, CancellationToken token)
        : base(scanner, objectName, userArg, token)
    {
        Data = data;
        Length = length;
    }

    public override KLAV_ERR PrepareScan(pkav_context pctx) => PrepareMemoryScan(pctx, Data, Length);
}

/// <summary>Scans a stream through the engine's IO ops table; the stream stays the caller's.</summary>
public class IoScanArgs : ScanArgs
{
    public readonly Stream Data;
    private readonly StreamIo Io;

    public IoScanArgs(SdkScanner scanner, Stream data, string objectName, object userArg, CancellationToken token)
        : base(scanner, objectName, userArg, token)
    {
        Data = data;
        Io = new StreamIo(scanner.Abi, data, null);
    }

    public override KLAV_ERR PrepareScan(pkav_context pctx) => PrepareIOScan(pctx, Io.Vtable.Ptr, 0);

    protected override void Dispose(bool disposing)
    {
        Io.Dispose();
        base.Dispose(disposing);
    }
}
