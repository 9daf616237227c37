namespace Obritec.Core.Pmdg;

/// <summary>
/// The simulator's account of one CDU display: the cells, three bytes each, then whether the display is powered.
/// </summary>
public struct PmdgCduScreen
{
    /// <summary>
    /// 1008 bytes hold 336 cells of three bytes each; the size and field order must match the block
    /// the simulator sends.
    /// </summary>
    public unsafe fixed byte Cells[1008];    // 3 bytes a cell
    public byte Powered;
}
