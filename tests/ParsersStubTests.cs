/*
 * Checks two stream utilities. BarrierStream limits reads and seeks to a window of the stream it
 * wraps, and can stack smaller windows with Push and Pop. Entropy gives Shannon entropy in bits
 * per byte for fixed-size blocks of a stream.
 */
using CALRIVIO.Parsers.Utility;
using ParsersStub;
using Xunit;

namespace Security.Tests;

public class ParsersStubTests
{
    [Fact]
    public void BarrierStreamKeepsReadsAndSeeksInItsWindow()
    {
        var data = new MemoryStream(Enumerable.Range(0, 100).Select(x => (byte)x).ToArray()) { Position = 10 };
        // The window begins at the data stream's current position 10 and is 20 bytes long, so one
        // read returns bytes 10 to 29 and buffer[19] is 29.
        var window = new BarrierStream(data, 20);
        Assert.Equal(20, window.Length);
        var buffer = new byte[50];
        Assert.Equal(20, window.Read(buffer, 0, 50));
        Assert.Equal(29, buffer[19]);
        Assert.Equal(-1, window.ReadByte());

        // Seeks are clamped to the window: -5 from the start gives 0, and 5 past the end gives 20.
        Assert.Equal(0, window.Seek(-5, SeekOrigin.Begin));
        Assert.Equal(20, window.Seek(5, SeekOrigin.End));
        window.Position = 2;
        // Pushes a smaller window relative to position 2. Its first byte, 13, traces as 10 + 2 +
        // 1. A push beyond the window throws, and Pop brings back the 20-byte window.
        window.Push(1, 4);
        Assert.Equal(3, window.Length);
        window.Seek(0, SeekOrigin.Begin);
        Assert.Equal(13, window.ReadByte());
        Assert.Throws<Exception>(() => window.Push(0, 100));
        window.Pop();
        Assert.Equal(20, window.Length);
    }

    [Fact]
    public void EntropyIsBitsPerByte()
    {
        var uniform = new MemoryStream(Enumerable.Range(0, 256).Select(x => (byte)x).ToArray());
        // 256 distinct byte values, each seen once, give log2(256) = 8 bits.
        Assert.Equal(8.0, Entropy.EntropyForRange(uniform, 256, 256, 0).Single().Item2, 6);
        Assert.Equal(0.0, Entropy.EntropyForRange(new MemoryStream(new byte[300]), 100, 100, 0).Select(x => x.Item2).Max());
        // 300 bytes read in blocks of 100 give offsets 0, 100 and 200. Blocks of zeros have
        // entropy 0, and an empty stream gives no entries.
        Assert.Equal([0L, 100, 200], Entropy.EntropyForRange(new MemoryStream(new byte[300]), 100, 100, 0).Select(x => x.Item1));
        Assert.Equal(100, Entropy.FileEntropy(new MemoryStream(new byte[100_000])).Count());
        Assert.Empty(Entropy.FileEntropy(new MemoryStream()));
    }
}
