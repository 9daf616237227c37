namespace Obritec.Core.Sim;

/// <summary>
/// The conditions under which the position can be believed, and the aircraft moved.
///
/// The simulator has to have said it is not paused, a flight has to be loaded, the frame that
/// produced the heading has to be recent, and the heading has to be known.
/// </summary>
public static class TeleportGuard
{
    /// <returns>The message to show, or null when the move may be made.</returns>
    public static string? Refuse(bool? paused, bool headingKnown, int frameAgeMs, bool inFlight)
    {
        // The checks run in order and only the first failure is reported, so an unknown pause
        // state outranks every other reason.
        if (paused is null) return "the simulator has not said whether it is paused";
        if (paused == true)
            return "the simulator is paused, and moving the aircraft while it is stopped loses the flight";
        if (!inFlight) return "no flight is loaded, so there is nothing to move";
        // A data port that has gone quiet still answers with the last frame it sent, so every
        // check above can pass while the sim has exited. Staleness has to be a refusal.
        if (frameAgeMs > FrameFreshMs)
            return $"nothing has arrived from the simulator for over {FrameFreshMs / 1000}s, so " +
                $"nothing here is evidence it is running";
        // This check follows the staleness check, so a heading from a stale frame is refused as
        // stale, not as unknown.
        if (!headingKnown) return "the simulator has not said which way the aircraft is pointing";
        return null;
    }

    /// <summary>
    /// How old the frame a move is read from may be.
    /// </summary>
    public const int FrameFreshMs = 2000;
}
