/*
 * Tests that FramePacket.Read restores the size, keyframe flag, part rectangles and images that
 * Write packed. It also checks that malformed or truncated packets throw InvalidDataException.
 */
using System.Drawing.Imaging;
using System.IO;
using Torvizo.Desktop;

namespace Torvizo.Tests;

public class FramePacketTests
{
    /// <summary>
    /// Encodes a blank bitmap of the given size in the given format.
    /// </summary>
    static byte[] Image(int width, int height, ImageFormat format)
    {
        using var bitmap = new Bitmap(width, height);
        using var stream = new MemoryStream();
        bitmap.Save(stream, format);
        return stream.ToArray();
    }

    [Fact]
    public void ReadGivesBackWhatWriteStored()
    {
        // A 32x16 keyframe made of a JPEG part and a PNG part with different rectangles.
        var packet = FramePacket.Write(32, 16, true,
            [(new Rectangle(0, 0, 16, 16), Image(16, 16, ImageFormat.Jpeg)), (new Rectangle(16, 8, 16, 8), Image(16, 8, ImageFormat.Png))]);
        using var frame = FramePacket.Read(packet);
        Assert.Equal((32, 16, true), (frame.Width, frame.Height, frame.Keyframe));
        Assert.Equal(new[] { new Rectangle(0, 0, 16, 16), new Rectangle(16, 8, 16, 8) }, frame.Parts.Select(p => p.Rect));
        Assert.Equal(new[] { new Size(16, 16), new Size(16, 8) }, frame.Parts.Select(p => p.Image.Size));
    }

    [Theory]
    [InlineData(20, 0, 16, 16, 0)]  // fuori dal fotogramma
    [InlineData(int.MaxValue - 8, 0, 16, 16, 0)] // X + larghezza oltre int.MaxValue
    [InlineData(0, 0, 8, 8, 0)]     // immagine di 16x16 dichiarata 8x8
    [InlineData(0, 0, 16, 16, 100)] // troncato nell'immagine
    [InlineData(0, 0, 16, 16, 5)]   // troncato nell'intestazione
    public void BadPacketIsRefused(int x, int y, int width, int height, int keep)
    {
        var packet = FramePacket.Write(32, 16, false, [(new Rectangle(x, y, width, height), Image(16, 16, ImageFormat.Jpeg))]);
        // Write packs whatever it is given, so every check falls to Read. A keep of 0 uses the
        // whole packet; any other value cuts it to that many bytes.
        Assert.Throws<InvalidDataException>(() => FramePacket.Read(keep > 0 ? packet.Take(keep).ToArray() : packet));
    }
}
