/*
 * Exercises shortcut import, backup and restore against a Desktop folder inside the temp root,
 * plus the desktop scanner with HOME redirected. Each test gets a backup service bound to that
 * desktop and a default configuration loaded from a path with no file, and imports into the
 * browsers category.
 */
using DenDesk.Core;
using DenDesk.Windows;

namespace DenDesk.Tests;

public sealed class ShortcutTests : TemporaryFolderTest
{
    private readonly string _desktop;
    private readonly string _backup;
    private readonly ShortcutBackupService _shortcutBackup;
    private readonly AppConfiguration _configuration;

    public ShortcutTests()
    {
        _desktop = Directory.CreateDirectory(Path.Combine(Root, "Desktop")).FullName;
        _backup = Path.Combine(Root, "Backup");
        // The backup folder is not created here; the service is given this one folder as the
        // desktop.
        _shortcutBackup = new ShortcutBackupService(_backup, [_desktop]);
        // No settings file exists, so this yields the five empty default categories.
        _configuration = new ConfigurationStore(Path.Combine(Root, "settings.json")).Load();
    }

    /// <summary>
    /// Looked up on each use because tests clear and inspect its Items.
    /// </summary>
    private CategoryConfiguration Browsers => _configuration.Categories.First(c => c.Id == "browsers");

    /// <summary>
    /// A new import service on each call, sharing the one backup service and configuration.
    /// </summary>
    private List<ShortcutImportResult> Import(params string[] paths) =>
        new ShortcutImportService(_shortcutBackup).ImportPaths(_configuration, Browsers, paths);

    [Fact]
    public void ImportPaths_MovesDesktopShortcutIntoBackupAndTargetsIt()
    {
        var shortcut = CreateFile("Desktop/Firefox.lnk");

        var result = Assert.Single(Import(shortcut));

        var item = Assert.Single(Browsers.Items);
        Assert.Equal("Firefox", item.Name);
        // The target is the backup copy, because the desktop file is gone after the move.
        Assert.Equal(Path.Combine(_backup, "Firefox.lnk"), item.Target);
        Assert.False(File.Exists(shortcut));
        Assert.True(File.Exists(item.Target));
        var record = Assert.Single(_configuration.ShortcutBackups);
        // The record ties the item id to the old desktop path and to the backup path.
        Assert.Equal((item.Id, shortcut, item.Target), (record.ItemId, record.OriginalPath, record.BackupPath));
        Assert.True(result.Changed);
        Assert.Null(result.Warning);
    }

    [Fact]
    public void ImportPaths_LeavesPathsOutsideDesktopInPlaceAndSkipsMissingOnes()
    {
        var document = CreateFile("Documents/Report.lnk");
        var folder = Directory.CreateDirectory(Path.Combine(Root, "Desktop", "Projects")).FullName;

        // Three inputs: a file outside the desktop, a missing desktop file and a desktop folder
        // with a trailing separator; only two results come back because the missing file is
        // skipped.
        var results = Import(document, Path.Combine(_desktop, "Gone.lnk"), folder + Path.DirectorySeparatorChar);

        Assert.Equal(2, results.Count);
        // Separators are trimmed before comparing because the folder was passed with one; the
        // folder's own name becomes the item name.
        Assert.Equal([(document, "Report"), (folder, "Projects")], Browsers.Items.Select(i => (i.Target.TrimEnd(Path.DirectorySeparatorChar), i.Name)));
        Assert.True(File.Exists(document));
        // Nothing outside the desktop is moved, so there are no backup records.
        Assert.Empty(_configuration.ShortcutBackups);
    }

    [Fact]
    public void ImportPaths_RelinksShortcutThatReappearsOnDesktopAfterItsItemWasDeleted()
    {
        var shortcut = CreateFile("Desktop/Opera.url");
        var first = Assert.Single(Import(shortcut));
        // Only the item is removed and its backup record stays, as with the window's delete
        // action.
        Browsers.Items.Clear();
        CreateFile("Desktop/Opera.url");

        // The same path is imported again; the earlier record's item id is reused, and because
        // Opera.url is still taken in the backup folder, the copy gets a new name.
        var second = Assert.Single(Import(shortcut));

        var item = Assert.Single(Browsers.Items);
        Assert.Equal(first.Item.Id, item.Id);
        // The second copy gets the suffix " (копия 2)" before its extension.
        Assert.Equal(Path.Combine(_backup, "Opera (копия 2).url"), item.Target);
        Assert.Equal(item.Target, Assert.Single(_configuration.ShortcutBackups).BackupPath);
        // PreviousBackup is the same record object that the first import returned.
        Assert.Same(first.Backup, second.PreviousBackup);
        Assert.True(second.ItemWasAdded);
        Assert.False(File.Exists(shortcut));
    }

    [Fact]
    public void Restore_MovesBackupBackAndTakesFreeNameWhenOriginalIsTaken()
    {
        var shortcut = CreateFile("Desktop/Brave.lnk");
        // Two backups of the same desktop name, for item ids 1 and 2.
        var first = _shortcutBackup.BackupIfDesktopShortcut(shortcut, "1").Record!;
        var second = _shortcutBackup.BackupIfDesktopShortcut(CreateFile("Desktop/Brave.lnk"), "2").Record!;

        var restored = _shortcutBackup.Restore(first);
        // The first restore puts Brave.lnk back, so the second finds the name taken and gets the "
        // (восстановлено 2)" suffix.
        var renamed = _shortcutBackup.Restore(second);

        Assert.Equal((true, shortcut), (restored.Restored, restored.RestoredPath));
        Assert.Equal((true, Path.Combine(_desktop, "Brave (восстановлено 2).lnk")), (renamed.Restored, renamed.RestoredPath));
        Assert.Empty(Directory.GetFiles(_backup));
        // Restoring an already restored record fails; the backup folder is empty by now.
        Assert.False(_shortcutBackup.Restore(first).Restored);
    }

    [Fact]
    public void Scan_SortsTopLevelDesktopFilesIntoCategories()
    {
        // Of these five files, the expectation below leaves out notes.txt and the nested
        // Office/Excel.lnk.
        CreateFile("Desktop/Google Chrome.lnk");
        CreateFile("Desktop/steam.url");
        CreateFile("Desktop/Калькулятор.exe");
        CreateFile("Desktop/notes.txt");
        CreateFile("Desktop/Office/Excel.lnk");
        var home = Environment.GetEnvironmentVariable("HOME");
        // The scanner is expected to find Root/Desktop once HOME points at Root; the finally block
        // restores the old value.
        Environment.SetEnvironmentVariable("HOME", Root);
        try
        {
            // Sorted by name, so the order of the scan does not matter.
            var found = new DesktopShortcutScanner().Scan().Select(f => (f.Category, f.Item.Name, f.Item.Target)).OrderBy(f => f.Name);

            // Names lose their extension, and lowercase "steam" still lands in games.
            Assert.Equal([
                ("browsers", "Google Chrome", Path.Combine(_desktop, "Google Chrome.lnk")),
                ("games", "steam", Path.Combine(_desktop, "steam.url")),
                ("other", "Калькулятор", Path.Combine(_desktop, "Калькулятор.exe"))], found);
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }
}
