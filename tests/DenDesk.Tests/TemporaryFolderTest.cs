namespace DenDesk.Tests;

/// <summary>
/// Gives each test its own folder under the system temp folder and removes it afterwards.
/// </summary>
public abstract class TemporaryFolderTest : IDisposable
{
    protected string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DenDeskTests", Guid.NewGuid().ToString("N"))).FullName;

    protected string CreateFile(string relativePath, string content = "shortcut")
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
