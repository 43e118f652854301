namespace DenDesk.Core;

public sealed class CategoryConfiguration
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A gesture such as "Ctrl+Alt+B"; empty when the category has no hotkey.
    /// </summary>
    public string HotKey { get; set; } = string.Empty;
    public List<LaunchItem> Items { get; set; } = [];
}
