/*
 * One launchable entry; each new instance gets a fresh 32-hex-digit id, which backup records refer
 * to.
 */
namespace DenDesk.Core;

public sealed class LaunchItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
}
