using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;

namespace Torvizo.Desktop;

/// <summary>
/// Un pacchetto schermo è un fotogramma composto nei suoi pezzi immagine: larghezza e
/// altezza, se il pezzo immagine è di apertura, e i pezzi come coppie
/// (riquadro del pezzo nel fotogramma e la sua immagine).</summary>
/// <remarks>
/// Layout (binario, in Little Endian come BinaryWriter):
/// byte versione ; width e height come Int32 ; flag keyframe come byte ; count come Int32 ;
/// e per ogni immagine: X, Y, Width, Height come Int32, seguiti da lunghezza (Int32) e byte immagine.
/// </remarks>
public static class FramePacket
{
    /// <summary>byte di versione in testa a ogni pacchetto schermo.</summary>
    private const byte Version = 1;

    /// <summary>
    /// Massima lunghezza ancora decifrabile per un singolo pacchetto di un lato 
    /// </summary>
    public const int MaxSide = 8192;

    /// <summary>
    /// Numeri massimi di immagini contenuti in un pacchetto per impedire che lavori una
    /// pacchetto pieno di immagini, alloca inutile memoria.
    /// </summary>
    private const int MaxParts = 4096;

    /// <summary>
    /// Signature PNG sempre presente come primi byte, come intestazione, per distinguere jpeg e PNG
    /// </summary>
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>
    /// Compone il pacchetto schermo nei suoi pezzi.
    /// </summary>
    /// <param name="parts">riquadri e la loro immagine jpeg</param>
    public static byte[] Write(int width, int height, bool keyframe,
        IReadOnlyList<(Rectangle Rect, byte[] Jpeg)> parts)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            // Nothing is checked here. Read rejects packets whose sides are outside 1..MaxSide,
            // that have more than MaxParts parts, or whose images are not JPEG or PNG of exactly
            // the rectangle's size.
            writer.Write(Version);
            writer.Write(width);
            writer.Write(height);
            writer.Write(keyframe);
            writer.Write(parts.Count);
            foreach (var (rect, jpeg) in parts)
            {
                writer.Write(rect.X);
                writer.Write(rect.Y);
                writer.Write(rect.Width);
                writer.Write(rect.Height);
                writer.Write(jpeg.Length);
                writer.Write(jpeg);
            }

            
            // Flush before ToArray so every byte the writer buffered is in the stream.
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Decoded owns the bitmaps, and the caller must dispose it to release them.
    /// </summary>
    public sealed record Decoded(int Width, int Height, bool Keyframe, List<(Rectangle Rect, Bitmap Image)> Parts) : IDisposable
    {
        public void Dispose()
        {
            foreach (var part in Parts)
                part.Image.Dispose();
            
        }
    }
    
    /// <summary>
    /// Ricompone il pacchetto schermo nei suoi pezzi immagine.
    /// </summary>
    /// <param name="data">array di byte del pacchetto schermo scritto in write</param>
    public static Decoded Read(byte[] data)
    {
        using var stream = new MemoryStream(data, false);
        using var reader = new BinaryReader(stream);
        // Versione, lati, keyframe e count: 14 byte; un pacchetto più corto è troncato.
        if (data.Length < 14) throw new InvalidDataException("Pacchetto schermo danneggiato.");

        if (reader.ReadByte() != Version)
            throw new InvalidDataException("Versione del pacchetto schermo non supportata.");

        int width = reader.ReadInt32();
        int height = reader.ReadInt32();
        bool keyframe = reader.ReadBoolean();
        int count = reader.ReadInt32();
        // These limits are checked before the list is sized, so a forged count can never reserve
        // more than MaxParts slots.
        if (width <= 0 || width > MaxSide || height <= 0 || height > MaxSide ||
            count < 0 || count > MaxParts)
            throw new InvalidDataException("Pacchetto schermo non valido.");

        var frame = new Rectangle(0, 0, width, height);
        long pixels = 0;
        var decoded = new List<(Rectangle, Bitmap)>(count);
        try
        {
            for (int index = 0; index < count; index++)
            {
                var rect = new Rectangle(reader.ReadInt32(), reader.ReadInt32(),
                    reader.ReadInt32(), reader.ReadInt32());
                // A positive size plus Contains keeps every part inside the frame, which also
                // rejects negative X or Y. Contains adds X and Width, which overflows for an X or Y
                // near int.MaxValue, so the far edges are also checked by subtraction.
                if (rect.Width <= 0 || rect.Height <= 0 || !frame.Contains(rect)
                    || rect.X > width - rect.Width || rect.Y > height - rect.Height)
                    throw new InvalidDataException("Zona fuori dallo schermo.");
                // Overlapping parts may cover the screen at most twice. For a 1920x1080 frame that
                // is 4,147,200 pixels in total. Long arithmetic keeps the sum from overflowing.
                pixels += (long)rect.Width * rect.Height;
                // totale massimo: il doppio dell'area dello schermo;
                if (pixels > 2L * width * height)
                    throw new InvalidDataException("Zone troppo grandi.");

                int length = reader.ReadInt32();
                // immagine praticamente impossibile se anche solo troppo piccola;
                if (length <= 3 || length > stream.Length - stream.Position)
                    throw new InvalidDataException("Lunghezza immagine non valida.");
                var image = reader.ReadBytes(length);
                
                Guid format;
                // FF D8 FF is the JPEG start-of-image marker followed by the next marker.
                if (image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF)
                {
                    format = ImageFormat.Jpeg.Guid;
                }
                else if (image.AsSpan().StartsWith(PngSignature))
                {
                    // PNG: IHDR è il primo chunk; Width/Height big-endian a offset 16 e 20.
                    if (image.Length < 24 ||
                        BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16)) != rect.Width ||
                        BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(20)) != rect.Height)
                        throw new InvalidDataException("Immagine diversa da quella dichiarata.");
                    format = ImageFormat.Png.Guid;
                }
                else
                {
                    throw new InvalidDataException("Non è un'immagine JPEG o PNG.");
                }

                using var pictureStream = new MemoryStream(image, false);
                // Validating the data makes malformed images fail here instead of when they are
                // drawn.
                using var picture = Image.FromStream(pictureStream, false, true); // formato non incorporato e validato
                // The decoder's own format and size must match what was sniffed and declared, so a
                // file cannot pass as the other format or a different size.
                if (picture.RawFormat.Guid != format || picture.Width != rect.Width || picture.Height != rect.Height)
                    throw new InvalidDataException("Immagine diversa da quella dichiarata.");

                // Copia: soon MemoryStream verrà chiuso, e disporrà di quell immagine
                decoded.Add((rect, new Bitmap(picture)));
            }
        }
        catch (Exception e) when (e is not InvalidDataException)
        {
            // Errors such as EndOfStreamException from truncated data become InvalidDataException,
            // so callers handle one exception type. Bitmaps already built are released first.
            foreach (var (_, image) in decoded)
                image.Dispose();
            
            throw new InvalidDataException("Pacchetto schermo danneggiato.", e);
        }
        catch
        {
            // The packet's own InvalidDataException is rethrown unchanged, after the same cleanup.
            foreach (var (_, image) in decoded)
                image.Dispose();
            throw;
        }

        return new Decoded(width, height, keyframe, decoded);
    }
}
