/*
 * Keeps the program's settings and module records in a local SQLite database and mirrors them in
 * the in-memory Data object. Every database access goes through Open, which takes the
 * _operationGate monitor and either borrows the connection and transaction of an active RunAtomic
 * call or opens a new connection. RunAtomic snapshots Data, so a failure rolls back both the
 * database and the in-memory state. Records are stored as JSON per module, with typed links
 * between them and an audit trail, and backups are zip archives of the database plus the
 * attachment folders that restore through a staged swap with rollback. When an OnlineCoordinator
 * is enabled, each mutating method re-enters itself through RunAtomic and reports its primitive
 * operation to the coordinator, while InstallOnlineState overwrites local content with state
 * supplied to it.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Net.Http;
using Microsoft.Data.Sqlite;

namespace BraveVio;

/// <summary>
/// All database work is serialized on _operationGate. Load, a RunAtomic rollback and
/// InstallOnlineState assign a new AppData to Data instead of mutating the old one, so a caller
/// that kept an earlier Data reference keeps reading the superseded content.
/// </summary>
public sealed class DataStore
{
    /// <summary>
    /// Non-null only while an outermost RunAtomic is running. Open hands this connection out, so
    /// nested writes join the same transaction. The non-null state also blocks backup and restore
    /// and turns off OnlineNeedsAtomic.
    /// </summary>
    private SqliteConnection? _atomicConnection;
    /// <summary>
    /// Transaction paired with _atomicConnection. Leases created inside RunAtomic attach it to
    /// every command, and their own BeginTransaction returns a non-owning wrapper around it.
    /// </summary>
    private SqliteTransaction? _atomicTransaction;
    /// <summary>
    /// Monitor guarding every connection lease. Monitor locks are reentrant per thread, so Open can
    /// be called inside RunAtomic, RunExclusive, CreateBackup or RestoreBackup on the same thread
    /// without deadlocking.
    /// </summary>
    private readonly object _operationGate = new();
    /// <summary>
    /// Maps each record inserted during the current atomic run to its Id before insertion (always
    /// 0). Reference equality keeps two records with identical values apart, so a rollback can
    /// reset exactly the objects that received identities from the discarded transaction.
    /// </summary>
    private readonly Dictionary<DataRecord, long> _insertedIdentities =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The only top-level folders that backups write and that restore accepts. They also serve as
    /// the markers that RestoredAttachmentPath searches for inside stored paths.
    /// </summary>
    private static readonly string[] AttachmentBackupFolders = ["Photos", "Fingerprints", "Attachments"];
    /// <summary>
    /// Replaced wholesale by Load, by a RunAtomic rollback and by InstallOnlineState. Module lists
    /// here are copies of record values, not the DataRecord objects callers hold.
    /// </summary>
    public AppData Data { get; private set; } = new();
    private readonly string _dataDirectory;
    private readonly string _databaseFile;
    private readonly string _connectionString;
    /// <summary>
    /// Compact output for the data_json column. Case-insensitive matching applies to property names
    /// when a whole AppData is read from legacy JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Sets foreign_keys and synchronous on every new connection because SQLite keeps both per
    /// connection. Without foreign_keys the ON DELETE CASCADE on entity_links would not remove
    /// links when SetRecords deletes records.
    /// </summary>
    private SqliteConnection CreateConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA foreign_keys=ON; PRAGMA synchronous=NORMAL;";
            command.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // Disposes a connection that failed to open or configure, so the caller never receives
            // or leaks a half-initialized connection.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs an action inside one database transaction and makes the in-memory state all-or-nothing.
    /// A nested call simply runs the action inside the outer transaction, so any failure surfaces
    /// to the outermost call, which rolls back everything. Online coordinator hooks run around the
    /// outermost transaction only, and not while server state is being installed.
    /// </summary>
    public void RunAtomic(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_operationGate)
        {
        // Nested call path: there is no new snapshot or transaction, and an exception propagates
        // unchanged to the enclosing RunAtomic.
        if (_atomicConnection is not null)
        {
            action();
            return;
        }
        // BeforeAtomic runs before the snapshot is taken, so the snapshot reflects whatever state
        // exists after that hook returns.
        if (!OnlineApplying) Online?.BeforeAtomic();
        // Copies every settings entry and every record dictionary into new case-insensitive
        // dictionaries. Later writes to Data during the action therefore cannot alter what a
        // rollback restores.
        var snapshot = new AppData
        {
            Settings = new Dictionary<string, string>(Data.Settings, StringComparer.OrdinalIgnoreCase),
            Modules = Data.Modules.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Select(values => new Dictionary<string, string>(
                    values,
                    StringComparer.OrdinalIgnoreCase)).ToList(),
                StringComparer.OrdinalIgnoreCase)
        };
        using var connection = CreateConnection();
        using var transaction = connection.BeginTransaction();
        // Publishing the ambient connection makes every Open call inside the action reuse it.
        // Clearing the identity map and OnlineTouched starts tracking fresh for this run.
        _atomicConnection = connection;
        _atomicTransaction = transaction;
        _insertedIdentities.Clear();
        OnlineTouched.Clear();
        try
        {
            action();
            // CommitAtomic runs before the local commit and inside the try block, so if it throws,
            // the local transaction is rolled back as well.
            if (!OnlineApplying) Online?.CommitAtomic();
            transaction.Commit();
            if (!OnlineApplying) Online?.AfterAtomicCommit();
        }
        catch
        {
            // Rollback undoes all SQL writes. The snapshot then replaces Data so that in-memory
            // settings and module lists match the database again.
            transaction.Rollback();
            Data = snapshot;
            // Resets identities assigned inside the rolled-back transaction. For example, a new
            // record that received Id 42 returns to Id 0, so a retried SetRecords inserts it again
            // instead of updating row 42, which no longer exists.
            foreach (var inserted in _insertedIdentities) inserted.Key.Id = inserted.Value;
            // FailedAtomic runs on every failure, even while OnlineApplying is set, unlike the
            // other coordinator hooks.
            Online?.FailedAtomic();
            throw;
        }
        finally
        {
            // Clears the ambient state on every exit path, so later Open calls create their own
            // connections and OnlineNeedsAtomic becomes true again when online.
            _atomicConnection = null;
            _atomicTransaction = null;
            _insertedIdentities.Clear();
            OnlineTouched.Clear();
        }
        }
    }

    /// <summary>
    /// Only records about to be inserted (Id 0) inside an atomic run are tracked. TryAdd keeps the
    /// first entry when the same object is saved twice in one run.
    /// </summary>
    private void RememberInsertedIdentity(DataRecord record)
    {
        if (_atomicConnection is not null && record.Id == 0)
            _insertedIdentities.TryAdd(record, 0);
    }

    /// <summary>
    /// Holds the gate for the whole operation, so no other thread can lease a connection between
    /// the operation's calls. Unlike RunAtomic, it opens no transaction and takes no snapshot.
    /// </summary>
    public void RunExclusive(Action operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_operationGate)
        {
            operation();
        }
    }

    /// <summary>
    /// Adds every file under each existing attachment folder, recursively, named by its path
    /// relative to the data directory with forward slashes (for example "Photos/class1/a.jpg").
    /// Reparse points are skipped during enumeration and rejected by AssertNoReparsePath. Because
    /// IgnoreInaccessible is false, an unreadable file aborts the backup.
    /// </summary>
    private void AddAttachmentBackupEntries(ZipArchive archive)
    {
        foreach (var folder in AttachmentBackupFolders)
        {
            var directory = Path.Combine(_dataDirectory, folder);
            if (!Directory.Exists(directory)) continue;
            AssertNoReparsePath(directory);
            foreach (var file in Directory.EnumerateFiles(
                         directory,
                         "*",
                         new EnumerationOptions
                         {
                             RecurseSubdirectories = true,
                             AttributesToSkip = FileAttributes.ReparsePoint,
                             IgnoreInaccessible = false
                         }))
            {
                AssertNoReparsePath(file);
                var entryName = Path.GetRelativePath(_dataDirectory, file).Replace('\\', '/');
                // Applies the same name rules that restore enforces, so any archive this method
                // writes passes validation on restore.
                ValidateBackupEntryName(entryName);
                archive.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
            }
        }
    }

    /// <summary>
    /// Restores in phases. It validates all entry names, extracts and checks the database, extracts
    /// attachments into a staging folder, rewrites stored attachment paths inside the staged
    /// database, copies any files it will overwrite, and only then swaps the live database and
    /// attachments before reloading. Must run under the gate and outside RunAtomic.
    /// </summary>
    private void RestoreBackupExclusive(string path)
    {
        // The database file is replaced on disk below, which cannot happen while a borrowed
        // transaction still holds it open.
        if (_atomicConnection is not null)
            throw new InvalidOperationException("لا يمكن استعادة ملفات قاعدة البيانات أثناء معاملة نشطة.");

        // Uses a unique staging folder under the data directory next to the final targets. The
        // finally block deletes it whether the restore succeeds or fails.
        var stagingDirectory = Path.Combine(_dataDirectory, ".restore-" + Guid.NewGuid().ToString("N"));
        var rollbackDirectory = Path.Combine(stagingDirectory, "rollback");
        // For each attachment, holds the staged file, its final location, and the rollback copy of
        // any existing file there (null when the target did not exist).
        var attachmentInstalls = new List<(string Temp, string Target, string? Backup)>();
        var databaseInstalled = false;
        // Lists only attachments that were actually moved into place, so the catch block reverts
        // exactly those and nothing else.
        var installedPaths = new List<(string Path, string? Backup)>();
        var databaseBackup = Path.Combine(rollbackDirectory, AppIdentity.DatabaseFileName);

        try
        {
            Directory.CreateDirectory(stagingDirectory);
            var restoredAttachments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var incomingDatabase = Path.Combine(stagingDirectory, "incoming.db");

            using (var archive = ZipFile.OpenRead(path))
            {
                // Names are compared after backslash normalization and without regard to case.
                // "Photos\a.jpg" and "Photos/A.jpg" therefore count as duplicates and the archive
                // is rejected.
                var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                ZipArchiveEntry? database = null;
                foreach (var entry in archive.Entries)
                {
                    var name = ValidateBackupEntryName(entry.FullName);
                    // The high 16 bits of a zip entry's external attributes carry the Unix file
                    // mode. File type 0xA000 under mask 0xF000 marks a symbolic link, which is
                    // refused.
                    if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                        throw new InvalidDataException("لا تُقبل الروابط الرمزية داخل النسخة الاحتياطية.");
                    if (!normalized.Add(name))
                        throw new InvalidDataException("النسخة الاحتياطية تحتوي مسارات مكررة.");
                    // Accepts the database under either the current file name or the older file
                    // name, but an archive that contains both is rejected.
                    if (name is AppIdentity.DatabaseFileName or "oecole-local.db")
                    {
                        if (database is not null)
                            throw new InvalidDataException("النسخة تحتوي أكثر من قاعدة بيانات.");
                        database = entry;
                    }
                }
                // Rejects an archive with no database entry before anything is extracted.
                if (database is null) throw new InvalidDataException("قاعدة بيانات النسخة الاحتياطية غير موجودة.");

                database.ExtractToFile(incomingDatabase, overwrite: false);
                // Checks integrity and schema before any attachment is extracted, so a bad
                // database fails early and cheaply.
                VerifyBackupDatabase(incomingDatabase);
                foreach (var entry in archive.Entries)
                {
                    var name = ValidateBackupEntryName(entry.FullName);
                    // Extracts only files inside the attachment folders. Directory entries, the
                    // database and metadata.txt are skipped here.
                    if (!AttachmentBackupFolders.Any(folder =>
                            name.StartsWith(folder + "/", StringComparison.Ordinal)) || name.EndsWith('/'))
                        continue;
                    // The staged copy mirrors the entry's relative path under incoming-files, so a
                    // later move only changes the root folder.
                    var incoming = Path.Combine(stagingDirectory, "incoming-files",
                        name.Replace('/', Path.DirectorySeparatorChar));
                    var target = Path.GetFullPath(Path.Combine(_dataDirectory,
                        name.Replace('/', Path.DirectorySeparatorChar)));
                    // Checks that the final target lies under the data directory and that no
                    // existing segment of its path is a reparse point, before anything is written.
                    AssertNoReparsePath(target);
                    Directory.CreateDirectory(Path.GetDirectoryName(incoming)!);
                    // The overwrite flag can stay false: names were already deduplicated and the
                    // staging folder is new.
                    entry.ExtractToFile(incoming, overwrite: false);
                    restoredAttachments.Add(name);
                    attachmentInstalls.Add((incoming, target, null));
                }
            }

            // Rewrites attachment paths stored in the staged database to point at the restored
            // files. It is verified again because that step wrote to it.
            RebaseRestoredAttachmentPaths(incomingDatabase, restoredAttachments);
            VerifyBackupDatabase(incomingDatabase);
            // Copies existing files that will be overwritten into rollback/attachments. Each copy
            // is named by the file's list index, so names never collide. Target folders are
            // created here so the move loop below cannot fail on a missing directory.
            Directory.CreateDirectory(rollbackDirectory);
            for (var index = 0; index < attachmentInstalls.Count; index++)
            {
                var install = attachmentInstalls[index];
                if (File.Exists(install.Target))
                {
                    var backup = Path.Combine(rollbackDirectory, "attachments", index.ToString(CultureInfo.InvariantCulture));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(install.Target, backup, overwrite: false);
                    attachmentInstalls[index] = install with { Backup = backup };
                }
                Directory.CreateDirectory(Path.GetDirectoryName(install.Target)!);
            }

            // Writes the current in-memory settings into the live database before the rollback
            // copy of that database is taken below.
            SaveSettings();
            // Folds the WAL into the main file so the copied rollback file holds every committed
            // change. This throws while the database is busy, before any file is replaced.
            CheckpointForFileReplacement();
            // Closes pooled connections so no open handle still refers to the file being replaced.
            SqliteConnection.ClearAllPools();
            File.Copy(_databaseFile, databaseBackup, overwrite: false);
            // databaseInstalled is set only after the move succeeds. From then on the catch block
            // knows the original must be copied back.
            File.Move(incomingDatabase, _databaseFile, overwrite: true);
            databaseInstalled = true;

            foreach (var install in attachmentInstalls)
            {
                File.Move(install.Temp, install.Target, overwrite: true);
                installedPaths.Add((install.Target, install.Backup));
            }

            // Loads settings from the restored database, fills in defaults and saves them. A
            // failure here also triggers the full rollback.
            Load();
        }
        catch
        {
            // Reverts attachments in reverse order: files that were new are deleted, and
            // overwritten ones are restored from their rollback copies.
            foreach (var installed in Enumerable.Reverse(installedPaths))
            {
                if (installed.Backup is null) File.Delete(installed.Path);
                else File.Copy(installed.Backup, installed.Path, overwrite: true);
            }
            if (databaseInstalled)
            {
                // Releases connections to the restored file, then deletes its -wal and -shm
                // companions. Those belong to the database being discarded and must not be paired
                // with the original copied back.
                SqliteConnection.ClearAllPools();
                foreach (var companion in new[] { "-wal", "-shm" })
                {
                    if (File.Exists(_databaseFile + companion)) File.Delete(_databaseFile + companion);
                }
                File.Copy(databaseBackup, _databaseFile, overwrite: true);
                Load();
            }
            throw;
        }
        finally
        {
            // Removes staged files and rollback copies after both success and failure.
            if (Directory.Exists(stagingDirectory)) Directory.Delete(stagingDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Normalizes backslashes to slashes and returns the name, or throws. Rejected: empty names,
    /// absolute names, names containing ':' or NUL, any "." or ".." segment, any empty segment such
    /// as "Photos//a.jpg", and anything outside the database names, metadata.txt and the three
    /// attachment folders. For example, "Photos/" and "Photos/x/a.jpg" pass, while "../db" and
    /// "notes.txt" throw.
    /// </summary>
    private static string ValidateBackupEntryName(string rawName)
    {
        var name = rawName.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('/') || name.Contains(':') ||
            name.Contains('\0') || name.Split('/').Any(part => part is "." or "..") ||
            name.TrimEnd('/').Split('/').Any(part => part.Length == 0))
            throw new InvalidDataException("مسار غير آمن داخل النسخة الاحتياطية.");
        if (name is AppIdentity.DatabaseFileName or "oecole-local.db" or "metadata.txt")
            return name;
        if (AttachmentBackupFolders.Any(folder => name == folder + "/" ||
                name.StartsWith(folder + "/", StringComparison.Ordinal)))
            return name;
        throw new InvalidDataException("النسخة تحتوي ملفاً خارج مجلدات البيانات المعتمدة.");
    }

    /// <summary>
    /// Throws unless the path lies strictly inside the data directory and neither that directory
    /// nor any existing segment between it and the path is a reparse point. Segments that do not
    /// exist yet are skipped, so targets still to be created pass. The data directory itself fails
    /// the prefix test, because the prefix includes a trailing separator.
    /// </summary>
    private void AssertNoReparsePath(string path)
    {
        var full = Path.GetFullPath(path);
        var dataRoot = Path.GetFullPath(_dataDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if ((File.GetAttributes(dataRoot) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("مجلد بيانات البرنامج لا يكون رابطاً رمزياً.");
        // Path case is ignored on Windows and respected elsewhere, following the usual file system
        // behavior of each platform.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!full.StartsWith(dataRoot + Path.DirectorySeparatorChar, comparison))
            throw new InvalidDataException("مسار المرفق خارج مجلد بيانات البرنامج.");

        var relative = Path.GetRelativePath(dataRoot, full);
        var current = dataRoot;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, segment);
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("مجلد المرفق يحتوي رابطاً رمزياً أو مسار إعادة توجيه.");
        }
    }

    /// <summary>
    /// Opens the file read-only without pooling, so the handle closes on dispose and the file can
    /// then be moved or deleted. Three checks must pass: integrity_check must return the single
    /// value "ok", all four program tables must exist (extra tables are allowed), and
    /// foreign_key_check must return no rows, since it yields one row per violating reference.
    /// </summary>
    private static void VerifyBackupDatabase(string file)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        if (!string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("قاعدة بيانات النسخة الاحتياطية تالفة.");
        command.CommandText = """
            SELECT COUNT(*) FROM sqlite_schema
            WHERE type='table' AND name IN ('settings','entity_records','entity_links','audit_log')
            """;
        var expectedTables = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (expectedTables != 4)
            throw new InvalidDataException("قاعدة النسخة لا تحمل مخطط البرنامج.");
        command.CommandText = "PRAGMA foreign_key_check";
        using var relationships = command.ExecuteReader();
        if (relationships.Read()) throw new InvalidDataException("علاقات النسخة الاحتياطية غير سليمة.");
    }

    /// <summary>
    /// Truncating checkpoint through a leased connection. The first result column is the busy flag:
    /// non-zero means readers or writers blocked a complete checkpoint, so file copy or replacement
    /// would be unsafe and the operation stops.
    /// </summary>
    private void CheckpointForFileReplacement()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
        using var reader = command.ExecuteReader();
        if (reader.Read() && reader.GetInt32(0) != 0)
            throw new InvalidOperationException("قاعدة البيانات مشغولة؛ أعد محاولة النسخ أو الاستعادة بعد إتمام العمليات.");
    }

    /// <summary>
    /// Edits the staged restore database in one transaction. Each entity_records row and each
    /// settings row whose key looks like a path field gets its value remapped to the local
    /// attachment location when the file was restored. Changes are collected while reading and
    /// written after the reader is disposed. A failure before Commit leaves the staged file
    /// unchanged, because the transaction rolls back on dispose.
    /// </summary>
    private void RebaseRestoredAttachmentPaths(string database, HashSet<string> attachmentNames)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = database,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var transaction = connection.BeginTransaction();
        var recordUpdates = new List<(long Id, Dictionary<string, string> Values)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT id,data_json FROM entity_records";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(1), JsonOptions)
                             ?? new Dictionary<string, string>();
                var changed = false;
                // ToArray takes the key list before values are assigned, so the dictionary is not
                // modified while it is being enumerated.
                foreach (var key in values.Keys.Where(IsAttachmentPathField).ToArray())
                {
                    var repaired = RestoredAttachmentPath(values[key], attachmentNames);
                    if (repaired is null) continue;
                    values[key] = repaired;
                    changed = true;
                }
                if (changed) recordUpdates.Add((reader.GetInt64(0), values));
            }
        }
        foreach (var update in recordUpdates)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE entity_records SET data_json=$json WHERE id=$id";
            command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(update.Values, JsonOptions));
            command.Parameters.AddWithValue("$id", update.Id);
            command.ExecuteNonQuery();
        }

        var settingUpdates = new List<(string Key, string Value)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT key,value FROM settings";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (!IsAttachmentPathField(reader.GetString(0))) continue;
                var repaired = RestoredAttachmentPath(reader.GetString(1), attachmentNames);
                if (repaired is not null) settingUpdates.Add((reader.GetString(0), repaired));
            }
        }
        foreach (var update in settingUpdates)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE settings SET value=$value WHERE key=$key";
            command.Parameters.AddWithValue("$value", update.Value);
            command.Parameters.AddWithValue("$key", update.Key);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Decides which keys hold file paths. Matches are exact "photo", "fingerprint", "attachment"
    /// and "file", plus any key ending in "Path" or "File" in any case. "schoolLogoPath" and
    /// "receiptFile" match, while "photosFolder" does not.
    /// </summary>
    private static bool IsAttachmentPathField(string key) =>
        key.Equals("photo", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("fingerprint", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("attachment", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("file", StringComparison.OrdinalIgnoreCase) ||
        key.EndsWith("Path", StringComparison.OrdinalIgnoreCase) ||
        key.EndsWith("File", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the new local path, or null when the value names no restored attachment. It takes
    /// the first folder marker found either at the start or after a slash. Example:
    /// "D:\old\Photos\s1.jpg" becomes "D:/old/Photos/s1.jpg"; "/Photos/" is found, the entry name
    /// becomes "Photos/s1.jpg", and if that file was restored the result is that name under the
    /// data directory. The marker is matched case-insensitively, but the entry name is rebuilt with
    /// the folder's canonical casing. ValidateBackupEntryName throws for a tail containing "..",
    /// which aborts the whole restore.
    /// </summary>
    private string? RestoredAttachmentPath(string value, HashSet<string> attachmentNames)
    {
        var relative = value.Replace('\\', '/');
        foreach (var folder in AttachmentBackupFolders)
        {
            var marker = folder + "/";
            var index = relative.StartsWith(marker, StringComparison.OrdinalIgnoreCase)
                ? 0
                : relative.IndexOf("/" + marker, StringComparison.OrdinalIgnoreCase) is var found && found >= 0
                    ? found + 1
                    : -1;
            if (index < 0) continue;
            var entryName = folder + "/" + relative[(index + marker.Length)..];
            ValidateBackupEntryName(entryName);
            if (!attachmentNames.Contains(entryName)) continue;
            var target = Path.Combine(_dataDirectory, entryName.Replace('/', Path.DirectorySeparatorChar));
            AssertNoReparsePath(target);
            return target;
        }
        return null;
    }

    public string DataDirectory => _dataDirectory;
    public string DatabaseFile => _databaseFile;

    /// <summary>
    /// Startup order matters. The data directory and database are prepared, the schema is created,
    /// and settings are loaded with defaults. Then the one-time JSON import runs, demo data is
    /// seeded atomically when requested, missing identifiers are repaired, and formation end dates
    /// are filled from sessions.
    /// </summary>
    public DataStore(string dataDirectory, bool seedDemo = false, bool importLegacyJson = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        _dataDirectory = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(_dataDirectory);
        _databaseFile = Path.Combine(_dataDirectory, AppIdentity.DatabaseFileName);
        var oldDatabase = Path.Combine(_dataDirectory, "oecole-local.db");
        // Copies the older database file only when the current one is absent. The older file is
        // left in place.
        if (!File.Exists(_databaseFile) && File.Exists(oldDatabase)) File.Copy(oldDatabase, _databaseFile);
        // Shared cache with pooling, so connections opened by successive leases are reused.
        // Restore and backup clear the pools before touching the file.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _databaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true,
            ForeignKeys = true
        }.ToString();
        InitializeDatabase();
        Load();
        if (importLegacyJson) ImportLegacyJsonOnce();
        if (seedDemo) RunAtomic(() => DemoDataSeeder.EnsureForEmptyDatabase(this));
        RepairMissingIdentifiers();
        FillMissingFormationEndDates();
    }

    /// <summary>
    /// Enters the gate and returns a lease whose Dispose exits it, so every lease must be disposed
    /// on the thread that opened it. Inside RunAtomic the lease borrows the ambient connection and
    /// transaction; otherwise it owns a new connection. If creating the connection fails, the gate
    /// is released before rethrowing.
    /// </summary>
    private StoreConnectionLease Open()
    {
        Monitor.Enter(_operationGate);
        try
        {
            return _atomicConnection is not null
                ? new StoreConnectionLease(this, _atomicConnection, ownsConnection: false, _atomicTransaction)
                : new StoreConnectionLease(this, CreateConnection(), ownsConnection: true, transaction: null);
        }
        catch
        {
            Monitor.Exit(_operationGate);
            throw;
        }
    }

    /// <summary>
    /// Wraps one connection for the duration of one gate hold. It disposes the connection only when
    /// it owns it, and always releases the gate exactly once.
    /// </summary>
    private sealed class StoreConnectionLease : IDisposable
    {
        private readonly DataStore _store;
        private readonly SqliteConnection _connection;
        private readonly bool _ownsConnection;
        private SqliteTransaction? _transaction;
        private bool _disposed;

        internal StoreConnectionLease(DataStore store, SqliteConnection connection,
            bool ownsConnection, SqliteTransaction? transaction)
        {
            _store = store;
            _connection = connection;
            _ownsConnection = ownsConnection;
            _transaction = transaction;
        }

        /// <summary>
        /// Attaches the current transaction to every command. Microsoft.Data.Sqlite requires a
        /// command to carry the connection's pending transaction, so commands inside RunAtomic join
        /// the ambient one without the caller setting it.
        /// </summary>
        internal SqliteCommand CreateCommand()
        {
            var command = _connection.CreateCommand();
            command.Transaction = _transaction;
            return command;
        }

        /// <summary>
        /// Inside RunAtomic this returns a non-owning wrapper, so callers' Commit and Dispose do
        /// nothing and the outermost RunAtomic decides the outcome. Otherwise it starts a
        /// transaction that later CreateCommand calls on this lease also attach.
        /// </summary>
        internal StoreTransactionLease BeginTransaction()
        {
            if (_transaction is not null) return new StoreTransactionLease(_transaction, owns: false);
            _transaction = _connection.BeginTransaction();
            return new StoreTransactionLease(_transaction, owns: true);
        }

        /// <summary>
        /// Idempotent. The gate is released in finally, so a failing connection dispose cannot
        /// leave the monitor held.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { if (_ownsConnection) _connection.Dispose(); }
            finally { Monitor.Exit(_store._operationGate); }
        }
    }

    /// <summary>
    /// Lets code written as "begin, commit" run both standalone and inside RunAtomic. Only an owned
    /// transaction is committed or disposed, and disposing an owned transaction that was never
    /// committed rolls it back.
    /// </summary>
    private sealed class StoreTransactionLease : IDisposable
    {
        private readonly SqliteTransaction _transaction;
        private readonly bool _ownsTransaction;

        internal StoreTransactionLease(SqliteTransaction transaction, bool owns)
        {
            _transaction = transaction;
            _ownsTransaction = owns;
        }

        internal void Commit()
        {
            if (_ownsTransaction) _transaction.Commit();
        }

        public void Dispose()
        {
            if (_ownsTransaction) _transaction.Dispose();
        }

        /// <summary>
        /// Lets callers assign the lease directly to SqliteCommand.Transaction.
        /// </summary>
        public static implicit operator SqliteTransaction(StoreTransactionLease lease) => lease._transaction;
    }

    /// <summary>
    /// Runs on every construction and is idempotent through IF NOT EXISTS. WAL mode is stored in
    /// the database file itself. Settings keys use NOCASE to match the case-insensitive lookups
    /// elsewhere. The UNIQUE triple on entity_links backs the upsert in AddRelation, and the
    /// cascading foreign keys remove links when records are deleted.
    /// </summary>
    private void InitializeDatabase()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
CREATE TABLE IF NOT EXISTS settings (
    key TEXT PRIMARY KEY COLLATE NOCASE,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS entity_records (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    module_key TEXT NOT NULL COLLATE NOCASE,
    code TEXT NOT NULL DEFAULT '',
    display_name TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL DEFAULT '',
    data_json TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_entity_records_module ON entity_records(module_key, id);
CREATE INDEX IF NOT EXISTS ix_entity_records_display ON entity_records(module_key, display_name);
CREATE TABLE IF NOT EXISTS entity_links (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    source_id INTEGER NOT NULL,
    target_id INTEGER NOT NULL,
    relation_type TEXT NOT NULL COLLATE NOCASE,
    relation_date TEXT NOT NULL,
    amount REAL NOT NULL DEFAULT 0,
    state TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT '',
    UNIQUE(source_id, target_id, relation_type),
    FOREIGN KEY(source_id) REFERENCES entity_records(id) ON DELETE CASCADE,
    FOREIGN KEY(target_id) REFERENCES entity_records(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_entity_links_source ON entity_links(source_id, relation_type);
CREATE INDEX IF NOT EXISTS ix_entity_links_target ON entity_links(target_id, relation_type);
CREATE TABLE IF NOT EXISTS audit_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    event_time TEXT NOT NULL,
    user_name TEXT NOT NULL,
    action TEXT NOT NULL,
    module_name TEXT NOT NULL,
    details TEXT NOT NULL
);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rebuilds Data from the settings table and then applies defaults with TryAdd, so stored
    /// values always win over defaults. It then runs the year and path normalizations and writes
    /// every setting back, so each Load persists any newly added defaults. Load itself reads no
    /// module records.
    /// </summary>
    public void Load()
    {
        Data = new AppData();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT key, value FROM settings";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            Data.Settings[reader.GetString(0)] = reader.GetString(1);
        Data.Settings.TryAdd("schoolName", "مدرسة الأمل");
        Data.Settings.TryAdd("financialYear", DateTime.Today.Year.ToString(CultureInfo.InvariantCulture));
        // Fills in academicYear when it is blank. A plain integer financial year Y becomes
        // "Y/Y+1", and any other value falls back to today's date inside ToAcademicYear.
        var academicYear = Data.Settings.GetValueOrDefault("academicYear", string.Empty);
        if (string.IsNullOrWhiteSpace(academicYear))
        {
            academicYear = ToAcademicYear(Data.Settings.GetValueOrDefault("financialYear", string.Empty));
            Data.Settings["academicYear"] = academicYear;
        }
        Data.Settings.TryAdd("yearMode", "السنة الدراسية");
        // In academic-year mode the financial year is forced to equal the academic year, whatever
        // was stored.
        if (Data.Settings["yearMode"].Equals("السنة الدراسية", StringComparison.OrdinalIgnoreCase))
            Data.Settings["financialYear"] = Data.Settings["academicYear"];
        Data.Settings.TryAdd("defaultUser", "admin");
        Data.Settings.TryAdd("defaultPassword", "admin");
        Data.Settings.TryAdd("language", "AR");
        Data.Settings.TryAdd("storageMode", "SQLite local only");
        Data.Settings.TryAdd("registrationFee", "500");
        Data.Settings.TryAdd("registrationDate", string.Empty);
        Data.Settings.TryAdd("allowDoubleRegistration", "false");
        Data.Settings.TryAdd("coherenceCheck", "true");
        Data.Settings.TryAdd("smsFooter", string.Empty);
        Data.Settings.TryAdd("photosFolder", Path.Combine(_dataDirectory, "Photos"));
        Data.Settings.TryAdd("allowEditPaidAmount", "false");
        Data.Settings.TryAdd("teacherPayMode", "الدفع الكامل");
        Data.Settings.TryAdd("teacherExemptMode", "على حساب المدرسة");
        Data.Settings.TryAdd("teacherAbsentMode", "خصم الغياب");
        Data.Settings.TryAdd("teacherDiscountMode", "تطبيق التخفيض");
        Data.Settings.TryAdd("pointingMode", "إدخال محلي/ملف");
        Data.Settings.TryAdd("libraryLoanDays", "15");
        Data.Settings.TryAdd("supportWin7", "false");
        // Defaults establishmentName to the school name, which is always present by this point
        // thanks to the TryAdd above.
        Data.Settings.TryAdd("establishmentName", Data.Settings["schoolName"]);
        Data.Settings.TryAdd("schoolLogoPath", string.Empty);
        Data.Settings.TryAdd("slogan", string.Empty);
        Data.Settings.TryAdd("address", string.Empty);
        Data.Settings.TryAdd("headerDisplay", "الشعار");
        Data.Settings.TryAdd("phone", string.Empty);
        Data.Settings.TryAdd("schoolStampPath", string.Empty);
        Data.Settings.TryAdd("reportFooterText", "الختم المعتمد");
        Data.Settings.TryAdd("reportPrinter", string.Empty);
        Data.Settings.TryAdd("reportPaper", "A4");
        Data.Settings.TryAdd("reportLeftMargin", "12");
        Data.Settings.TryAdd("reportRightMargin", "12");
        Data.Settings.TryAdd("reportTopMargin", "14");
        Data.Settings.TryAdd("reportBottomMargin", "16");
        Data.Settings.TryAdd("receiptWidth", "58");
        Data.Settings.TryAdd("receiptLeftMargin", "4");
        // One-time migration guarded by its marker key. Stored widths of 210, 80 or 112 reset to
        // 58 only on the first Load that lacks the marker. After that, a width the user chooses
        // later, even 80, is kept.
        if (!Data.Settings.ContainsKey("thermalReceiptWidthV1180"))
        {
            var oldWidth = Data.Settings.GetValueOrDefault("receiptWidth", "58");
            if (oldWidth is "210" or "80" or "112") Data.Settings["receiptWidth"] = "58";
            Data.Settings["thermalReceiptWidthV1180"] = "true";
        }
        Data.Settings.TryAdd("showYearOnBadge", "true");
        Data.Settings.TryAdd("printResolution", "300");
        Data.Settings.TryAdd("receiptPrinter", string.Empty);
        Data.Settings.TryAdd("barcodePrinter", string.Empty);
        Data.Settings.TryAdd("badgeStudentColor", "#FF087F8C");
        Data.Settings.TryAdd("badgeEmployeeColor", "#FFB33771");
        Data.Settings.TryAdd("studentCcpPayment", "false");
        Data.Settings.TryAdd("studentPaymentCashbox", "REG");
        Data.Settings.TryAdd("salesCashbox", "FIN");
        Data.Settings.TryAdd("expenseCashbox", "FIN");
        Data.Settings.TryAdd("salaryCashbox", "FIN");
        Data.Settings.TryAdd("smartSearchMode", "اختصار Enter");
        Data.Settings.TryAdd("theme", "فيروزي");
        Data.Settings.TryAdd("uiScale", "100");
        Data.Settings.TryAdd("autoBackupEnabled", "false");
        Data.Settings.TryAdd("autoBackupPath", Path.Combine(_dataDirectory, "Backups"));
        Data.Settings.TryAdd("autoBackupIntervalHours", "24");
        Data.Settings.TryAdd("lastAutoBackup", string.Empty);
        Data.Settings.TryAdd("networkMode", "مقطوع دائماً");
        // Remaps paths under the former default folder first, then forces both storage paths
        // inside the data directory, then persists the result.
        RebasePreviousDefaultPaths();
        KeepStoragePathsInDataDirectory();
        SaveSettings();
    }

    /// <summary>
    /// Gives every formation whose "end" is blank the latest parseable date among its sessions. A
    /// session belongs to a formation when its groupId or parentId equals the formation's Id, or
    /// its group equals the formation's title or name, ignoring case. FirstOrDefault yields
    /// default(DateTime) when nothing parses, and that formation is skipped. The module is
    /// rewritten only if at least one date was filled.
    /// </summary>
    private void FillMissingFormationEndDates()
    {
        var formations = GetRecords("formations");
        var sessions = GetRecords("sessions:formations");
        var changed = false;
        foreach (var formation in formations)
        {
            if (!string.IsNullOrWhiteSpace(formation["end"])) continue;
            var groupId = formation.Id.ToString(CultureInfo.InvariantCulture);
            var latest = sessions
                .Where(session => session["groupId"] == groupId ||
                                  session["parentId"] == groupId ||
                                  session["group"].Equals(formation["title"], StringComparison.OrdinalIgnoreCase) ||
                                  session["group"].Equals(formation["name"], StringComparison.OrdinalIgnoreCase))
                .Select(session => session["date"])
                .Where(value => DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _))
                .Select(value => DateTime.Parse(value, CultureInfo.InvariantCulture))
                .OrderByDescending(value => value)
                .FirstOrDefault();
            if (latest == default) continue;
            formation["end"] = latest.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            changed = true;
        }
        if (changed) SetRecords("formations", formations);
    }

    /// <summary>
    /// Values already containing '/' pass through unchanged, and an integer Y becomes "Y/Y+1".
    /// Otherwise the year is taken from today: a year starting in September counts, so October
    /// gives "current/current+1" and March gives "previous/current".
    /// </summary>
    private static string ToAcademicYear(string value)
    {
        if (value.Contains('/')) return value;
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var start))
            return $"{start}/{start + 1}";
        var today = DateTime.Today;
        var currentStart = today.Month >= 9 ? today.Year : today.Year - 1;
        return $"{currentStart}/{currentStart + 1}";
    }

    /// <summary>
    /// Resets photosFolder and autoBackupPath to the default Photos or Backups subfolder when they
    /// are blank, on a different drive root, or not strictly inside the data directory (compared
    /// without regard to case). The storageMode setting is overwritten on every call.
    /// </summary>
    private void KeepStoragePathsInDataDirectory()
    {
        foreach (var key in new[] { "photosFolder", "autoBackupPath" })
        {
            var value = Data.Settings.GetValueOrDefault(key, string.Empty);
            if (string.IsNullOrWhiteSpace(value))
            {
                Data.Settings[key] = Path.Combine(_dataDirectory, key == "photosFolder" ? "Photos" : "Backups");
                continue;
            }
            var full = Path.GetFullPath(value);
            var root = Path.GetPathRoot(full);
            var dataRoot = Path.GetPathRoot(_dataDirectory);
            if (!string.Equals(root, dataRoot, StringComparison.OrdinalIgnoreCase) ||
                !full.StartsWith(_dataDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                Data.Settings[key] = Path.Combine(_dataDirectory, key == "photosFolder" ? "Photos" : "Backups");
        }
        Data.Settings["storageMode"] = "SQLite محلي — مجلد التطبيق";
    }

    /// <summary>تبديل المسارات الافتراضية القديمة في AppData إلى مجلد البيانات.</summary>
    private void RebasePreviousDefaultPaths()
    {
        // Paths under the former default folder in local application data keep their relative tail
        // and move under the data directory. For example, "<old root>\Photos\x" becomes "<data
        // dir>\Photos\x". Other paths are left for KeepStoragePathsInDataDirectory to judge.
        var previousRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "oEcoleDesktop");
        foreach (var key in new[] { "photosFolder", "autoBackupPath" })
        {
            if (!Data.Settings.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)) continue;
            var oldPrefix = previousRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!value.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            Data.Settings[key] = Path.Combine(_dataDirectory, value[oldPrefix.Length..]);
        }
    }

    /// <summary>
    /// Imports data.json at most once. The marker is written whether the import succeeded, failed
    /// or found nothing to import, so a failed import is never retried. Each legacy module replaces
    /// that module's records through SetRecords, and legacy settings overwrite current ones.
    /// </summary>
    private void ImportLegacyJsonOnce()
    {
        var file = Path.Combine(_dataDirectory, "data.json");
        if (!File.Exists(file) || Data.Settings.ContainsKey("legacyImported")) return;
        try
        {
            var legacy = JsonSerializer.Deserialize<AppData>(File.ReadAllText(file), JsonOptions);
            if (legacy is not null)
            {
                foreach (var setting in legacy.Settings) Data.Settings[setting.Key] = setting.Value;
                foreach (var module in legacy.Modules)
                {
                    var records = module.Value.Select(values => new DataRecord
                    {
                        Values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)
                    }).ToList();
                    SetRecords(module.Key, records);
                }
            }
        }
        catch
        {
            // ملف قديم تالف: لا نمنع بدء البرنامج. قاعدة SQLite تصبح الآن مصدر البيانات الدائم.
        }
        Data.Settings["legacyImported"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        SaveSettings();
    }

    /// <summary>
    /// Returns new record objects on every call, ordered newest id first, each with a
    /// case-insensitive copy of its values. Editing them changes nothing until they are passed back
    /// to SetRecords. A row whose JSON deserializes to null yields an empty record.
    /// </summary>
    public ObservableCollection<DataRecord> GetRecords(string moduleKey)
    {
        var result = new ObservableCollection<DataRecord>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, data_json FROM entity_records WHERE module_key=$module ORDER BY id DESC";
        command.Parameters.AddWithValue("$module", moduleKey);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(1), JsonOptions)
                         ?? new Dictionary<string, string>();
            result.Add(new DataRecord
            {
                Id = reader.GetInt64(0),
                Values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)
            });
        }
        return result;
    }

    /// <summary>
    /// Collects the module keys and disposes that lease before calling GetRecords. A module is
    /// rewritten only when EnsureIdentifiers returns true for its records.
    /// </summary>
    private void RepairMissingIdentifiers()
    {
        var modules = new List<string>();
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT DISTINCT module_key FROM entity_records";
            using var reader = command.ExecuteReader();
            while (reader.Read()) modules.Add(reader.GetString(0));
        }
        foreach (var module in modules)
        {
            var records = GetRecords(module);
            if (!RecordIdentifierService.EnsureIdentifiers(records, module)) continue;
            SetRecords(module, records);
        }
    }

    public DataRecord? GetRecord(long id)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT data_json FROM entity_records WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        // ExecuteScalar yields null when no row matches, and data_json is declared NOT NULL, so a
        // found row always gives a string.
        if (command.ExecuteScalar() is not string json) return null;
        return new DataRecord
        {
            Id = id,
            Values = new Dictionary<string, string>(
                JsonSerializer.Deserialize<Dictionary<string, string>>(json, JsonOptions) ?? new(),
                StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Makes the given list the complete content of the module. Listed records are updated, or
    /// inserted when Id is 0, and every other row of the module is deleted, cascading to its links.
    /// Example: stored ids 5, 6 and 7, with a list holding record 5 and a new record, updates 5,
    /// inserts the new one (its Id is set from last_insert_rowid), and deletes 6 and 7. An empty
    /// list empties the module.
    /// </summary>
    public void SetRecords(string moduleKey, IEnumerable<DataRecord> records)
    {
        // The input is materialized once, so the online re-entry and the write below see the same
        // records and a lazy sequence is not enumerated twice.
        var kept = records.ToList();
        if (OnlineNeedsAtomic)
        {
            RunAtomic(() => SetRecords(moduleKey, kept));
            return;
        }
        OnlinePrimitive("set-records", new { moduleKey, records = kept });
        // Collects the record objects written during an online atomic run, by reference, for the
        // coordinator. RunAtomic clears the set at start and end.
        if (Online is not null && !OnlineApplying)
            foreach (var item in kept) OnlineTouched.Add(item);
        RecordIdentifierService.EnsureIdentifiers(kept, moduleKey);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var ids = new HashSet<long>();
        foreach (var record in kept)
        {
            RememberInsertedIdentity(record);
            var json = JsonSerializer.Serialize(record.Values, JsonOptions);
            // Denormalized columns take the first non-blank value among the listed keys, which
            // keeps the indexed display_name usable without parsing JSON.
            var code = First(record, "code", "number", "barcode", "username");
            var title = First(record, "name", "student", "title", "person", "displayName", "message", "code");
            var status = First(record, "status", "state", "active", "presence");
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            if (record.Id == 0)
            {
                command.CommandText = """
INSERT INTO entity_records(module_key, code, display_name, status, data_json, created_at, updated_at)
VALUES($module,$code,$display,$status,$json,$now,$now);
SELECT last_insert_rowid();
""";
            }
            else
            {
                // An update also rewrites module_key, so a record whose id belongs to another
                // module moves to this one. SELECT $id returns the same id, so both branches
                // assign record.Id the same way.
                command.CommandText = """
UPDATE entity_records
SET module_key=$module, code=$code, display_name=$display, status=$status, data_json=$json, updated_at=$now
WHERE id=$id;
SELECT $id;
""";
                command.Parameters.AddWithValue("$id", record.Id);
            }
            command.Parameters.AddWithValue("$module", moduleKey);
            command.Parameters.AddWithValue("$code", code);
            command.Parameters.AddWithValue("$display", title);
            command.Parameters.AddWithValue("$status", status);
            command.Parameters.AddWithValue("$json", json);
            command.Parameters.AddWithValue("$now", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            record.Id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            ids.Add(record.Id);
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // With no kept ids the module is cleared outright. Otherwise each kept id gets its own
            // parameter; for ids {5, 8} the text ends in "NOT IN ($p0,$p1)".
            if (ids.Count == 0)
            {
                command.CommandText = "DELETE FROM entity_records WHERE module_key=$module";
            }
            else
            {
                var placeholders = ids.Select((_, index) => $"$p{index}").ToArray();
                command.CommandText = "DELETE FROM entity_records WHERE module_key=$module AND id NOT IN (" +
                                      string.Join(',', placeholders) + ")";
                var index = 0;
                foreach (var id in ids) command.Parameters.AddWithValue($"$p{index++}", id);
            }
            command.Parameters.AddWithValue("$module", moduleKey);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        // Updates the in-memory copy only after the commit. Inside RunAtomic that commit is the
        // borrowed no-op, and a later rollback restores Data from the snapshot.
        Data.Modules[moduleKey] = kept.Select(record =>
            new Dictionary<string, string>(record.Values, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// The primitive is reported before the id check, so a call with a non-positive id is still
    /// recorded online but writes nothing locally. An existing link with the same source, target
    /// and type is updated in place with a fresh date, amount, state and notes.
    /// </summary>
    public void AddRelation(long sourceId, long targetId, string relationType, decimal amount = 0, string state = "", string notes = "")
    {
        if (OnlineNeedsAtomic) { RunAtomic(() => AddRelation(sourceId, targetId, relationType, amount, state, notes)); return; }
        OnlinePrimitive("add-relation", new { sourceId, targetId, relationType, amount, state, notes });
        if (sourceId <= 0 || targetId <= 0) return;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO entity_links(source_id,target_id,relation_type,relation_date,amount,state,notes)
VALUES($source,$target,$type,$date,$amount,$state,$notes)
ON CONFLICT(source_id,target_id,relation_type) DO UPDATE SET
    relation_date=excluded.relation_date, amount=excluded.amount,
    state=excluded.state, notes=excluded.notes;
""";
        command.Parameters.AddWithValue("$source", sourceId);
        command.Parameters.AddWithValue("$target", targetId);
        command.Parameters.AddWithValue("$type", relationType);
        command.Parameters.AddWithValue("$date", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$amount", amount);
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$notes", notes);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deleting a link that does not exist is a silent no-op.
    /// </summary>
    public void RemoveRelation(long sourceId, long targetId, string relationType)
    {
        if (OnlineNeedsAtomic) { RunAtomic(() => RemoveRelation(sourceId, targetId, relationType)); return; }
        OnlinePrimitive("remove-relation", new { sourceId, targetId, relationType });
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM entity_links WHERE source_id=$source AND target_id=$target AND relation_type=$type";
        command.Parameters.AddWithValue("$source", sourceId);
        command.Parameters.AddWithValue("$target", targetId);
        command.Parameters.AddWithValue("$type", relationType);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes links in both directions for one record. Non-positive ids are reported online but
    /// skipped locally.
    /// </summary>
    public void RemoveRelationsFor(long recordId)
    {
        if (OnlineNeedsAtomic) { RunAtomic(() => RemoveRelationsFor(recordId)); return; }
        OnlinePrimitive("remove-relations", new { recordId });
        if (recordId <= 0) return;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM entity_links WHERE source_id=$id OR target_id=$id";
        command.Parameters.AddWithValue("$id", recordId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Outgoing mode follows links from the record and returns their targets, while incoming mode
    /// returns their sources. Only records in targetModule are returned, newest id first.
    /// </summary>
    public ObservableCollection<DataRecord> GetRelated(long recordId, string relationType, string targetModule, bool outgoing = true)
    {
        var result = new ObservableCollection<DataRecord>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = outgoing
            ? """
SELECT r.id,r.data_json FROM entity_links l
JOIN entity_records r ON r.id=l.target_id
WHERE l.source_id=$id AND l.relation_type=$type AND r.module_key=$module ORDER BY r.id DESC
"""
            : """
SELECT r.id,r.data_json FROM entity_links l
JOIN entity_records r ON r.id=l.source_id
WHERE l.target_id=$id AND l.relation_type=$type AND r.module_key=$module ORDER BY r.id DESC
""";
        command.Parameters.AddWithValue("$id", recordId);
        command.Parameters.AddWithValue("$type", relationType);
        command.Parameters.AddWithValue("$module", targetModule);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(new DataRecord
            {
                Id = reader.GetInt64(0),
                Values = new Dictionary<string, string>(
                    JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(1), JsonOptions) ?? new(),
                    StringComparer.OrdinalIgnoreCase)
            });
        return result;
    }

    /// <summary>
    /// Local login only; online mode throws. The configured default user is checked first against
    /// the stored default password. Otherwise a user record must match the trimmed name without
    /// regard to case, pass password verification, not have active set to the Arabic no-value or
    /// "false", and not carry the blocked marker in its status.
    /// </summary>
    public bool ValidateLogin(string username, string password)
    {
        if (Online is not null)
            throw new InvalidOperationException("الدخول إلى المدرسة يتطلب مصادقة الخادم.");
        var normalized = username.Trim();
        if (string.Equals(normalized, Data.Settings["defaultUser"], StringComparison.OrdinalIgnoreCase) &&
            AndroidClient.MobilePassword.Verify(password, Data.Settings["defaultPassword"])) return true;
        return GetRecords("users").Any(user =>
            string.Equals(user["username"], normalized, StringComparison.OrdinalIgnoreCase) &&
            AndroidClient.MobilePassword.Verify(password, user["password"]) &&
            !user["active"].Equals("لا", StringComparison.OrdinalIgnoreCase) &&
            !user["active"].Equals("false", StringComparison.OrdinalIgnoreCase) &&
            !user["status"].Contains("محظور", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns module keys the user may open. Online, they come from the server principal;
    /// administrators get every catalog module. Otherwise a module counts when the permission keys
    /// contain its key, its permission module key P, or any key starting "P:". The analysis module
    /// also counts for any "analysis:" key.
    /// </summary>
    public HashSet<string> PermissionsFor(string username)
    {
        if (Online is not null)
            return new HashSet<string>(Online.Principal?.ModulePermissions ?? [], StringComparer.OrdinalIgnoreCase);
        if (IsAdministrator(username))
            return new HashSet<string>(ModuleCatalog.All.Select(module => module.Key), StringComparer.OrdinalIgnoreCase);
        var keys = PermissionKeysFor(username);
        return new HashSet<string>(
            ModuleCatalog.All.Where(module =>
            {
                var prefix = PermissionCatalog.ModuleKey(module.Key);
                return keys.Contains(module.Key) || keys.Contains(prefix) ||
                       keys.Any(key => key.StartsWith(prefix + ":", StringComparison.OrdinalIgnoreCase)) ||
                       (module.Key == "analysis" &&
                        keys.Any(key => key.StartsWith("analysis:", StringComparison.OrdinalIgnoreCase)));
            }).Select(module => module.Key),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Online, only the signed-in principal with IsAdmin and the same trimmed name qualifies.
    /// Offline, the configured default user always qualifies, as does any user record whose
    /// normalized role is one of the three administrator values.
    /// </summary>
    public bool IsAdministrator(string username)
    {
        if (Online is not null)
            return Online.Principal is { IsAdmin: true } principal &&
                principal.UserName.Equals(username.Trim(), StringComparison.OrdinalIgnoreCase);
        // Builds the full user list on each check, so this and every method that calls it reads
        // the users module from the database every time.
        return string.Equals(username.Trim(), Data.Settings["defaultUser"], StringComparison.OrdinalIgnoreCase) ||
               GetRecords("users").Any(user =>
               {
                   var matches = user["username"].Equals(username.Trim(), StringComparison.OrdinalIgnoreCase);
                   if (!matches) return false;
                   var role = PermissionCatalog.Normalize(user["role"]);
                   return role is "admin" or "administrator" or "مديرعام";
               });
    }

    public string UserDisplayName(string username)
    {
        // Online, the principal's name is returned for any username argument.
        if (Online?.Principal is { } principal) return principal.DisplayName;
        if (IsAdministrator(username)) return "المدير العام";
        return GetRecords("users").FirstOrDefault(record =>
            string.Equals(record["username"], username.Trim(), StringComparison.OrdinalIgnoreCase))
            ?["displayName"] ?? username.Trim();
    }


    /// <summary>
    /// Administrators get an empty set, because callers grant them everything through
    /// IsAdministrator instead. For other users the result is the union of several sources:
    /// permissionTree lines; each comma-separated permission plus its module key; "report-N"
    /// entries turned into analysis keys; extra permissions prefixed "extra:"; and the tree and
    /// permissions of the department matched by name or code.
    /// </summary>
    public HashSet<string> PermissionKeysFor(string username)
    {
        if (Online is not null)
            return new HashSet<string>(Online.Principal?.PermissionKeys ?? [], StringComparer.OrdinalIgnoreCase);
        if (IsAdministrator(username)) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var user = GetRecords("users").FirstOrDefault(record =>
            string.Equals(record["username"], username.Trim(), StringComparison.OrdinalIgnoreCase));
        var result = new HashSet<string>((user?["permissionTree"] ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        foreach (var key in (user?["permissions"] ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            result.Add(key);
            result.Add(PermissionCatalog.ModuleKey(key));
        }
        foreach (var key in (user?["analysisPermissions"] ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The prefix "report-" is seven characters. "report-12" adds AnalysisKey(12), while
            // "report-x" fails to parse and is ignored.
            if (key.StartsWith("report-", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(key[7..], out var reportId))
                result.Add(PermissionCatalog.AnalysisKey(reportId));
        }
        foreach (var key in (user?["extraPermissions"] ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            result.Add("extra:" + key);
        if (user is not null && !string.IsNullOrWhiteSpace(user["department"]))
        {
            var department = GetRecords("departments").FirstOrDefault(record =>
                string.Equals(record["name"], user["department"], StringComparison.OrdinalIgnoreCase) ||
                string.Equals(record["code"], user["department"], StringComparison.OrdinalIgnoreCase));
            if (department is not null)
            {
                result.UnionWith(department["permissionTree"]
                    .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                foreach (var key in department["permissions"]
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    result.Add(key);
                    result.Add(PermissionCatalog.ModuleKey(key));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Writes the event twice in one transaction: to audit_log and as a record of the 'audit'
    /// module. The online primitive carries action, module and details but not the user name. The
    /// audit record bypasses SetRecords, so Data.Modules is not updated here.
    /// </summary>
    public void AppendAudit(string user, string action, string module, string details)
    {
        if (OnlineNeedsAtomic) { RunAtomic(() => AppendAudit(user, action, module, details)); return; }
        OnlinePrimitive("audit", new { action, module, details });
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO audit_log(event_time,user_name,action,module_name,details) VALUES($time,$user,$action,$module,$details)";
            command.Parameters.AddWithValue("$time", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$user", user);
            command.Parameters.AddWithValue("$action", action);
            command.Parameters.AddWithValue("$module", module);
            command.Parameters.AddWithValue("$details", details);
            command.ExecuteNonQuery();
        }
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["time"] = DateTime.Now.ToString("HH:mm:ss"),
            ["user"] = user,
            ["action"] = action,
            ["module"] = module,
            ["details"] = details
        };
        using var recordCommand = connection.CreateCommand();
        recordCommand.Transaction = transaction;
        recordCommand.CommandText = """
INSERT INTO entity_records(module_key,code,display_name,status,data_json,created_at,updated_at)
VALUES('audit','',$action,'',$json,$now,$now)
""";
        recordCommand.Parameters.AddWithValue("$action", action);
        recordCommand.Parameters.AddWithValue("$json", JsonSerializer.Serialize(values, JsonOptions));
        recordCommand.Parameters.AddWithValue("$now", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
        recordCommand.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Online, the current settings are copied and re-applied inside RunAtomic. The recursive Save
    /// there sees OnlineNeedsAtomic as false, because the ambient connection is set, and takes the
    /// plain path.
    /// </summary>
    public void Save()
    {
        if (OnlineNeedsAtomic)
        {
            var settings = new Dictionary<string, string>(Data.Settings, StringComparer.OrdinalIgnoreCase);
            RunAtomic(() =>
            {
                foreach (var setting in settings) Data.Settings[setting.Key] = setting.Value;
                Save();
            });
            return;
        }
        OnlinePrimitive("save-settings", new { });
        SaveSettings();
    }

    /// <summary>
    /// Upserts every in-memory setting in one transaction. Keys missing from Data.Settings are
    /// never deleted from the table.
    /// </summary>
    private void SaveSettings()
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var setting in Data.Settings)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO settings(key,value) VALUES($key,$value)
ON CONFLICT(key) DO UPDATE SET value=excluded.value
""";
            command.Parameters.AddWithValue("$key", setting.Key);
            command.Parameters.AddWithValue("$value", setting.Value);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public void CreateBackup(string path)
    {
        // Takes the gate for the whole backup. The monitor is reentrant, so callers already
        // holding it on this thread, such as code inside RunExclusive, can call this directly.
        lock (_operationGate) CreateBackupExclusive(path);
    }

    /// <summary>
    /// Refuses to run inside RunAtomic, then persists settings and checkpoints so the database file
    /// alone holds all committed data. The archive is built in a uniquely named temporary file
    /// beside the destination and moved over it only once complete. The finally block deletes the
    /// temporary file when the move did not happen.
    /// </summary>
    private void CreateBackupExclusive(string path)
    {
        if (_atomicConnection is not null)
            throw new InvalidOperationException("أنشئ النسخة الاحتياطية قبل بدء المعاملة.");
        SaveSettings();
        CheckpointForFileReplacement();
        SqliteConnection.ClearAllPools();
        var destination = Path.GetFullPath(path);
        var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                // The database is always stored under the current file name, so a restore or
                // archive read finds it by that name.
                archive.CreateEntryFromFile(_databaseFile, AppIdentity.DatabaseFileName, CompressionLevel.Optimal);
                AddAttachmentBackupEntries(archive);
                var metadata = archive.CreateEntry("metadata.txt", CompressionLevel.Optimal);
                using var writer = new StreamWriter(metadata.Open());
                writer.WriteLine("BraveVio SQLite local backup");
                writer.WriteLine("Version=" + AppIdentity.DisplayVersion);
                writer.WriteLine($"Created={DateTime.Now:O}");
                writer.WriteLine("NetworkDependencies=None");
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal string AcademicYearsDirectory => Path.Combine(_dataDirectory, "AcademicYears");

    /// <summary>
    /// Writes a timestamped backup into AcademicYears and returns its path. Characters other than
    /// letters, digits, '-' and '_' become '_', so a year "A/B" yields a file name starting "A_B_".
    /// </summary>
    internal string ArchiveCurrentAcademicYear()
    {
        Directory.CreateDirectory(AcademicYearsDirectory);
        var year = Data.Settings.GetValueOrDefault("academicYear", Data.Settings.GetValueOrDefault("financialYear", DateTime.Today.Year.ToString(CultureInfo.InvariantCulture)));
        var safeYear = string.Concat(year.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_'));
        var destination = Path.Combine(AcademicYearsDirectory, $"{safeYear}_{DateTime.Now:yyyyMMdd_HHmmss}.rsbackup");
        CreateBackup(destination);
        return destination;
    }

    internal IReadOnlyList<string> AcademicYearArchives()
    {
        if (!Directory.Exists(AcademicYearsDirectory)) return [];
        // Newest archive first, by last write time.
        return Directory.EnumerateFiles(AcademicYearsDirectory, "*.rsbackup")
            .OrderByDescending(path => File.GetLastWriteTimeUtc(path)).ToList();
    }

    /// <summary>
    /// Archives first, so the current data is saved before anything is deleted. It then empties
    /// without a second backup, switches both year settings to the new value, and marks the data as
    /// empty.
    /// </summary>
    internal string StartNewAcademicYear(string newYear)
    {
        var archive = ArchiveCurrentAcademicYear();
        EmptySchoolData(createBackup: false);
        var normalized = newYear.Trim();
        Data.Settings["academicYear"] = normalized;
        Data.Settings["financialYear"] = normalized;
        Data.Settings["yearMode"] = "السنة الدراسية";
        Data.Settings["schoolDataMode"] = "empty";
        Data.Settings["schoolYearLastStarted"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        SaveSettings();
        return archive;
    }

    /// <summary>
    /// Extracts the archived database (current or older name) to a temporary file in the data
    /// directory and reads one module newest id first. It pools nothing and clears pools before
    /// deleting, so the temporary file is released and removed even when reading throws.
    /// </summary>
    internal IReadOnlyList<DataRecord> ReadRecordsFromArchive(string archivePath, string moduleKey)
    {
        if (!File.Exists(archivePath)) throw new FileNotFoundException("أرشيف السنة غير موجود.", archivePath);
        var temporary = Path.Combine(_dataDirectory, $"academic-read-{Guid.NewGuid():N}.db");
        try
        {
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                var entry = archive.GetEntry(AppIdentity.DatabaseFileName) ?? archive.GetEntry("oecole-local.db")
                    ?? throw new InvalidDataException("أرشيف السنة غير صالح.");
                entry.ExtractToFile(temporary, overwrite: true);
            }
            var result = new List<DataRecord>();
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = temporary,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT id, data_json FROM entity_records WHERE module_key=$module ORDER BY id DESC";
            command.Parameters.AddWithValue("$module", moduleKey);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add(new DataRecord
                {
                    Id = reader.GetInt64(0),
                    Values = new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(1), JsonOptions) ?? new(), StringComparer.OrdinalIgnoreCase)
                });
            return result;
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Appends archived records to the module and returns how many were added. An empty id list
    /// means every archived record. A record is skipped when its code, or its number when the code
    /// is blank, already exists among current codes and numbers or among records imported earlier
    /// in this call. Records with neither are always added. Existing records stay in the list
    /// passed to SetRecords, so none are deleted.
    /// </summary>
    internal int ImportRecordsFromArchive(string archivePath, string moduleKey, IEnumerable<long> sourceIds)
    {
        var requested = sourceIds.ToHashSet();
        var incoming = ReadRecordsFromArchive(archivePath, moduleKey)
            .Where(record => requested.Count == 0 || requested.Contains(record.Id)).ToList();
        if (incoming.Count == 0) return 0;
        var current = GetRecords(moduleKey).ToList();
        var identifiers = current.Select(record => record["code"])
            .Concat(current.Select(record => record["number"]))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var year = Data.Settings.GetValueOrDefault("academicYear", Data.Settings.GetValueOrDefault("financialYear", ""));
        var inserted = 0;
        foreach (var record in incoming)
        {
            var code = record["code"];
            if (string.IsNullOrWhiteSpace(code)) code = record["number"];
            if (!string.IsNullOrWhiteSpace(code) && !identifiers.Add(code)) continue;
            // Id 0 makes SetRecords insert a new row instead of updating a local row that happens
            // to share the archived id.
            var copy = new DataRecord { Values = new Dictionary<string, string>(record.Values, StringComparer.OrdinalIgnoreCase), Id = 0 };
            if (!string.IsNullOrWhiteSpace(year)) copy["schoolYear"] = year;
            copy["importedFromAcademicYear"] = Path.GetFileNameWithoutExtension(archivePath);
            current.Add(copy);
            inserted++;
        }
        if (inserted > 0) SetRecords(moduleKey, current);
        return inserted;
    }

    public void RestoreBackup(string path)
    {
        // Runs the restore while holding the gate, so no lease can touch the database while its
        // file is swapped.
        lock (_operationGate) RestoreBackupExclusive(path);
    }

    /// <summary>
    /// Deletes all records, links and audit entries while keeping settings and the default user.
    /// The optional backup file name is stamped to the millisecond. The online re-entry passes
    /// false so the backup is not taken twice.
    /// </summary>
    internal string EmptySchoolData(bool createBackup = true)
    {
        var backupDirectory = Path.Combine(_dataDirectory, "Backups");
        Directory.CreateDirectory(backupDirectory);
        var backupPath = Path.Combine(backupDirectory,
            $"MIVABEX_BEFORE_EMPTY_{DateTime.Now:yyyy_MM_dd_HH_mm_ss_fff}.rsbackup");
        if (createBackup) CreateBackup(backupPath);
        // Online the emptying is the store's own writes, which reach the server as one transaction.
        if (OnlineNeedsAtomic) { RunAtomic(() => EmptySchoolData(false)); return backupPath; }

        var defaultUsername = Data.Settings.GetValueOrDefault("defaultUser", "admin");
        // Copies the default user's records without their ids, so they are reinserted with new ids
        // after the deletion below.
        var users = GetRecords("users")
            .Where(user => user["username"].Equals(defaultUsername, StringComparison.OrdinalIgnoreCase))
            .Select(user => new DataRecord
            {
                Values = new Dictionary<string, string>(user.Values, StringComparer.OrdinalIgnoreCase)
            })
            .ToList();
        if (users.Count == 0)
            users.Add(new DataRecord
            {
                Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["code"] = "USR-ADMIN",
                    ["username"] = defaultUsername,
                    ["password"] = Data.Settings.GetValueOrDefault("defaultPassword", "admin"),
                    ["displayName"] = "المدير العام",
                    ["role"] = "مدير عام",
                    ["active"] = "نعم",
                    ["status"] = "نشط",
                    ["note"] = "الحساب الأصلي — محفوظ بعد تفريغ البرنامج"
                }
            });

        // Online, deletions go through RemoveRelationsFor and SetRecords, so each one is reported
        // to the coordinator. Only modules present in Data.Modules are emptied on this path.
        if (Online is not null)
            foreach (var module in Data.Modules.Keys.ToList())
            {
                foreach (var record in GetRecords(module)) RemoveRelationsFor(record.Id);
                SetRecords(module, []);
            }
        else
        using (var connection = Open())
        using (var transaction = connection.BeginTransaction())
        {
            // Offline, direct deletes clear links, records and the audit log in one transaction.
            // Settings are untouched.
            foreach (var statement in new[]
                     {
                         "DELETE FROM entity_links",
                         "DELETE FROM entity_records",
                         "DELETE FROM audit_log"
                     })
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = statement;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        // Reinserts the preserved or newly built default user, then clears the in-memory modules
        // and records the emptied state in settings.
        SetRecords("users", users);
        Data.Modules.Clear();
        Data.Settings["demoDataSuppressed"] = "true";
        Data.Settings["schoolDataMode"] = "empty";
        Data.Settings["demoDataVersion"] = "0";
        Data.Settings["schoolDataLastEmptied"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        Save();
        return backupPath;
    }

    /// <summary>
    /// Returns the first non-blank value in key order, or an empty string. With "code" blank and
    /// "number" set to "N-7", the code column gets "N-7".
    /// </summary>
    private static string First(DataRecord record, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = record[key];
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return string.Empty;
    }

    public OnlineCoordinator? Online { get; private set; }
    /// <summary>
    /// Builds the new coordinator before disposing the old one, so a failing constructor leaves the
    /// previous coordinator in place. It also drops the stored default password from memory and
    /// from the database.
    /// </summary>
    public OnlineCoordinator EnableOnline(string baseUrl)
    {
        var online = new OnlineCoordinator(this, baseUrl);
        Online?.Dispose();
        SanitizeOnlineCredentials();
        return Online = online;
    }

    /// <summary>
    /// Same as EnableOnline, but the coordinator is given a supplied HTTP handler.
    /// </summary>
    internal OnlineCoordinator EnableOnlineForTests(string baseUrl, HttpMessageHandler handler)
    {
        var online = new OnlineCoordinator(this, baseUrl, handler);
        Online?.Dispose();
        SanitizeOnlineCredentials();
        return Online = online;
    }

    private void SanitizeOnlineCredentials()
    {
        Data.Settings.Remove("defaultPassword");
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM settings WHERE key='defaultPassword'";
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Set only by InstallOnlineState. While true, coordinator hooks other than FailedAtomic are
    /// skipped and no primitives are recorded, so writing server state does not generate calls to
    /// the coordinator.
    /// </summary>
    internal bool OnlineApplying;
    internal readonly HashSet<DataRecord> OnlineTouched = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// True only when online, not installing server state, and not already inside RunAtomic.
    /// Mutating methods use it to re-enter themselves exactly once through RunAtomic.
    /// </summary>
    internal bool OnlineNeedsAtomic => Online is not null && !OnlineApplying && _atomicConnection is null;
    /// <summary>
    /// Returns the coordinator's call scope, or a shared no-op scope when offline.
    /// </summary>
    internal IDisposable BeginOnlineCall(string service, string method, object? arguments) =>
        Online?.BeginCall(service, method, arguments) ?? EmptyScope.Instance;
    internal void OnlinePrimitive(string kind, object? arguments)
    {
        if (!OnlineApplying) Online?.Record(kind, arguments);
    }

    private sealed class EmptyScope : IDisposable { public static readonly EmptyScope Instance = new(); public void Dispose(){} }

    /// <summary>
    /// Replaces all local content with the given state in one RunAtomic. It clears every table,
    /// inserts records and links with their ids, inserts settings, resets the AUTOINCREMENT
    /// counter, and rebuilds Data. A failure rolls back the database and restores Data from the
    /// snapshot. OnlineApplying is reset in finally in every case.
    /// </summary>
    internal void InstallOnlineState(OnlineState state)
    {
        OnlineApplying = true;
        try
        {
            RunAtomic(() =>
            {
                using (var connection = Open())
                {
                    using (var clear = connection.CreateCommand())
                    {
                        // Commands here set no Transaction explicitly. The lease attaches the
                        // ambient RunAtomic transaction to each one.
                        clear.CommandText = "DELETE FROM entity_links; DELETE FROM entity_records; DELETE FROM settings; DELETE FROM audit_log;";
                        clear.ExecuteNonQuery();
                    }
                    // Records are inserted with their ids and before the links, so the foreign
                    // keys on entity_links find both ends.
                    foreach (var module in state.Modules)
                        foreach (var record in module.Value)
                        {
                            using var command = connection.CreateCommand();
                            command.CommandText = "INSERT INTO entity_records(id,module_key,code,display_name,status,data_json,created_at,updated_at) VALUES($id,$module,$code,$name,$status,$json,$now,$now)";
                            command.Parameters.AddWithValue("$id", record.Id);
                            command.Parameters.AddWithValue("$module", module.Key);
                            command.Parameters.AddWithValue("$code", First(record, "code", "number", "barcode", "username"));
                            command.Parameters.AddWithValue("$name", First(record, "name", "student", "title", "person", "displayName", "message", "code"));
                            command.Parameters.AddWithValue("$status", First(record, "status", "state", "active", "presence"));
                            command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(record.Values, JsonOptions));
                            command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
                            command.ExecuteNonQuery();
                        }
                    foreach (var link in state.Links)
                    {
                        using var command = connection.CreateCommand();
                        command.CommandText = "INSERT INTO entity_links(id,source_id,target_id,relation_type,relation_date,amount,state,notes) VALUES($id,$source,$target,$type,$date,$amount,$state,$notes)";
                        command.Parameters.AddWithValue("$id", link.Id);
                        command.Parameters.AddWithValue("$source", link.SourceId);
                        command.Parameters.AddWithValue("$target", link.TargetId);
                        command.Parameters.AddWithValue("$type", link.RelationType);
                        command.Parameters.AddWithValue("$date", link.Date.ToString("O"));
                        command.Parameters.AddWithValue("$amount", link.Amount);
                        command.Parameters.AddWithValue("$state", link.State);
                        command.Parameters.AddWithValue("$notes", link.Notes);
                        command.ExecuteNonQuery();
                    }
                    foreach (var setting in state.Settings)
                    {
                        using var command = connection.CreateCommand();
                        command.CommandText = "INSERT INTO settings(key,value) VALUES($key,$value)";
                        command.Parameters.AddWithValue("$key", setting.Key);
                        command.Parameters.AddWithValue("$value", setting.Value);
                        command.ExecuteNonQuery();
                    }
                    using (var identity = connection.CreateCommand())
                    {
                        // Sets the entity_records sequence to the larger of IdentityFloor and the
                        // highest installed id. With a floor of 100 and a top id of 250, the next
                        // local insert gets 251; with no records, DefaultIfEmpty makes the id part
                        // 0.
                        identity.CommandText = "DELETE FROM sqlite_sequence WHERE name='entity_records'; INSERT INTO sqlite_sequence(name,seq) VALUES('entity_records',$floor);";
                        identity.Parameters.AddWithValue("$floor", Math.Max(state.IdentityFloor, state.Modules.Values.SelectMany(r => r).DefaultIfEmpty().Max(r => r?.Id ?? 0)));
                        identity.ExecuteNonQuery();
                    }
                    // Data is rebuilt from the installed state with case-insensitive copies of
                    // settings and record values, matching what Load and SetRecords produce.
                    Data = new AppData { Settings = new Dictionary<string, string>(state.Settings, StringComparer.OrdinalIgnoreCase), Modules = state.Modules.ToDictionary(p => p.Key, p => p.Value.Select(r => new Dictionary<string,string>(r.Values, StringComparer.OrdinalIgnoreCase)).ToList(), StringComparer.OrdinalIgnoreCase) };
                }
            });
        }
        finally { OnlineApplying = false; }
    }
}
