namespace Obritec.Core.Settings;

/// <summary>
/// Outcome of a settings action.
/// </summary>
public enum SettingsOutcome
{
    /// <summary>
    /// Zero is the default value of the enum, so an uninitialized outcome reads as success.
    /// </summary>
    Ok = 0,
    BadId = 1,
    NotFound = 2,
    Conflict = 3,
}
