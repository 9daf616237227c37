using Obritec.Core.Capture;

namespace Obritec.Core.Pfd;

/// <summary>
/// Reads the engaged and armed mode words from a captured panel.
///
/// The strip is split into the autothrottle, roll and pitch columns. Each column
/// is normalised to its own brightness range, resampled to the height of a letter
/// cell, and matched cell by cell against every word its vocabulary can spell.
/// </summary>
public static class FmaDecoder
{
    /// <summary>
    /// The brightness a column must reach somewhere before it is taken to hold text.
    /// </summary>
    private const int TextAtLeast = 190;

    /// <summary>
    /// A lit run narrower than this many columns is not counted as a letter.
    /// </summary>
    private const int LetterAtLeast = 8;

    /// <summary>
    /// The largest share of mismatched pixels a word may have and still be read.
    /// </summary>
    private const double TooFar = 0.2;

    /// <summary>Decode the engaged row.</summary>
    public static Fma Read(Raster panel) => Decode(FmaStrip.Cut(panel), from: FmaStrip.ActiveFrom, rows: FmaStrip.ActiveRows, FmaWords.Autothrottle, FmaWords.Roll, FmaWords.Pitch);

    /// <summary>Decode the armed row.</summary>
    public static Fma ReadArmed(Raster panel) => Decode(FmaStrip.CutArmed(panel), from: FmaStrip.ArmedFrom, rows: FmaStrip.ArmedRows, FmaWords.Autothrottle, FmaWords.RollArmed, FmaWords.PitchArmed);

    private static Fma Decode(Raster strip, int from, int rows, string[] autothrottle, string[] roll, string[] pitch)
    {
        int[,] lit = Brightness(strip, from, rows);
        int[] edges = Edges(strip.Width);

        List<string> unreadable = [];
        return new Fma(
            Column(lit, edges[0], edges[1], autothrottle, "A/T", unreadable),
            Column(lit, edges[1], edges[2], roll, "roll", unreadable),
            Column(lit, edges[2], edges[3], pitch, "pitch", unreadable))
        { Unreadable = unreadable };
    }

    /// <summary>
    /// The boundaries of the autothrottle, roll and pitch boxes across the strip.
    /// </summary>
    private static int[] Edges(int width)
    {
        // The strip is 0.6 of the panel wide, so dividing the box boundaries by it gives shares of
        // the strip; a 600-pixel strip splits at 0, 217, 401 and 600.
        double strip = FmaStrip.Right - FmaStrip.Left;
        return [0, (int)Math.Round((FmaWords.AutothrottleEdge - FmaStrip.Left) / strip * width),
            (int)Math.Round((FmaWords.RollEdge - FmaStrip.Left) / strip * width), width];
    }

    private static int[,] Brightness(Raster strip, int from, int rows)
    {
        // The strip must be at least from + rows tall: 37 rows for the engaged row, 23 for the
        // armed one.
        int[,] lit = new int[rows, strip.Width];

        for (int row = 0; row < rows; row++)
            for (int x = 0; x < strip.Width; x++)
            {
                (byte b, byte g, byte r) = strip.At(x, from + row);
                // Taking the brightest channel lets coloured text count as much as white text of
                // the same intensity.
                lit[row, x] = Math.Max(r, Math.Max(g, b));
            }

        return lit;
    }

    private static string? Column(int[,] lit, int left, int right, string[] vocabulary, string name, List<string> unreadable)
    {
        bool[,]? band = Slice(lit, left, right);
        // An empty box is normal, so it yields null without adding to unreadable.
        if (band is null)
            return null;

        (int first, int last)? ink = Ink(band);
        if (ink is not (int first, int last))
            return null;

        // Rounds the ink width, plus two pixels of slack, to whole cells: ink 55 wide gives (55 +
        // 2) / 19 = 3 letters.
        int blocks = (int)Math.Round((last - first + 1 + 2) / (double)FmaGlyphs.CellWidth);
        // Cells are laid leftward from the last inked column, so words sit flush right; ink ending
        // at column 150 over 3 cells starts at 94.
        int origin = last + 1 - FmaGlyphs.CellWidth * blocks;
        if (origin < 0)
        {
            unreadable.Add($"{name} had text on the grid it could not be cut to");

            return null;
        }

        (string Word, double Score)? match = Nearest(band, origin, blocks, vocabulary);
        // The match is also null when no word in the vocabulary has this many cells.
        if (match is not (var word, var score) || score > TooFar)
        {
            unreadable.Add($"{name} had text matching nothing in its list");

            return null;
        }

        return word;
    }

