/*
 * Tests the launch service, the store's defaults and its save-and-load round trip, and keyword
 * classification, each inside its own temporary folder.
 */
using DenDesk.Core;
using DenDesk.Windows;

namespace DenDesk.Tests;

public sealed class LauncherTests : TemporaryFolderTest
{
    [Fact]
    public void TryLaunch_StartsTargetAndRefusesEmptyOne()
    {
        var marker = Path.Combine(Root, "launched");
        // A shell script that creates the marker file, so a successful start shows up on disk;
        // this needs a Unix host.
        var script = CreateFile("start.sh", $"#!/bin/sh\ntouch '{marker}'\n");
        // The execute bit is set so the script can be started directly.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var launch = new LaunchService();

        Assert.True(launch.TryLaunch(script, out var error), error);
        // A whitespace-only path is refused with the message checked below.
        Assert.False(launch.TryLaunch(" ", out var emptyError));

        Assert.Equal("Путь не задан.", emptyError);
        // The started process runs on its own, so the test polls up to 100 times at 50 ms, about
        // five seconds, for the marker.
        for (var wait = 0; wait < 100 && !File.Exists(marker); wait++) Thread.Sleep(50);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public void ConfigurationStore_StartsWithEmptyCategoriesAndLoadsWhatWasSaved()
    {
        // The folder does not exist yet, so Save has to create it.
        var store = new ConfigurationStore(Path.Combine(Root, "DenDesk", "settings.json"));
        var configuration = store.Load();
        // With no file yet, Load returns the five default ids in the classifier's order.
        Assert.Equal(["browsers", "games", "work", "media", "other"], configuration.Categories.Select(c => c.Id));
        Assert.All(configuration.Categories, c => Assert.Empty(c.Items));

        var item = new LaunchItem { Name = "Браузер", Target = @"C:\Chrome.lnk" };
        configuration.Categories[0].HotKey = "Ctrl+Alt+B";
        configuration.Categories[0].Items.Add(item);
        configuration.ShortcutBackups.Add(new ShortcutBackupRecord { ItemId = item.Id, OriginalPath = "desktop", BackupPath = "backup" });
        store.Save(configuration);
        var loaded = store.Load();

        Assert.Equal("Ctrl+Alt+B", loaded.Categories[0].HotKey);
        var loadedItem = Assert.Single(loaded.Categories[0].Items);
        // The id must survive the round trip, because the backup record's ItemId refers to it.
        Assert.Equal((item.Id, item.Name, item.Target), (loadedItem.Id, loadedItem.Name, loadedItem.Target));
        Assert.Equal(item.Id, Assert.Single(loaded.ShortcutBackups).ItemId);
    }

    [Fact]
    public void CategoryFor_MatchesKeywordsWithoutCaseAndFallsBackToOther()
    {
        // "EXCEL" matches the keyword Excel without regard to case, which picks work.
        Assert.Equal("work", ShortcutClassifier.CategoryFor("microsoft EXCEL 2016"));
        Assert.Equal("other", ShortcutClassifier.CategoryFor("Калькулятор"));
    }
}
