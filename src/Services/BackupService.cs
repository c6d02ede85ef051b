using System.Globalization;
using System.IO;
using IxroVio.Data;
using Microsoft.Data.Sqlite;

namespace IxroVio.Services;

/// <summary>
/// Makes a copy the owner can keep somewhere else: a phone, a USB key, another laptop. Without one,
/// the bills of a shop that uses this every day exist only on this one laptop's disk, and a stolen
/// laptop, a new laptop, or a reformat takes them with it.
/// </summary>
public sealed class BackupService
{
    private readonly AppDatabase _db;

    public BackupService(AppDatabase db) => _db = db;

    /// <summary>What the save dialog suggests. Dated, so three copies in a day do not need telling apart.</summary>
    public string SuggestedName => $"valvidor-backup-{DateTime.Now:yyyy-MM-dd-HHmm}.db";

    /// <summary>
    /// A complete, single-file copy of everything. The journal is checkpointed first, then
    /// <c>VACUUM INTO</c> writes a defragmented snapshot of the whole database, so there are never
    /// three files to remember.
    /// </summary>
    /// <param name="stampLastBackup">Whether this copy counts as the owner's last backup.</param>
    /// <returns>What went wrong, or null when the copy was made.</returns>
    public string? Export(string path, bool stampLastBackup = true)
    {
        try
        {
            // Flush the journal into the main file first, so the copy also holds anything still
            // over in the write-ahead log.
            using (var checkpoint = _db.Command("PRAGMA wal_checkpoint(TRUNCATE)")) checkpoint.ExecuteNonQuery();

            // VACUUM INTO requires a target that does not exist or is empty, so callers that reuse
            // a name must remove the old file first.
            using var copy = _db.Command("VACUUM INTO $path");
            copy.Parameters.AddWithValue("$path", path);
            copy.ExecuteNonQuery();

            if (stampLastBackup)
            {
                // LastBackup reads this back with long.TryParse, so it must be stored as a whole
                // number. Any other text shows as no backup.
                _db.SetSetting("last_backup_at_v1", Clock.Now().ToString());
            }

            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// The folder this drops its copies into, next to the live bills rather than where the shop
    /// keeps its own records: a backup belongs with the thing it backs up.
    /// </summary>
    public static string AutoBackupFolder =>
        Path.Combine(Path.GetDirectoryName(AppDatabase.DefaultPath)!, "backups");

    /// <summary>
    /// The day's part of a daily copy's name, written the same way whatever the machine's culture.
    /// </summary>
    public static string DayStamp(DateTime at) =>
        at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The copies already in a folder, newest first. The file name carries the date, so ordering
    /// by it is ordering by day.
    /// </summary>
    public static List<string> BackupsIn(string folder)
    {
        if (!Directory.Exists(folder)) return new List<string>();
        var copies = Directory.GetFiles(folder, "*.db").ToList();
        // Names are compared ordinally and in reverse, so zero-padded year-month-day names come
        // out newest first. Any other .db file in the folder is sorted in by its name as well.
        copies.Sort((a, b) => string.CompareOrdinal(Path.GetFileName(b), Path.GetFileName(a)));
        return copies;
    }

    /// <summary>
    /// Make today's copy if it has not been made yet, and keep only the three most recent. Three
    /// rather than one, because a bad night's work saved over the one copy the owner had is not
    /// recoverable; three is.
    ///
    /// Running this more than once in one day leaves one copy rather than two: same day's name,
    /// second writer replaces.
    /// </summary>
    /// <returns>The copy that was made, or null when there was nothing to do or it failed.</returns>
    public string? RunDailyBackup(DateTime? now = null, string? folder = null)
    {
        var today = DayStamp(now ?? DateTime.Now);

        if (!_db.GetFlag("auto_backup_v1", defaultValue: true)) return null;
        // The day's stamp is only written after a successful copy, so a failed run is retried at
        // the next launch on the same day.
        if (_db.GetSetting("last_auto_backup_on_v1") == today) return null;

        folder ??= AutoBackupFolder;

        try
        {
            Directory.CreateDirectory(folder);

            // A copy already carrying today's name is replaced by this one.
            var target = Path.Combine(folder, "valvidor-" + today + ".db");
            // This delete is what lets a second writer on the same day replace the copy, because
            // VACUUM INTO will not write over an existing file.
            if (File.Exists(target)) File.Delete(target);

            // On failure, today is left unstamped so the next run tries again.
            if (Export(target, stampLastBackup: false) != null) return null;
            // Today is stamped before pruning, so a problem while pruning does not cause the copy
            // to be made again.
            _db.SetSetting("last_auto_backup_on_v1", today);

            // Keep the most recent three. A failed delete costs a file, not today's copy.
            foreach (var old in BackupsIn(folder).Skip(KeepDays))
            {
                // Everything after the newest KeepDays is removed. With four copies, the oldest
                // one goes.
                try { File.Delete(old); }
                catch (IOException) { }
            }

            return target;
        }
        catch (Exception)
        {
            // The scheduled task has nowhere to send this: there is no dialog and no operator
            // at a launch. The next run tries again.
            return null;
        }
    }

    /// <summary>How many days of copies are kept, not just the latest one.</summary>
    public const int KeepDays = 3;

    /// <summary>When the last backup was made, shown under the button so a stale one is visible.</summary>
    public DateTime? LastBackup
    {
        get
        {
            var stamp = _db.GetSetting("last_backup_at_v1");
            // Returns null when no backup has been recorded.
            return long.TryParse(stamp, out var at) ? Clock.ToLocal(at) : null;
        }
    }

    /// <summary>
    /// Checks a file really is one of ours before the shop is switched onto it. Opened read-only,
    /// so a wrong pick cannot write into somebody's records while being tested.
    /// </summary>
    /// <returns>Why it is not usable, or null when it is.</returns>
    public static string? Inspect(string path)
    {
        try
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' " +
                                  "AND name IN ('sales', 'products', 'parties', 'app_settings')";

            var present = Convert.ToInt32(command.ExecuteScalar());
            // The four names are distinct, so a count of exactly 4 means every required table is
            // present.
            return present == 4 ? null : "That file is not a Valvidor backup.";
        }
        catch (Exception ex)
        {
            return "That file could not be opened: " + ex.Message;
        }
    }

    /// <summary>
    /// Puts the live database aside under a new name, and the journal files with it, so none of
    /// them is left behind to be read together with whatever takes its place.
    /// </summary>
    /// <returns>False when something is still holding the live file open.</returns>
    public static bool SetAside(string livePath)
    {
        // Pooled connections and connections waiting to be finalized keep Windows file handles
        // open. Both are released here so the moves below can succeed.
        SqliteConnection.ClearAllPools();
        GC.Collect();
        GC.WaitForPendingFinalizers();

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var locked = false;

        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
        {
            var fileName = livePath + suffix;
            if (!File.Exists(fileName)) continue;
            try
            {
                File.Move(fileName, fileName + ".replaced-" + stamp);
            }
            catch (IOException)
            {
                // The database file itself is what Windows just refused to let go of.
                if (suffix.Length == 0) locked = true;
            }
        }

        return !locked;
    }

    /// <summary>
    /// Sets the database that was there aside under a new name rather than over it, so a wrong
    /// pick can be turned back by renaming one file, and puts the chosen one in its place.
    /// </summary>
    /// <returns>What went wrong, or null when the chosen backup is now the live database.</returns>
    public static string? Restore(string backupPath, string livePath)
    {
        // The backup is checked before anything live is touched, so an unusable file leaves the
        // shop exactly as it was.
        var problem = Inspect(backupPath);
        if (problem != null) return problem;

        // The settings that belong to this computer are kept from the live file rather than
        // taken from the backup, so a machine restored from another's copy keeps its own numbers.
        var mine = MachineSettings(livePath);

        // The machine settings were read above, before the live file is moved away.
        try
        {
            SqliteConnection.ClearAllPools();

            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Old journal files are deleted rather than kept, so SQLite never reads them together
            // with the copied backup.
            if (File.Exists(livePath)) File.Move(livePath, livePath + ".replaced-" + stamp);
            foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
            {
                var stale = livePath + suffix;
                if (File.Exists(stale)) File.Delete(stale);
            }

            // This copy can only succeed because the live file was moved aside just above.
            // File.Copy does not overwrite.
            File.Copy(backupPath, livePath);
            KeepMachineSettings(livePath, mine);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Settings that belong to the computer, not to the shop: its own number, its record of bill numbers it has handed out.</summary>
    private static readonly string[] TheMachinesOwn = ["device_id_v1", "device_letter_v1", "device_role_v1", "issued_letters_v1", "desktop_signed_in_email_v1", "desktop_entitlement_v1", "desktop_last_checked_at_v1", "cloud_shop_key_v1", "cloud_base_url_v1", "desktop_shop_session_v1", "invoice_prefix_v1", "desktop_invoice_prefix_owner_v1"];

    private static Dictionary<string, string> MachineSettings(string path)
    {
        var mine = new Dictionary<string, string>();
        if (!File.Exists(path)) return mine;

        try
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            foreach (var key in TheMachinesOwn)
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT value FROM app_settings WHERE key = $key";
                command.Parameters.AddWithValue("$key", key);
                // Only text values are kept. A key that is missing or holds no text is treated as
                // not set and is deleted below.
                if (command.ExecuteScalar() is string value) mine[key] = value;
            }
        }
        catch (SqliteException)
        {
            // A live file that cannot be read has nothing to keep; whatever was read so far is kept.
        }

        return mine;
    }

    private static void KeepMachineSettings(string path, Dictionary<string, string> mine)
    {
        // Without a device id of its own, the computer is given a fresh one rather than keeping
        // the id from the backup.
        if (!mine.TryGetValue("device_id_v1", out var device) || string.IsNullOrEmpty(device))
        {
            mine["device_id_v1"] = Guid.NewGuid().ToString();
        }

        var builder = new SqliteConnectionStringBuilder { DataSource = path };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Each setting is inserted or updated in place, so the computer's value replaces whatever
        // the backup held.
        foreach (var (key, value) in mine)
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "INSERT INTO app_settings (key, value, updated_at) VALUES ($key, $value, $now) " +
                "ON CONFLICT(key) DO UPDATE SET value = $value, updated_at = $now";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
        }

        // A machine setting this computer did not have is removed rather than taken over from the backup.
        foreach (var key in TheMachinesOwn.Where(k => !mine.ContainsKey(k)))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM app_settings WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);
            command.ExecuteNonQuery();
        }
    }
}
