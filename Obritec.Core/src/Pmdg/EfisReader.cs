namespace Obritec.Core.Pmdg;

/// <summary>
/// Reads the pilot's EFIS states out of the data block.
/// </summary>
public static class EfisReader
{
    /// <summary>
    /// <c>EFIS_BaroSTD_Sw_Pushed</c>, read without clearing it.
    /// </summary>
    public static unsafe byte BaroStdPushed(PmdgData777 data) => data.EFIS_BaroSTD_Sw_Pushed[0];
}
