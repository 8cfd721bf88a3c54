using SDKScan.Core.Native;

namespace SDKScan.Core;

/// <summary>The engine's temporary IO: an IO ops table over streams that the factory makes.</summary>
internal sealed class TempIoObjectManager : IDisposable
{
    private readonly StreamIo Io;

    public TempIoObjectManager(SdkScanner scanner, Func<Stream> factory)
    {
        Io = new StreamIo(scanner.Abi, null, factory);
    }

    /// <summary>The IO ops table handed to KAV_SetTempIO.</summary>
    public nint Ops => Io.Vtable.Ptr;

    public void Dispose() => Io.Dispose();
}
