namespace Obritec.Core.Pfd;

/// <summary>
/// The letter cells the A/T, roll and pitch modes are spelled from, and the words
/// those cells spell.
/// </summary>
public static class FmaGlyphs
{
    /// <summary>The width of one letter cell in pixels.</summary>
    public const int CellWidth = 19;

    /// <summary>
    /// Equals the engaged row's 30 rows, so that row is matched without vertical resampling; other
    /// rows are scaled to this height.
    /// </summary>
    public const int CellHeight = 30;

    /// <summary>There is no U cell, so ROLLOUT is spelled with an O in its place.</summary>
    private const string RolloutStandIn = "ROLLOOT";

    /// <remarks>
    /// Each cell packed one bit per pixel, most significant bit of the first byte
    /// first, left to right and top to bottom, and stored as base64.
    /// </remarks>
    private static readonly Dictionary<string, string> Packed = new(StringComparer.Ordinal)
    {
        ["/"] = "AAOAAPgAPwAH4AH8AD+AD+AB/AB/AA/gAfgAfwAP4AP4AH8AH8AD+AD+AB/AA/AA/gAfwAfwAP4AH4AH8AD8AB+AAeAAGAAA",
        ["A"] = "AHAAHwIH4ED+CB/BA/gg/wQf8IP+EH/CH/hD/4h/8Q/+I//kfvyP/5H/8n//T//p//0//6/j/fg/vwf34P34H58B8+A+OAOA",
        ["C"] = "B/4B//B//x//4//+f//fw/v4P34Dz8AB+AA/AAfgAPwAH4AD8AB+AA/AAfgAPwAH4Dz+D9/B+/z/P//n//x//w//wP/wB/wA",
        ["D"] = "P/gP/8H//H//z//9//+/g//wf/4H/8D/+B//A//gf/wP/4H/8D/+B//A//gf/wP/4H/8H/+D//P+///f//H//j//B//AP+AA",
        ["E"] = "P//H//3//7//9//+//8fgAPwAH4AD8AB+AA//wf/8P//H//j//h//w/gAfgAPwAH4AD8AB+AA/gAf//P//3//5//8//+P/+A",
        ["F"] = "P//H//3//7//9//+//8fgAPwAH4AD8AB+AA//wf/8P//H//j//h//w/AAfgAPwAH4AD8AB+AA/AAfgAPwAH4AB8AA8AAMAAA",
        ["G"] = "D/wD/+D//h//x//8//+fg/fwfv4Hn4AD8AB+B4/H/fj/vz//4//8f/+D//Af/gP/4H/8H/+D8/z+f//P//j//g//gP/gD/gA",
        ["H"] = "PAPPgP34H78D9+B+/A/fgfvwP34H78D9+B+///f//v//3//7//9//+/B/fgfvwP34H78D9+B+/A/fgfvwP34H78D88A8MAMA",
        ["I"] = "B/4B/+A//Af/gP/wB/gAfgAPwAH4AD8AB+AA/AAfgAPwAH4AD8AB+AA/AAfgAPwAH4AD8AB+AA/AB/4B/+A//Af/gH/gB/gA",
        ["K"] = "HAHHwH34H78H9+H+/D+fj/Pz/P7/H//B//A//gf/gP/gH/wD/4B/+A//gf/wP/8H7/D8/x+P4/H+fh/vwf/4H58D8+A+OAGA",
        ["L"] = "PAAPgAH4AD8AB+AA/AAfgAfwAP4AH8AD+AB/AA/gAfwAP4AH8AD+AB/AA/gAfwAP4AH8AD+AA/AAf//P//3//7//9//8P/8A",
        ["N"] = "HAHHwH38D7+B9/g+/wff8Pv+H3/j7/x9/8+/+ff/vv//3//7//9+/+/P/fn/vx/34/78P9+H+/B/fg/vwP34H58B8+A+OAGA",
        ["O"] = "B/4D//D//h//5//+/j/fg//wP/4H/8D/+B//A//gf/wP/4H/8D/+B//A//gf/wP/4H78D9+B+/h/f//n//j//w//wP/wB/wA",
        ["P"] = "P/wP/8H//D//x//8//+fg/vwf34H78D9+D+/D/f//P//n//j//h//g/+AfgAfwAP4AH8AB+AA/AAfgAPwAH4AD8AB8AAMAAA",
        ["R"] = "P/wP/8P//H//z//9//+/g//wf/4H/8D/+D//D////f//v//n//j//h//g//wf/8P7/H8/j+f5/H+/h/fw//4P78D98B8MAMA",
        ["S"] = "AfgA/8A//A//w//8//+fw/PwPH4AD8AB/gA//AP/4D/+A//gH/4A/8AD/AA/gAPwAH44D8/D+f//P//H//h//gf/gH/gA/AA",
        ["T"] = "P//P//3//7//9//8P/8AfgAPwAH4AD8AB+AA/AAfgAPwAH4AD8AB+AA/AAfgAPwAH4AD8AB+AA/AAfgAPwAH4AD8AA8AAMAA",
        ["V"] = "HAHHwHz4D78D8/B+fg/Pwfn8fh+Pw/H4fj8P78D9+B+/A//gf/gH/wD/4B/8A/8AP+AH/AD/gA/gAfwAP4AH4AB8AA+AAOAA",
    };

    /// <summary>
    /// Static fields initialise in text order, so Packed, Shapes and Space must stay above Words,
    /// whose Build reads them. Only the first character of each key is used.
    /// </summary>
    private static readonly Dictionary<char, bool[]> Shapes = Packed.ToDictionary(entry => entry.Key[0], entry => Unpack(entry.Value));

    /// <summary>
    /// An all-unlit cell for blanks, so a space only matches where the window is dark.
    /// </summary>
    private static readonly bool[] Space = new bool[CellWidth * CellHeight];

    /// <summary>Whether a cell pixel is lit, in the row-major order Unpack writes.</summary>
    public static bool Lit(bool[] cell, int x, int y) => cell[y * CellWidth + x];

    private static bool[] Unpack(string packed)
    {
        // 570 pixels need 72 bytes, leaving the last six bits unread; a string that decodes
        // shorter throws when indexed.
        byte[] bytes = Convert.FromBase64String(packed);
        bool[] cell = new bool[CellWidth * CellHeight];

        for (int i = 0; i < cell.Length; i++)
            cell[i] = (bytes[i / 8] & (1 << (7 - i % 8))) != 0;

        return cell;
    }

    /// <summary>Every spellable mode word, as the cells it is drawn from in order.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<bool[]>> Words = Build();

    private static Dictionary<string, IReadOnlyList<bool[]>> Build()
    {
        Dictionary<string, IReadOnlyList<bool[]>> words = new(StringComparer.Ordinal);

        foreach (string word in FmaWords.Everything)
        {
            string spelled = word == "ROLLOUT" ? RolloutStandIn : word;
            // A word with a letter that has no cell is left out, so it can never be read.
            if (spelled.Any(letter => letter != ' ' && !Shapes.ContainsKey(letter)))
                continue;

            words[word] = [.. spelled.Select(letter => letter == ' ' ? Space : Shapes[letter])];
        }

        return words;
    }
}
