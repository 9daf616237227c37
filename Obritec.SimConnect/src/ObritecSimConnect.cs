/*
 * Republishes the core frame schema version as this library's public constant.
 */
using Obritec.Core;

namespace Obritec.SimConnect;

public static class ObritecSimConnect
{
    public const string FrameSchemaVersion = ObritecCore.FrameSchemaVersion;
}
