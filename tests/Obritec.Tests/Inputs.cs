using Obritec.Core.Capture;
using Obritec.Core.Pfd;
using Obritec.Core.Pmdg;

namespace Obritec.Tests;

/// <summary>Builds inputs the way they reach the libraries.</summary>
internal static class Inputs
{
    /// <summary>The 1009-byte CDU payload: cells column by column, three bytes each, then Powered.</summary>
    public static byte[] CduPayload(bool powered, params string[] rows) => CduPayload(powered, [], rows);

    public static byte[] CduPayload(bool powered, (int Row, int Column)[] small, params string[] rows)
    {
        var payload = new byte[PmdgSdkConstants.CduScreenStructSize];
        for (var row = 0; row < rows.Length; row++)
            for (var col = 0; col < rows[row].Length && col < CduScreenModel.Columns; col++)
                payload[(col * CduScreenModel.Rows + row) * 3] = (byte)rows[row][col];
        foreach (var (row, col) in small)
            payload[(col * CduScreenModel.Rows + row) * 3 + 2] = PmdgSdkConstants.CduFlagSmallFont;
        payload[^1] = (byte)(powered ? 1 : 0);
        return payload;
    }

    public static CduScreenModel Screen(params string[] rows) => CduScreenDecoder.Decode(CduPayload(true, rows));

    public static byte[] Doubles(params double[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>A sample in the order of a simulator variable set, the named variables set and the rest zero.</summary>
    public static byte[] Sample(IReadOnlyList<(string Name, string Unit)> set, params (string Name, double Value)[] values) =>
        Doubles(set.Select(v => values.FirstOrDefault(s => s.Name == v.Name).Value).ToArray());

    /// <summary>A 1000 by 1000 panel with mode words drawn where the strip reads them, at the row's own height.</summary>
    public static Raster Panel(bool armed, params (string Word, int Column)[] words)
    {
        var panel = Raster.Blank(1000, 1000);
        int left = (int)Math.Round(FmaStrip.Left * panel.Width);
        int top = (int)Math.Round((armed ? FmaStrip.ArmedTop : FmaStrip.Top) * panel.Height)
                  + (armed ? FmaStrip.ArmedFrom : FmaStrip.ActiveFrom);
        int tall = armed ? FmaStrip.ArmedRows : FmaStrip.ActiveRows;
        foreach (var (word, column) in words)
        {
            var cells = FmaGlyphs.Words[word];
            int wide = (int)Math.Round(cells.Count * FmaGlyphs.CellWidth * tall / (double)FmaGlyphs.CellHeight);
            for (int y = 0; y < tall; y++)
                for (int x = 0; x < wide; x++)
                {
                    int cx = x * FmaGlyphs.CellHeight / tall, cy = y * FmaGlyphs.CellHeight / tall;
                    if (!FmaGlyphs.Lit(cells[cx / FmaGlyphs.CellWidth], cx % FmaGlyphs.CellWidth, cy)) continue;
                    int at = ((top + y) * panel.Width + left + column + x) * 4;
                    panel.Bgra[at] = panel.Bgra[at + 1] = panel.Bgra[at + 2] = 255;
                }
        }
        return panel;
    }
}
