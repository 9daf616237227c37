using System.Buffers.Binary;

namespace Obritec.Core.Capture;

/// <summary>
/// An image in plain B, G, R, A bytes, top row first.
/// </summary>
public sealed class Raster
{
    public Raster(int width, int height, byte[] bgra)
    {
        Width = width;
        Height = height;
        Bgra = bgra;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bgra { get; }

    /// <summary>An empty image of the given size.</summary>
    public static Raster Blank(int width, int height) => new(width, height, new byte[width * height * 4]);

    /// <summary>The part of this image at the given place, copied out.</summary>
    public Raster Crop(int x, int y, int width, int height)
    {
        // The crop must lie wholly inside the image; BlockCopy throws when a row runs past the
        // buffer, but a left or right overhang wraps into the next row unnoticed.
        var bytes = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
            Buffer.BlockCopy(Bgra, ((y + row) * Width + x) * 4, bytes, row * width * 4, width * 4);
        return new Raster(width, height, bytes);
    }

    public (byte B, byte G, byte R) At(int x, int y)
    {
        // Four bytes a pixel, rows back to back with no padding: pixel (2,1) in a 10-wide image
        // starts at byte 48.
        int at = (y * Width + x) * 4;
        return (Bgra[at], Bgra[at + 1], Bgra[at + 2]);
    }

    /// <summary>
    /// The image as a Windows bitmap. A negative height marks a top-down bitmap, so the bytes stored above need no
    /// reordering.
    /// </summary>
    public byte[] ToBmp()
    {
        // 54 is the 14-byte file header plus the 40-byte info header; 32-bit rows need no padding
        // to four bytes.
        var file = new byte[54 + Bgra.Length];
        var span = file.AsSpan();

        file[0] = (byte)'B'; file[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(span[2..], file.Length);   // file size
        BinaryPrimitives.WriteInt32LittleEndian(span[10..], 54);           // where the pixels begin
        BinaryPrimitives.WriteInt32LittleEndian(span[14..], 40);           // size of the BITMAPINFOHEADER that follows
        BinaryPrimitives.WriteInt32LittleEndian(span[18..], Width);
        BinaryPrimitives.WriteInt32LittleEndian(span[22..], -Height);      // minus: the first row is the top one
        BinaryPrimitives.WriteInt16LittleEndian(span[26..], 1);            // planes
        BinaryPrimitives.WriteInt16LittleEndian(span[28..], 32);           // bits per pixel
        // Image size in bytes; compression at offset 30 stays zero, meaning uncompressed.
        BinaryPrimitives.WriteInt32LittleEndian(span[34..], Bgra.Length);
        Bgra.CopyTo(span[54..]);

        return file;
    }
}
