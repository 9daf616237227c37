namespace Obritec.Core.Pmdg;

/// <summary>
/// A renderable, already-decoded snapshot of one CDU screen: the 14×24 character
/// grid the add-on streams as 1008 bytes of per-glyph <c>(byte symbol, byte color, byte flags)</c>
/// cells plus a trailing <c>Powered</c> byte — see
/// <see cref="Pmdg.PmdgCduScreen"/> for the wire format.
/// </summary>
public sealed class CduScreenModel
{
    /// <summary>Columns per row.</summary>
    public const int Columns = 24;
    public const int Rows    = 14;

    private readonly string[]  _rowText;
    private readonly bool[][]  _smallFont, _reverseVideo;

    public CduScreenModel(string[] rowText, bool[][] smallFont, bool[][] reverseVideo, bool powered)
    {
        // Every row and flag array must be exactly 14 by 24; readers index rows and columns
        // without their own checks.
        if (rowText.Length != Rows || smallFont.Length != Rows || reverseVideo.Length != Rows)
            throw new ArgumentException($"CDU screen model requires exactly {Rows} rows");
        for (var r = 0; r < Rows; r++)
            if (rowText[r].Length != Columns || smallFont[r].Length != Columns || reverseVideo[r].Length != Columns)
                throw new ArgumentException($"CDU row {r} must be exactly {Columns} columns");

        // Arrays are kept, not copied, so callers must not change them after construction.
        _rowText = rowText;
        _smallFont = smallFont;
        _reverseVideo = reverseVideo;
        Powered = powered;
    }

    public bool Powered { get; }

    /// <summary>The text of one row — exactly <see cref="Columns"/> characters.</summary>
    public string RowText(int row) => _rowText[row];

    public bool IsSmallFont(int row, int col) => _smallFont[row][col];

    public bool IsReverseVideo(int row, int col) => _reverseVideo[row][col];
}
