using System;

namespace Obritec.Core.Pmdg;

/// <summary>Decides when a route re-read is warranted at all.</summary>
/// <remarks>A sweep is scheduled only on a trigger: descent begins, the
/// altitude falls through the transition, the active leg changes (after a
/// short delay), the simulation resumes from pause, the mode control panel
/// moves, or the data grows stale.</remarks>
public sealed class ScheduleTriggers
{
    /// <summary>Typical transition altitude, FL100, used where the caller
    /// supplies none.</summary>
    public const double AssumedSpdTransFt = 10000;

    /// <summary>How long after the active leg changes before rereading.</summary>
    public static readonly TimeSpan AfterSequence = TimeSpan.FromSeconds(5);

    /// <summary>How long after a failed sweep before trying again.</summary>
    public static readonly TimeSpan AfterFailure = TimeSpan.FromSeconds(10);

    /// <summary>How long without a reading before the data counts as stale.</summary>
    public static readonly TimeSpan Stale = TimeSpan.FromMinutes(5);

    private bool _wasDescending;
    private bool? _paused;
    private bool? _aboveTransition;
    private string? _activeLeg;
    private DateTime? _due;
    private DateTime? _looked;

    /// <param name="descending">Whether the aircraft is descending; its
    /// onset makes a reread due at once.</param>
    /// <param name="activeLeg">The FMC's sequenced fix, or null when unread.</param>
    /// <param name="mcpMoved">The mode control panel itself changed.</param>
    /// <param name="altitudeFt">Height above sea level, or null when no data
    /// flows; falling through <c>spdTransFt</c> makes a reread due.</param>
    /// <param name="paused">Simulation pause, or null when unread.</param>
    public bool Due(bool descending, string? activeLeg, bool mcpMoved, double? altitudeFt,
        bool? paused, DateTime now, double? spdTransFt = null)
    {
        // Only the onset of descent triggers, not continued descent.
        if (descending && !_wasDescending) _due = now;
        _wasDescending = descending;

        // A null leg keeps the remembered one. The first leg read only records and never triggers.
        if (activeLeg is not null)
        {
            if (_activeLeg is not null && activeLeg != _activeLeg)
                _due = now + AfterSequence;
            _activeLeg = activeLeg;
        }
        if (altitudeFt is { } altitude)
        {
            // Only a change from above to at or below triggers; the first reading only records.
            bool above = altitude > (spdTransFt ?? AssumedSpdTransFt);
            if (_aboveTransition == true && !above) _due = now;
            _aboveTransition = above;
        }
        if (paused is { } isPaused)
        {
            // Only a change from paused to running triggers.
            if (_paused == true && !isPaused) _due = now;
            _paused = isPaused;
        }
        if (mcpMoved) _due = now;
        // The first call starts the stale clock. Without a trigger, the first reread comes after
        // Stale, e.g. 5 minutes.
        _looked ??= now;
        if (now - _looked >= Stale) _due = now;

        // A due fires once. Clearing it and restarting the stale clock stops repeat reads on later
        // calls.
        if (_due is { } due && now >= due)
        {
            _due = null;
            _looked = now;
            return true;
        }
        return false;
    }

    /// <summary>Defers the retry rather than hammering a busy CDU.</summary>
    public void Failed(DateTime now) => _due = now + AfterFailure;
}
