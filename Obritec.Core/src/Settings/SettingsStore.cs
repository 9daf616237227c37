using System.Globalization;

namespace Obritec.Core.Settings;

/// <summary>
/// The admin app's view of the settings tree: <c>templates/{id}.json</c> shipping files and
/// <c>{id}.json</c> user-owned documents in the user directory. The store is the whole of
/// the on-disk contract for an id — whether a settings-editable module's file is legal and what it
/// contains — which is what lets the admin app work without the thing it administers running.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Ids are checked before any path is built, so an id can never carry a separator or ".." out
    /// of the user directory.
    /// </summary>
    private const int MaxIdLength = 64;
    private const string Extension = ".json";
    private const string BackupFolder = "backups";
    /// <summary>
    /// Sortable and free of characters that are illegal in file names; BackupTaken parses names
    /// back with this same pattern.
    /// </summary>
    private const string BackupStamp = "yyyy-MM-dd-HHmmss";
    private const int BackupDays = 30;

    private readonly string _templates;
    private readonly string _user;
    private readonly Func<DateTime> _now;

    public SettingsStore(string templateDirectory, string userDirectory, Func<DateTime>? now = null)
    {
        _templates = templateDirectory;
        _user = userDirectory;
        // Injectable clock so backup stamps and pruning can be driven to fixed times.
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>Lower-case ASCII letters, digits and '-', at most <see cref="MaxIdLength"/> long.</summary>
    public static bool IsLegalId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= MaxIdLength &&
        id.All(c => char.IsAsciiLetterLower(c)
            || char.IsAsciiDigit(c) || c == '-');

    /// <summary>Copies every template the user directory doesn't have yet; existing files are never touched.</summary>
    public void Seed()
    {
        // With no template directory nothing is seeded and the user directory is not created
        // either.
        if (!Directory.Exists(_templates)) return;
        Directory.CreateDirectory(_user);

        foreach (var template in Directory.EnumerateFiles(_templates, "*.json"))
        {
            var id = Path.GetFileNameWithoutExtension(template);
            if (!IsLegalId(id))
            {
                Console.WriteLine($"settings: not seeding {template} — {id} is not a usable id");
                continue;
            }

            var target = Path.Combine(_user, id + Extension);
            // A file already present is the user's document and is kept as it stands, even if its
            // template has changed.
            if (File.Exists(target)) continue;
            try
            {
                File.Copy(template, target);
                Console.WriteLine("settings: seeded " + id);
            }
            catch (IOException e)
            {
                Console.WriteLine("settings: could not seed " + id + " — " + e.Message);
            }
        }
    }

    /// <summary>Every readable user document with a legal id, ordered by path.</summary>
    public IReadOnlyList<StoredSettings> List()
    {
        if (!Directory.Exists(_user)) return Array.Empty<StoredSettings>();

        var stored = new List<StoredSettings>();
        // Sorted because enumeration order is not guaranteed; unreadable or illegally named files
        // are skipped, not reported.
        foreach (var path in Directory.EnumerateFiles(_user, "*.json").Order())
        {
            var id = Path.GetFileNameWithoutExtension(path);
            if (IsLegalId(id) && TryReadText(path, out var content))
                stored.Add(new StoredSettings(id, content));
        }
        return stored;
    }

    public StoredSettings? Read(string id)
    {
        if (!IsLegalId(id)) return null;

        var path = Path.Combine(_user, id + Extension);
        if (!File.Exists(path) || !TryReadText(path, out var content)) return null;
        return new StoredSettings(id, content);
    }

    /// <summary>Replaces an existing document, backing up the old one first; an unchanged write is a no-op.</summary>
    public SettingsOutcome Write(string id, string content)
    {
        if (!IsLegalId(id)) return SettingsOutcome.BadId;

        var path = Path.Combine(_user, id + Extension);
        if (!File.Exists(path)) return SettingsOutcome.NotFound;
        // An unreadable current file is treated as different, so it still gets a backup attempt
        // and is then replaced.
        if (TryReadText(path, out var current) && current == content) return SettingsOutcome.Ok;

        // Backup runs before the write so the previous content survives even if the write fails.
        Backup(path, id);
        WriteAtomic(path, content);
        return SettingsOutcome.Ok;
    }

    public SettingsOutcome Create(string id, string content)
    {
        if (!IsLegalId(id)) return SettingsOutcome.BadId;
        // Create never overwrites; replacing an existing document must go through Write so a
        // backup is taken.
        if (File.Exists(Path.Combine(_user, id + Extension))) return SettingsOutcome.Conflict;

        Directory.CreateDirectory(_user);
        WriteAtomic(Path.Combine(_user, id + Extension), content);
        return SettingsOutcome.Ok;
    }

    public SettingsOutcome Delete(string id)
    {
        if (!IsLegalId(id)) return SettingsOutcome.BadId;

        var path = Path.Combine(_user, id + Extension);
        if (!File.Exists(path)) return SettingsOutcome.NotFound;

        // Deleting is recoverable only through this backup.
        Backup(path, id);
        File.Delete(path);
        return SettingsOutcome.Ok;
    }

    /// <summary>
    /// Copies the document to <c>backups/{id}.{stamp}.json</c>, suffixing "-2", "-3"… when a backup
    /// with the same stamp already exists, then prunes old backups.
    /// </summary>
    private void Backup(string path, string id)
    {
        var folder = Path.Combine(_user, BackupFolder);
        Directory.CreateDirectory(folder);
        var stamp = _now().ToString(BackupStamp, CultureInfo.InvariantCulture);

        // Two saves in the same second share a stamp; after "id.stamp" come "id.stamp-2" up to
        // "-10", then the IOException propagates.
        for (var attempt = 1; ; attempt++)
        {
            var name = attempt == 1 ? id + "." + stamp : $"{id}.{stamp}-{attempt}";
            var target = Path.Combine(folder, name + Extension);
            try
            {
                File.Copy(path, target, false);
                break;
            }
            catch (IOException) when (attempt < 10 && File.Exists(target))
            {
            }
        }

        // Pruning follows every backup, so the folder only shrinks when something is written or
        // deleted.
        Prune(folder);
    }

    /// <summary>The time stamped into a backup's name, or null when the name carries none.</summary>
    private static DateTime? BackupTaken(string path)
    {
        var parts = Path.GetFileNameWithoutExtension(path).Split('.');
        if (parts.Length < 2) return null;

        var stamp = parts[^1];
        // Strips a "-N" clash suffix: "2024-05-01-101500-3" parses as its 17-character stamp.
        if (stamp.Length > BackupStamp.Length + 1 && stamp[BackupStamp.Length] == '-' &&
            stamp[(BackupStamp.Length + 1)..].All(char.IsAsciiDigit))
            stamp = stamp[..BackupStamp.Length];

        return DateTime.TryParseExact(stamp, BackupStamp, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var taken) ? taken : null;
    }

    private void Prune(string directory)
    {
        var cutoff = _now().AddDays(-BackupDays);
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            // Files whose names hold no stamp are never pruned; with BackupDays 30, a backup older
            // than now minus 30 days is deleted.
            if (BackupTaken(path) is not { } taken || taken >= cutoff) continue;
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
                // left for the next prune
            }
        }
    }

    private static void WriteAtomic(string path, string content)
    {
        // Written to a side file then moved over the target, so a reader sees either the old or
        // the whole new content.
        var temp = path + ".writing";
        File.WriteAllText(temp, content);
        File.Move(temp, path, true);
    }

    private static bool TryReadText(string path, out string content)
    {
        try
        {
            content = File.ReadAllText(path);
            return true;
        }
        catch (IOException)
        {
            // Failed reads report false with empty content; callers must check the result, not the
            // text.
            content = "";
            return false;
        }
    }
}
