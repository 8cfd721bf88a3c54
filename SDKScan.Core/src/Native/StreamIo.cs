/*
 * Adapts a .NET stream to the engine's native IO callbacks. Each callback runs its stream work
 * through Guard, so exceptions do not cross into native code and come back as error codes. Output
 * pointers are written only when they are non-null. Without a factory the stream is used as given,
 * and reopen and delete do nothing. With a factory, Current creates a new stream on demand after a
 * delete.
 */
using SDKScan.Core.SdkTypes;

namespace SDKScan.Core.Native;

/// <summary>
/// Serves the engine's IO ops table (seek, read, write, getsize, setsize, flush, reopen, delete)
/// from a stream. With a factory, the stream is the engine's own temporary object: reopen makes a
/// new one and delete disposes it.
/// </summary>
internal sealed unsafe class StreamIo : IDisposable
{
    private Stream Stream;
    private readonly Func<Stream> Factory;
    public readonly KavIoOps_vtable Vtable;

    public StreamIo(Abi abi, Stream stream, Func<Stream> factory)
    {
        Stream = stream;
        Factory = factory;
        Vtable = new KavIoOps_vtable(abi, VtableInteraction.Sdk, Seek, Read, Write, GetSize, SetSize, Flush, Reopen, Delete);
    }

    /// <summary>
    /// After Delete clears the stream, the next access calls the factory again; with no factory it
    /// throws, and Guard turns that into an error code.
    /// </summary>
    private Stream Current => Stream ??= Factory?.Invoke() ?? throw new ObjectDisposedException(nameof(Stream));

    /// <summary>
    /// NotSupportedException, e.g. from Write on a read-only stream, maps to KAV_ENOTIMPL; every
    /// other exception maps to KAV_EREAD.
    /// </summary>
    private static KLAV_ERR Guard(Action a)
    {
        try
        {
            a();
            return KLAV_ERR.KAV_OK;
        }
        catch (NotSupportedException)
        {
            return KLAV_ERR.KAV_ENOTIMPL;
        }
        catch (Exception)
        {
            return KLAV_ERR.KAV_EREAD;
        }
    }

    private KLAV_ERR Seek(void* arg, long offs, uint mode, long* pnewoffs)
    {
        long pos = 0;
        // mode is cast directly, so the engine's codes 0, 1 and 2 must match Begin, Current and
        // End.
        var err = Guard(() => pos = Current.Seek(offs, (SeekOrigin)mode));
        if (pnewoffs != null)
            *pnewoffs = pos;
        return err;
    }

    private KLAV_ERR Read(void* arg, void* buf, uint size, uint* pread)
    {
        int total = 0;
        // The pointer is copied to nint because a lambda cannot capture a pointer variable.
        nint p = (nint)buf;
        var err = Guard(() =>
        {
            // Reads until size bytes arrive or the stream ends, without throwing, so a short count
            // signals the end.
            total = Current.ReadAtLeast(new Span<byte>((void*)p, (int)size), (int)size, false);
        });
        if (pread != null)
            *pread = (uint)total;
        return err;
    }

    private KLAV_ERR Write(void* arg, void* buf, uint size, uint* pwritten)
    {
        nint p = (nint)buf;
        var err = Guard(() => Current.Write(new ReadOnlySpan<byte>((void*)p, (int)size)));
        if (pwritten != null)
            *pwritten = err == KLAV_ERR.KAV_OK ? size : 0;
        return err;
    }

    private KLAV_ERR GetSize(void* arg, long* psize)
    {
        long size = 0;
        var err = Guard(() => size = Current.Length);
        if (psize != null)
            *psize = size;
        return err;
    }

    private KLAV_ERR SetSize(void* arg, long newsize) => Guard(() => Current.SetLength(newsize));

    private KLAV_ERR Flush(void* arg) => Guard(() => Current.Flush());

    private KLAV_ERR Reopen(void* arg, int mode) => Factory == null ? KLAV_ERR.KAV_OK : Guard(() => { Stream?.Dispose(); Stream = Factory(); });

    private KLAV_ERR Delete(void* arg) => Factory == null ? KLAV_ERR.KAV_OK : Guard(() => { Stream?.Dispose(); Stream = null; });

    /// <summary>
    /// The caller's stream stays open when there is no factory; only a stream made by the factory
    /// is disposed here.
    /// </summary>
    public void Dispose()
    {
        Vtable.Dispose();
        if (Factory != null)
            Stream?.Dispose();
        Stream = null;
    }
}
