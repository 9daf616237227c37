namespace Obritec.Core.Pmdg;

/// <summary>One character cell of a CDU display: the symbol, its colour and its flags.</summary>
public struct PmdgCduCell
{
    /// <summary>
    /// Three bytes with no padding, matching the three bytes a cell takes in the screen's cell
    /// block.
    /// </summary>
    public byte Symbol;
    public byte Color;
    public byte Flags;
}
