/*
 * Imports dropped files and folders into a category as launch items, and has ShortcutBackupService
 * move any desktop shortcut into its backup folder, recording each move in
 * configuration.ShortcutBackups. ImportPaths routes each path into one of three branches: a
 * shortcut whose original path already has a backup record, a path already used as some item's
 * target, or a new item. Each branch changes the configuration and category in place and returns a
 * result carrying the previous backup and target.
 */
using System.IO;
using DenDesk.Core;

namespace DenDesk.Windows;

/// <summary>
/// Keeps drag-and-drop imports stable when DEN DESK moves a desktop shortcut
/// into its backup folder and stores that backup path as the item target.
/// </summary>
public sealed record ShortcutImportResult(
    CategoryConfiguration Category,
    LaunchItem Item,
    ShortcutBackupRecord? Backup,
    string? Warning,
    bool ItemWasAdded = true,
    ShortcutBackupRecord? PreviousBackup = null,
    string? PreviousTarget = null,
    bool Changed = true);

public sealed class ShortcutImportService
{
    private ShortcutBackupService shortcutBackup;

    public ShortcutImportService(ShortcutBackupService shortcutBackup)
    {
        this.shortcutBackup = shortcutBackup;
    }

    public List<ShortcutImportResult> ImportPaths(AppConfiguration configuration, CategoryConfiguration category, IEnumerable<string> paths)
    {
        var results = new List<ShortcutImportResult>();
        // Paths that no longer exist are skipped without a result, so the returned list can be
        // shorter than the input.
        foreach (var path in paths.Where(p => File.Exists(p) || Directory.Exists(p)))
        {
            var desktopPath = Path.GetFullPath(path);
            // Rebuilt for each path so that items added by earlier paths in the same call are also
            // matched.
            var allItems = configuration.Categories.SelectMany(c => c.Items).ToList();
            var previousBackup = configuration.ShortcutBackups.FirstOrDefault(b => PathsEqual(b.OriginalPath, desktopPath));
            // A known original path that is again a desktop shortcut means a new copy was dropped;
            // the branch reuses the item id from the old record.
            if (previousBackup is not null && shortcutBackup.IsDesktopShortcut(desktopPath))
            {
                var linkedItem = allItems.FirstOrDefault(i => i.Id == previousBackup.ItemId);
                var itemWasAdded = linkedItem is null;
                if (linkedItem is null)
                {
                    // When the linked item is gone, it is recreated under the old id, pointing at
                    // the old backup path until the new move succeeds.
                    linkedItem = new LaunchItem
                    {
                        Id = previousBackup.ItemId,
                        Name = Path.GetFileNameWithoutExtension(desktopPath),
                        Target = previousBackup.BackupPath
                    };
                }
                if (itemWasAdded)
                {
                    category.Items.Add(linkedItem);
                }

                var previousTarget = linkedItem.Target;
                var backup = shortcutBackup.BackupIfDesktopShortcut(desktopPath, linkedItem.Id);
                if (backup.Moved && backup.Record is not null)
                {
                    // The old record is swapped for the new one, so this branch keeps one record
                    // for the original path.
                    configuration.ShortcutBackups.Remove(previousBackup);
                    configuration.ShortcutBackups.Add(backup.Record);
                    linkedItem.Target = backup.ActivePath;
                    results.Add(new ShortcutImportResult(category, linkedItem, backup.Record, null, itemWasAdded, previousBackup, previousTarget, true));
                }
                else
                {
                    // A recreated item is taken out again on failure, so the category is left as
                    // it was; the result reports ItemWasAdded and Changed as false.
                    if (itemWasAdded)
                    {
                        category.Items.Remove(linkedItem);
                    }
                    results.Add(new ShortcutImportResult(category, linkedItem, null, backup.Error ?? "Ярлык уже есть в DEN DESK, но его новую копию не удалось убрать с рабочего стола.", false, null, previousTarget, false));
                }
                continue;
            }
            // A path that is already some item's target gets no duplicate item, whatever category
            // holds it.
            var existingItem = allItems.FirstOrDefault(i => PathsEqual(i.Target, desktopPath));
            if (existingItem is not null)
            {
                var existingBackup = shortcutBackup.BackupIfDesktopShortcut(desktopPath, existingItem.Id);
                if (existingBackup.Moved && existingBackup.Record is not null)
                {
                    var previousTarget = existingItem.Target;
                    existingItem.Target = existingBackup.ActivePath;
                    configuration.ShortcutBackups.Add(existingBackup.Record);
                    // Reports the category that really holds the item, which may differ from the
                    // drop target category.
                    var existingCategory = configuration.Categories.First(c => c.Items.Contains(existingItem));
                    results.Add(new ShortcutImportResult(existingCategory, existingItem, existingBackup.Record, null, false, null, previousTarget, true));
                }
                else if (existingBackup.IsDesktopShortcut)
                {
                    results.Add(new ShortcutImportResult(category, existingItem, null, existingBackup.Error ?? "Ярлык не удалось убрать с рабочего стола.", false, null, existingItem.Target, false));
                }
                // A matching path that is neither moved nor a desktop shortcut adds no result.
                continue;
            }
            // Trailing separator is removed so a dropped folder is named after itself instead of
            // getting an empty name; a folder keeps its whole name, dots included.
            var name = Directory.Exists(desktopPath) ? Path.GetFileName(desktopPath.TrimEnd(Path.DirectorySeparatorChar)) : Path.GetFileNameWithoutExtension(desktopPath);
            var item = new LaunchItem { Name = name, Target = desktopPath };
            category.Items.Add(item);

            var backupForNewItem = shortcutBackup.BackupIfDesktopShortcut(desktopPath, item.Id);
            if (backupForNewItem.Moved && backupForNewItem.Record is not null)
            {
                item.Target = backupForNewItem.ActivePath;
                configuration.ShortcutBackups.Add(backupForNewItem.Record);
            }
            // The defaults leave ItemWasAdded and Changed true; Warning is the backup error, which
            // is null when nothing failed.
            results.Add(new ShortcutImportResult(category, item, backupForNewItem.Record, backupForNewItem.Error));
        }
        return results;
    }

    /// <summary>
    /// Blank paths never match. Both paths are normalized and compared without case, so
    /// "C:\Apps\..\Apps\Tool.lnk" equals "c:\apps\tool.lnk". If normalization throws one of the
    /// listed exceptions, the raw strings are compared instead.
    /// </summary>
    private static bool PathsEqual(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }
        try
        {
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }
}