    /// <summary>
    /// The column normalised to its own brightness range and resampled to a
    /// letter cell's height, or null when nothing in it is bright enough to be text.
    /// </summary>
    private static bool[,]? Slice(int[,] lit, int left, int right)
    {
        int rows = lit.GetLength(0);
        int span = right - left;

        int peak = 0;
        int floor = int.MaxValue;
        for (int y = 0; y < rows; y++)
            for (int x = left; x < right; x++)
            {
                peak = Math.Max(peak, lit[y, x]);
                floor = Math.Min(floor, lit[y, x]);
            }

        if (peak < TextAtLeast)
            return null;

        const int Tall = FmaGlyphs.CellHeight;
        // The width scales by the same factor as the height to keep letter proportions: 22 rows by
        // 200 columns become 30 by 273.
        int wide = rows == Tall ? span : (int)Math.Round(span * (double)Tall / rows);

        // Normalising to the column's own extremes compares every slice at the
        // same threshold regardless of how bright the capture is.
        int range = Math.Max(1, peak - floor);

        bool[,] slice = new bool[Tall, wide];
        for (int y = 0; y < Tall; y++)
            for (int x = 0; x < wide; x++)
                slice[y, x] = (Sample(lit, left, right, rows, y, x, Tall, wide) - floor) / range > 0.5;

        return slice;
    }

    private static double Sample(int[,] lit, int left, int right, int rows, int y, int x, int tall, int across)
    {
        // Bilinear resampling maps the first and last rows and columns onto the source's; equal
        // sizes keep the index unchanged.
        double row = tall == rows ? y : y * (rows - 1.0) / (tall - 1);
        double column = across == right - left ? x : x * (right - left - 1.0) / (across - 1);

        // Clamping keeps the last sample from reading past the final row or column.
        int above = (int)row, below = Math.Min(above + 1, rows - 1);
        int lo = (int)column, hi = Math.Min(lo + 1, right - left - 1);
        double toBelow = row - above, toHi = column - lo;

        double top = lit[above, left + lo] * (1 - toHi) + lit[above, left + hi] * toHi;
        double bottom = lit[below, left + lo] * (1 - toHi) + lit[below, left + hi] * toHi;

        return top * (1 - toBelow) + bottom * toBelow;
    }

    /// <summary>First and last column of the lit runs wide enough to be letters; the gaps between letters are interior.</summary>
    private static (int First, int Last)? Ink(bool[,] slice)
    {
        int rows = slice.GetLength(0), width = slice.GetLength(1);

        int? run = null, first = null;
        int last = -1;

        // Going one past the end treats the edge as a dark column, so a run touching the right
        // edge is still closed and measured.
        for (int x = 0; x <= width; x++)
        {
            bool any = false;
            for (int y = 0; !any && x < width && y < rows; y++)
                any = slice[y, x];

            if (any)
                run ??= x;
            else if (run is int at)
            {
                // Runs under eight columns are dropped as specks, but narrow runs between wide
                // ones still fall inside first to last.
                if (x - at >= LetterAtLeast)
                {
                    first ??= at;
                    last = x - 1;
                }

                run = null;
            }
        }

        return first is not int f ? null : (f, last);
    }

    private static (string Word, double Score)? Nearest(bool[,] slice, int origin, int letters, string[] vocabulary)
    {
        (string, double)? best = null;

        foreach (string word in vocabulary)
        {
            // Only words with exactly as many cells as the ink spans compete; spaces count as
            // cells, and words missing from Words are skipped.
            if (!FmaGlyphs.Words.TryGetValue(word, out IReadOnlyList<bool[]>? shapes) || shapes.Count != letters)
                continue;

            int wrong = 0;

            for (int letter = 0; letter < letters; letter++)
                wrong += Wrong(slice, origin + FmaGlyphs.CellWidth * letter, shapes[letter]);

            // Three letters cover 3 × 19 × 30 = 1710 pixels, so up to 342 wrong ones still read.
            double score = wrong / (double)(letters * FmaGlyphs.CellWidth * FmaGlyphs.CellHeight);

            // The strict less-than keeps the earlier vocabulary word on a tie.
            if (best is not (_, var bestScore) || score < bestScore)
                best = (word, score);
        }

        return best;
    }

    /// <summary>How many lit pixels the window holds that the cell does not, or does not hold the cell.</summary>
    private static int Wrong(bool[,] slice, int at, bool[] cell)
    {
        int width = slice.GetLength(1), wrong = 0;

        for (int y = 0; y < FmaGlyphs.CellHeight; y++)
            for (int x = 0; x < FmaGlyphs.CellWidth; x++)
            {
                int column = at + x;
                // Columns outside the slice read as unlit.
                bool lit = column >= 0 && column < width && slice[y, column];

                if (lit != FmaGlyphs.Lit(cell, x, y))
                    wrong++;
            }

        return wrong;
    }
}
