/*
 * Collects .lnk, .url and .exe files from the user and common desktop folders, and optionally from
 * both Start Menu program trees, pairing each with a category that ShortcutClassifier picks from
 * the file name without its extension. Desktop folders are read only at top level; Start Menu
 * folders are walked through all subfolders.
 */
using DenDesk.Core;

namespace DenDesk.Windows;

public sealed class DesktopShortcutScanner
{
    private static readonly string[] SupportedExtensions = [".lnk", ".url", ".exe"];

    public IReadOnlyList<(string Category, LaunchItem Item)> Scan(bool includeStartMenu = false)
    {
        var roots = new List<(string Path, bool Recursive)>
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), false),
        };
        if (includeStartMenu)
        {
            roots.Add((Environment.GetFolderPath(Environment.SpecialFolder.Programs), true));
            roots.Add((Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), true));
        }

        var result = new List<(string, LaunchItem)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Roots that do not exist are skipped, so a missing folder yields nothing instead of an
        // error.
        foreach (var root in roots.Where(r => Directory.Exists(r.Path)))
            foreach (var file in EnumerateSupportedFiles(root.Path, root.Recursive))
            {
                // seen compares whole paths ignoring case, so a file reached twice is added once,
                // while different files sharing a name both stay.
                if (!seen.Add(file)) continue;
                var name = Path.GetFileNameWithoutExtension(file);
                result.Add((ShortcutClassifier.CategoryFor(name), new LaunchItem { Name = name, Target = file }));
            }
        return result;
    }

    private static bool IsSupported(string path) => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> EnumerateSupportedFiles(string root, bool recursive)
    {
        // An explicit stack walks the tree; each directory's files are yielded before its
        // subdirectories are pushed.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            string[] files;
            // Listing goes into an array inside the try because C# forbids yield return in a try
            // that has a catch; an unreadable directory is skipped and the walk continues.
            try { files = Directory.EnumerateFiles(directory).ToArray(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }

            foreach (var file in files.Where(IsSupported)) yield return file;
            if (!recursive) continue;

            string[] directories;
            try { directories = Directory.EnumerateDirectories(directory).ToArray(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }
            foreach (var childDirectory in directories) pending.Push(childDirectory);
        }
    }
}
