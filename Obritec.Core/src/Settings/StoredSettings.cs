namespace Obritec.Core.Settings;

/// <summary>
/// One settings document as stored: its id and its text, uninterpreted.
/// </summary>
public sealed record StoredSettings(string Id, string Content);
