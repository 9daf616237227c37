using System.Runtime.InteropServices;

namespace Obritec.Core.Pmdg;

/// <summary>
/// The PMDG 777 data block as the add-on lays it out in <c>PMDG_777X_Data</c>; only the fields read here are named.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = PmdgSdkConstants.DataStructSize)]
public unsafe struct PmdgData777
{
    /// <summary>Captain, then first officer; non-zero while pushed.</summary>
    [FieldOffset(286)]
    public fixed byte EFIS_BaroSTD_Sw_Pushed[2];
}
