using System.Globalization;
using System.Linq;
using System.Text;

namespace Obritec.SimConnect;

/// <summary>
/// Records the raw protocol stream to a single per-session file: the response bytes as they
/// arrive and the command bytes as they go out, interleaved in a small text framing so the
/// whole session can be replayed through the client offline. Bounded by a total-size budget
/// that prunes the oldest session files. When recording is off <see cref="BeginSession"/>
/// creates no file, and recording can be enabled or disabled at runtime without restarting.
/// </summary>
public sealed class SessionRecorder : IDisposable {
    /// <summary>
    /// The size budget for the session files held on disk: 5 * 1024 * 1024 * 1024 = 5 GiB.
    /// </summary>
    private const long DefaultClosedBudget = 5L * 1024 * 1024 * 1024;

    private readonly string _directory;
    private readonly long _closedBudget;
    private FileStream? _file;
    private bool _detailed;
    private readonly Lock _gate = new();

    public SessionRecorder(string directory, long closedBudget = DefaultClosedBudget) {
        _directory = directory;
        _closedBudget = closedBudget;
    }

    /// <summary>Whether a session file is open and recording.</summary>
    public bool Active {
        get {
            lock (_gate) return _file != null;
        }
    }

    /// <summary>
    /// Turn detailed recording on or off at runtime. Off closes the file a connection is
    /// recording into — saving what it has — and subsequent sessions record nothing; on
    /// starts recording from the next connection. Pruning runs once more after a close, so
    /// turning recording off doesn't leave the directory over budget.
    /// </summary>
    public void SetDetailed(bool on) {
        var pruneAfter = false;
        lock (_gate) {
            _detailed = on;
            if (!on && _file != null) {
                Console.WriteLine("recording: off, closing the session file");
                EndSessionCore();
                pruneAfter = true;
            }
        }
        // Pruning runs after the lock is released, so enumerating and deleting files never blocks
        // Write or Note.
        if (pruneAfter) Prune(null);
    }

    /// <summary>
    /// Start a session: close any previous session file and, when detailed recording is on,
    /// open a fresh one. If the file cannot be opened (for instance because a file with the
    /// same stamp already exists) this logs and the session records nothing.
    /// </summary>
    public void BeginSession() {
        string? active;
        lock (_gate) {
            // The previous file is closed even when recording is off, so an earlier session never
            // keeps receiving records.
            EndSessionCore();
            // Returning here skips pruning, since no file was closed or opened in this branch.
            if (!_detailed) return;
            try {
                Directory.CreateDirectory(_directory);
                // The stamp is fixed-width UTC to the millisecond, so an ordinal sort of names is
                // also chronological; two sessions begun in the same millisecond produce the same
                // name.
                var stamp = $"session-{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}.raw";
                var path = Path.Combine(_directory, stamp);
                // CreateNew never overwrites; a name clash throws IOException, which is caught
                // below, and the session then records nothing.
                _file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                Console.WriteLine($"recording: on, writing {path}");
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                Console.WriteLine($"recording: could not open a session file — {ex.Message}");
                _file = null;
            }

            // Captured under the lock; null when recording is off or the open failed, in which
            // case pruning considers every session file.
            active = _file?.Name;
        }

        // Prune off the caller's path, leaving the newly opened file out of the sweep.
        Prune(active);
    }

    /// <summary>
    /// Append one framed record: <c>&lt;kind&gt; &lt;utc iso-8601&gt; &lt;length&gt;\n</c> followed by exactly
    /// that many bytes of payload.
    /// </summary>
    public void Write(string kind, ReadOnlySpan<byte> payload) {
        lock (_gate) {
            if (_file == null) return;
            // The "O" round-trip format with the invariant culture gives the same timestamp text
            // on any machine.
            var ts = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            var header = Encoding.UTF8.GetBytes($"{kind} {ts} {payload.Length}\n");
            _file.Write(header);
            _file.Write(payload);
            // Each record is flushed, so an abrupt exit leaves every written record complete on
            // disk.
            _file.Flush();
        }
    }

    /// <summary>
    /// Append a text annotation record (<c>note &lt;utc&gt; &lt;text&gt;</c>) — something that happened
    /// but isn't bytes on the wire, like a timer firing while the sim is paused.
    /// </summary>
    public void Note(string text) {
        lock (_gate) {
            if (_file == null) return;
            var ts = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            var line = Encoding.UTF8.GetBytes($"note {ts} {text}\n");
            _file.Write(line);
            _file.Flush();
        }
    }

    /// <summary>
    /// Close the current session file and, if one was open, prune the directory to its
    /// budget in the background.
    /// </summary>
    public void EndSession() {
        bool closed;
        lock (_gate) {
            closed = _file != null;
            EndSessionCore();
        }
        if (closed) Prune(null);
    }

    /// <summary>
    /// Close the current session file without pruning.
    /// </summary>
    private void EndSessionCore() {
        _file?.Dispose();
        _file = null;
    }

    /// <summary>
    /// Delete the oldest session files until the rest are within the budget. The active
    /// file, and the newest session file beside it, are always kept. Runs off the caller's
    /// path on the thread pool.
    /// </summary>
    private void Prune(string? active) {
        _ = Task.Run(() => PruneCore(active));
    }

    private void PruneCore(string? active) {
        try {
            // File names are fixed-width UTC stamps, so the ordinal sort is also
            // chronological.
            var files = new DirectoryInfo(_directory).EnumerateFiles("session-*.raw")
                .Where(f => !string.Equals(f.FullName, active, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .ToList();
            // With fewer than two files there is nothing to delete, because the newest one is
            // always kept.
            if (files.Count < 2) return;
            var total = files.Sum(f => f.Length);
            // The bound Count - 1 keeps the newest non-active file even if it alone exceeds the
            // budget. For example, with a 5 GiB budget and files of 3, 3 and 1 GiB (7 GiB in
            // total), only the first is deleted, leaving 4 GiB.
            for (var i = 0; i < files.Count - 1 && total > _closedBudget; i++) {
                try {
                    var size = files[i].Length;
                    files[i].Delete();
                    // Only a successful delete reduces the total; a file that fails to delete
                    // stays counted and the loop moves on to the next one.
                    total -= size;
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    Console.WriteLine($"recording: could not prune {files[i].Name} — {ex.Message}");
                }
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Console.WriteLine($"recording: could not prune — {ex.Message}");
        }
    }

    /// <summary>
    /// Disposing closes the open file and, if one was open, prunes once more.
    /// </summary>
    public void Dispose() => EndSession();
}
