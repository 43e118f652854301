/*
 * Turns the loaded configuration into one group box per category, each holding its item rows, a
 * hotkey box and a drop target, and remembers each box by category id so that a hotkey can scroll
 * to it. Dropping files, scanning, deleting and restoring all edit the one in-memory configuration
 * and then pass through SaveAndShow, which writes it and rebuilds every group from scratch.
 * Assigning a hotkey saves the gesture without a redraw. Hotkeys are bound to the window handle,
 * so they are registered once the source is initialized and released on closing, while
 * desktop-presence events show or hide the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using DenDesk.Core;

namespace DenDesk.Windows;

/// <summary>
/// Shows the categories with their items and joins the launcher's services to them; every change
/// is saved through the store and the categories are drawn again.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ConfigurationStore _store = new();
    private readonly ShortcutBackupService _shortcutBackup = new();
    private readonly ShortcutImportService _import;
    private readonly LaunchService _launch = new();
    private readonly ShellIconService _icons = new();
    private readonly DesktopShortcutScanner _scanner = new();
    private readonly DesktopPresenceService _presence = new();
    /// <summary>
    /// Maps each category id to its group box; ShowCategories refills it so a hotkey can bring the
    /// right group into view.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _categoryViews = new();
    /// <summary>
    /// The single configuration object that every handler edits in place and then saves whole.
    /// </summary>
    private readonly AppConfiguration _configuration;
    /// <summary>
    /// Null until the window source is initialized, because registration needs a handle;
    /// ApplyHotKey replaces it with a new instance.
    /// </summary>
    private HotKeyService? _hotKeys;

    public MainWindow()
    {
        InitializeComponent();
        // Created in the constructor because a field initializer cannot refer to the
        // _shortcutBackup instance field.
        _import = new ShortcutImportService(_shortcutBackup);
        // Loaded before ShowCategories reads it; with no saved file this gives the five empty
        // default categories.
        _configuration = _store.Load();
        ShowCategories();
        // The handle is zero before SourceInitialized, so hotkey registration waits for this
        // event.
        SourceInitialized += (_, _) => RegisterHotKeys();
        // Started on the UI thread, whose message loop the WinEvent hook needs.
        Loaded += (_, _) =>
        {
            // True shows the window and false hides it; InvokeAsync queues the change instead of
            // running it inside the presence service's callback.
            _presence.DesktopActivityChanged += (_, isDesktop) => Dispatcher.InvokeAsync(() => { if (isDesktop) Show(); else Hide(); });
            _presence.Start();
        };
        // Disposed while the handle still exists, so the hotkeys are unregistered from it.
        Closing += (_, _) => { _hotKeys?.Dispose(); _presence.Dispose(); };
    }

    /// <summary>
    /// The Win32 handle of this window, which is zero until the source is initialized.
    /// </summary>
    private nint Handle => new WindowInteropHelper(this).Handle;

    private void RegisterHotKeys()
    {
        // A new service is made on each call; ApplyHotKey disposes the previous one before calling
        // here again.
        _hotKeys = new HotKeyService(Handle);
        _hotKeys.Triggered += (_, categoryId) =>
        {
            Show();
            Activate();
            // If the id has no drawn group, the window is still shown and activated.
            if (_categoryViews.TryGetValue(categoryId, out var view)) view.BringIntoView();
        };
        // Categories with a blank hotkey are skipped.
        foreach (var category in _configuration.Categories.Where(c => !string.IsNullOrWhiteSpace(c.HotKey)))
            _hotKeys.Register(category.Id, category.HotKey);
    }

    /// <summary>
    /// Checks the gesture, then tests it with the window's old registrations dropped, and saves it
    /// only if it is free. It then re-registers every stored hotkey, so the old bindings come back
    /// when the gesture is refused.
    /// </summary>
    private void ApplyHotKey(CategoryConfiguration category, string gesture)
    {
        // A rejected gesture returns before anything is disposed, so the current registrations
        // stay active.
        if (!HotKeyService.IsSupportedGesture(gesture)) { ShowMessage("Нужны Ctrl, Alt и клавиша, например Ctrl+Alt+D."); return; }
        // The window's own registrations are released first, so they do not count as taken.
        _hotKeys?.Dispose();
        if (HotKeyService.CanRegister(Handle, gesture))
        {
            // Saved without a redraw, since the text box already holds the gesture.
            category.HotKey = gesture;
            _store.Save(_configuration);
        }
        else ShowMessage("Это сочетание уже занято другой программой.");
        // Runs on success and on refusal alike, registering every stored hotkey, including one
        // just saved.
        RegisterHotKeys();
    }

    /// <summary>
    /// Discards all controls and rebuilds them from the configuration, so each handler captures the
    /// current category and item objects.
    /// </summary>
    private void ShowCategories()
    {
        // Both are cleared together, so the id map holds no view that has been removed.
        CategoriesPanel.Children.Clear();
        _categoryViews.Clear();
        foreach (var category in _configuration.Categories)
        {
            var items = new ListBox { MinHeight = 48 };
            foreach (var item in category.Items)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                // The icon is looked up from the item's target again on every redraw.
                row.Children.Add(new Image { Source = _icons.GetIcon(item.Target), Width = 32, Height = 32, Margin = new Thickness(0, 0, 8, 0) });
                row.Children.Add(new TextBlock { Text = item.Name, VerticalAlignment = VerticalAlignment.Center });
                // Each row's menu is built now, so whether it offers restore depends on the backup
                // records at draw time.
                var entry = new ListBoxItem { Content = row, ContextMenu = CreateItemMenu(category, item) };
                entry.MouseDoubleClick += (_, _) => Launch(item);
                items.Items.Add(entry);
            }
            var hotKey = new TextBox { Text = category.HotKey, Width = 120, Margin = new Thickness(8, 0, 4, 0) };
            var assign = new Button { Content = "Назначить", Padding = new Thickness(6, 0, 6, 0) };
            // The typed gesture is trimmed; an empty box still goes through the gesture check.
            assign.Click += (_, _) => ApplyHotKey(category, hotKey.Text.Trim());
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = category.Name, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            header.Children.Add(hotKey);
            header.Children.Add(assign);
            // AllowDrop makes the whole group a target for files dragged in.
            var view = new GroupBox { Header = header, Content = items, AllowDrop = true, Margin = new Thickness(0, 0, 0, 8) };
            view.Drop += (_, e) => ImportDropped(category, e);
            CategoriesPanel.Children.Add(view);
            // Indexer assignment, so a duplicate category id keeps the view drawn last.
            _categoryViews[category.Id] = view;
        }
    }

    /// <summary>
    /// Offers open location, delete and, only when a backup record carries this item's id, restore.
    /// </summary>
    private ContextMenu CreateItemMenu(CategoryConfiguration category, LaunchItem item)
    {
        var menu = new ContextMenu();
        AddMenuItem(menu, "Открыть расположение", () =>
        {
            if (!_launch.TryOpenLocation(item.Target, out var error)) ShowMessage(error);
        });
        // Found by item id, the link that each backup record keeps.
        var record = _configuration.ShortcutBackups.FirstOrDefault(b => b.ItemId == item.Id);
        if (record is not null) AddMenuItem(menu, "Вернуть ярлык на рабочий стол", () => RestoreShortcut(item, record));
        // The backup record stays, so a shortcut that reappears on the desktop is linked again.
        AddMenuItem(menu, "Удалить", () => { category.Items.Remove(item); SaveAndShow(); });
        return menu;
    }

    private static void AddMenuItem(ContextMenu menu, string header, Action action)
    {
        var menuItem = new MenuItem { Header = header };
        menuItem.Click += (_, _) => action();
        menu.Items.Add(menuItem);
    }

    /// <summary>
    /// Launch errors come back as text and are shown in a message box, not thrown.
    /// </summary>
    private void Launch(LaunchItem item)
    {
        if (!_launch.TryLaunch(item.Target, out var error)) ShowMessage(error);
    }

    /// <summary>
    /// On success the record is dropped and the item is pointed at the restored file, which may
    /// carry a new name when the original name is taken.
    /// </summary>
    private void RestoreShortcut(LaunchItem item, ShortcutBackupRecord record)
    {
        var result = _shortcutBackup.Restore(record);
        // On failure nothing is changed, so the record and item remain for another attempt.
        if (!result.Restored) { ShowMessage(result.Error); return; }
        _configuration.ShortcutBackups.Remove(record);
        item.Target = result.RestoredPath!;
        SaveAndShow();
    }

    /// <summary>
    /// Only file drops are handled; any other data returns with the event left unhandled.
    /// </summary>
    private void ImportDropped(CategoryConfiguration category, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        var results = _import.ImportPaths(_configuration, category, paths);
        // Each warning is shown in its own message box.
        foreach (var warning in results.Select(r => r.Warning).OfType<string>()) ShowMessage(warning);
        // Nothing is saved or redrawn when no result reports a change.
        if (results.Any(r => r.Changed)) SaveAndShow();
    }

    private void OnScanClick(object sender, RoutedEventArgs e)
    {
        // The checkbox decides whether the Start menu is scanned too; each item goes to the
        // category id the scanner reports.
        foreach (var (categoryId, item) in _scanner.Scan(IncludeStartMenu.IsChecked == true))
        {
            // A target that some category already holds is not added a second time.
            if (_configuration.Categories.SelectMany(c => c.Items).Any(i => string.Equals(i.Target, item.Target, StringComparison.OrdinalIgnoreCase))) continue;
            // First throws if no category has that id.
            _configuration.Categories.First(c => c.Id == categoryId).Items.Add(item);
        }
        // Saves and redraws even when nothing was added.
        SaveAndShow();
    }

    /// <summary>
    /// Every edit path except a hotkey change ends here: the whole configuration is written, then
    /// the view is rebuilt.
    /// </summary>
    private void SaveAndShow()
    {
        _store.Save(_configuration);
        ShowCategories();
    }

    /// <summary>
    /// All errors and warnings use the same warning box, owned by this window.
    /// </summary>
    private void ShowMessage(string? text) => MessageBox.Show(this, text, "DEN DESK", MessageBoxButton.OK, MessageBoxImage.Warning);
}
