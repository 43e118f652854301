/*
 * Root of the saved settings: categories plus records of backed-up desktop shortcuts.
 */
namespace DenDesk.Core;

public sealed class AppConfiguration
{
    public List<CategoryConfiguration> Categories { get; set; } = [];
    public List<ShortcutBackupRecord> ShortcutBackups { get; set; } = [];
}
