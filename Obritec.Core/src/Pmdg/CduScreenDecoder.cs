using System.Runtime.InteropServices;

namespace Obritec.Core.Pmdg;

/// <summary>
/// Decodes a PMDG CDU screen payload (1009 B) into the renderable
/// <see cref="CduScreenModel"/>. Stateless: the payload is the whole screen.
///
/// Per-glyph layout: 14×24 cells of three bytes each, stored column by column, followed by the
/// <c>Powered</c> byte (see <see cref="PmdgCduScreen"/>):
/// <code>
/// [(col * 14 + row) * 3 + 0] = Symbol ; [(col * 14 + row) * 3 + 1] = Color ; [(col * 14 + row) * 3 + 2] = Flags
/// </code>
/// </summary>
public static class CduScreenDecoder
{
    private const int PayloadLength = PmdgSdkConstants.CduScreenStructSize;

    public static CduScreenModel Decode(ReadOnlySpan<byte> payload)
    {
        // Exactly 14*24*3 = 1008 cell bytes plus one Powered byte.
        if (payload.Length != PayloadLength)
            throw new ArgumentException(
                $"CDU screen payload must be exactly {PayloadLength} bytes, got {payload.Length}. " +
                $"A buffer of the wrong size means the struct no longer matches what the add-on sends, " +
                $"which is never something to coerce.", nameof(payload));
        // Reinterprets the bytes in place; field order and packing of PmdgCduScreen must match the
        // payload byte for byte.
        var screen = MemoryMarshal.Read<PmdgCduScreen>(payload);
        return ToModel(in screen);
    }

    public static unsafe CduScreenModel ToModel(in PmdgCduScreen screen)
    {
        var rowText = new string[CduScreenModel.Rows];
        var smallFont = new bool[CduScreenModel.Rows][];
        var reverseVideo = new bool[CduScreenModel.Rows][];

        fixed (byte* cells = screen.Cells)
        {
            for (var row = 0; row < CduScreenModel.Rows; row++)
            {
                var glyphs = new char[CduScreenModel.Columns];
                smallFont[row] = new bool[CduScreenModel.Columns];
                reverseVideo[row] = new bool[CduScreenModel.Columns];

                for (var col = 0; col < CduScreenModel.Columns; col++)
                {
                    // Cells run column by column: one column is 14 rows of 3 bytes.
                    var offset = (col * CduScreenModel.Rows + row) * 3;
                    var symbol = cells[offset];
                    // The colour byte at offset + 1 is not carried into the model.
                    var flags  = cells[offset + 2];

                    glyphs[col] = MapSymbol(symbol);
                    // Flag bit 0: small font.
                    smallFont[row][col]   = (flags & PmdgSdkConstants.CduFlagSmallFont) != 0;
                    // Flag bit 1: reverse video.
                    reverseVideo[row][col] = (flags & PmdgSdkConstants.CduFlagReverse) != 0;
                }

                rowText[row] = new string(glyphs);
            }
        }

        // Any non-zero Powered byte counts as on.
        return new CduScreenModel(rowText, smallFont, reverseVideo, powered: screen.Powered != 0);
    }

    // 0x00 is a blank cell; every other byte is taken as its own character code.
    private static char MapSymbol(byte symbol) => symbol switch
    {
        0x00 => ' ',
        _ => (char)symbol,
    };
}
