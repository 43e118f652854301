/*
 * Ties an item's id to its shortcut's original desktop path and its path in the backup folder.
 */
namespace DenDesk.Core;

public sealed class ShortcutBackupRecord
{
    public string ItemId { get; set; } = string.Empty;
    public string OriginalPath { get; set; } = string.Empty;
    public string BackupPath { get; set; } = string.Empty;
}
