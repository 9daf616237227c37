namespace Obritec.Core;

/// <summary>The contract schema versions Obritec currently speaks.</summary>
public static class ObritecCore
{
    /// <summary>
    /// These strings are compared by readers of the contracts, so changing one changes what Obritec
    /// says it speaks.
    /// </summary>
    public const string FrameSchemaVersion = "obritec.frame/0.2";
    public const string RouteSchemaVersion = "obritec.route/0.2";
    public const string CapabilitiesSchemaVersion = "obritec.capabilities/0.1";
    public const string CommandSchemaVersion = "obritec.cmd/0.1";
}
