/*
 * Moves desktop shortcuts into a backup folder and moves them back on request.
 * BackupIfDesktopShortcut acts only on existing .lnk or .url files lying directly in a desktop
 * folder, picks a free name in the backup folder and returns a record of both paths. Restore uses
 * such a record to move the file back, picking a new name if the original spot is taken. Both
 * moves go through MoveVerified, and IO, access and unsupported-path failures come back as an
 * Error string instead of an exception.
 */
using DenDesk.Core;

namespace DenDesk.Windows;

/// <summary>
/// ActivePath is where the shortcut now lives: the backup path after a move, the original path when
/// nothing moved.
/// </summary>
public sealed record ShortcutBackupResult(bool IsDesktopShortcut, bool Moved, string ActivePath, ShortcutBackupRecord? Record, string? Error);
public sealed record ShortcutRestoreResult(bool Restored, string? RestoredPath, string? Error);

public sealed class ShortcutBackupService
{
    private static readonly string[] ShortcutExtensions = [".lnk", ".url"];
    private readonly string _backupDirectory;
    private readonly string[] _desktopDirectories;

    /// <summary>
    /// Without arguments the backup folder is a fixed path under local application data, and the
    /// desktop folders are the user and common desktops.
    /// </summary>
    public ShortcutBackupService(string? backupDirectory = null, IEnumerable<string>? desktopDirectories = null)
    {
        _backupDirectory = backupDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelreLin", "DenDesk", "ShortcutBackup");
        _desktopDirectories = desktopDirectories?.ToArray() ?? [
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)];
    }

    public ShortcutBackupResult BackupIfDesktopShortcut(string path, string itemId)
    {
        if (!IsDesktopShortcut(path)) return new ShortcutBackupResult(false, false, path, null, null);
        try
        {
            Directory.CreateDirectory(_backupDirectory);
            var destination = GetAvailablePath(_backupDirectory, Path.GetFileName(path));
            MoveVerified(path, destination);
            var record = new ShortcutBackupRecord { ItemId = itemId, OriginalPath = Path.GetFullPath(path), BackupPath = destination };
            return new ShortcutBackupResult(true, true, destination, record, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new ShortcutBackupResult(true, false, path, null, exception.Message);
        }
    }

    public ShortcutRestoreResult Restore(ShortcutBackupRecord record)
    {
        try
        {
            if (!File.Exists(record.BackupPath)) return new ShortcutRestoreResult(false, null, "Резервная копия ярлыка не найдена.");
            var originalDirectory = Path.GetDirectoryName(record.OriginalPath);
            if (string.IsNullOrWhiteSpace(originalDirectory)) return new ShortcutRestoreResult(false, null, "Исходная папка рабочего стола не определена.");
            Directory.CreateDirectory(originalDirectory);
            // An existing file at the original path is never overwritten; the restored file gets a
            // numbered name with the restore suffix instead.
            var destination = File.Exists(record.OriginalPath)
                ? GetAvailablePath(originalDirectory, Path.GetFileName(record.OriginalPath), "восстановлено")
                : record.OriginalPath;
            MoveVerified(record.BackupPath, destination);
            return new ShortcutRestoreResult(true, destination, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new ShortcutRestoreResult(false, null, exception.Message);
        }
    }

    public bool IsDesktopShortcut(string path)
    {
        if (!File.Exists(path) || !ShortcutExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) return false;
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(parent)) return false;
        // Only the direct parent is compared, so shortcuts in desktop subfolders do not count.
        // Trailing separators are trimmed and case is ignored, so "C:\Users\A\Desktop\" matches
        // the parent of "C:\Users\A\Desktop\App.lnk"; blank entries are skipped.
        return _desktopDirectories.Where(d => !string.IsNullOrWhiteSpace(d)).Any(
            d => string.Equals(Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar), parent.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));
    }

    private static void MoveVerified(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new IOException("Папка назначения не определена."));
        // The temporary name sits next to the destination and carries a new GUID, so it cannot
        // clash with an existing file.
        var temporaryDestination = destination + ".moving-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Shell links are tiny; this extra step is much cheaper than leaving
            // the only shortcut in a half-transferred state if power/disk fails.
            File.Copy(source, temporaryDestination, overwrite: false);
            if (new FileInfo(source).Length != new FileInfo(temporaryDestination).Length) throw new IOException("Проверка резервной копии ярлыка не пройдена.");
            // Neither the copy nor the rename overwrites, so a file that appeared at the
            // destination meanwhile makes the move fail instead of being replaced.
            File.Move(temporaryDestination, destination, overwrite: false);
            try { File.Delete(source); }
            catch
            {
                // If the source cannot be deleted, the new copy is removed so the shortcut stays
                // in one place only, and the error is rethrown.
                File.Delete(destination);
                throw;
            }
        }
        finally
        {
            // Removes the temporary copy left behind when the copy, the length check or the rename
            // failed.
            if (File.Exists(temporaryDestination)) File.Delete(temporaryDestination);
        }
    }

    /// <summary>
    /// Returns the plain name if free, otherwise tries "stem (suffix N).ext" for N from 2 to 9999,
    /// then falls back to a GUID name. Example: with App.lnk and "App (&lt;suffix&gt; 2).lnk"
    /// present, the result is "App (&lt;suffix&gt; 3).lnk".
    /// </summary>
    private static string GetAvailablePath(string directory, string fileName, string suffix = "копия")
    {
        var candidate = Path.Combine(directory, fileName);
        if (!File.Exists(candidate)) return candidate;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var number = 2; number < 10000; number++)
        {
            candidate = Path.Combine(directory, $"{stem} ({suffix} {number}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(directory, $"{stem} ({Guid.NewGuid():N}){extension}");
    }
}
