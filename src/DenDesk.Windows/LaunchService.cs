/*
 * Opens a target through the Windows shell, or opens Explorer at its location, reporting any
 * failure as a message instead of an exception.
 */
using System.Diagnostics;

namespace DenDesk.Windows;

public sealed class LaunchService
{
    public bool TryLaunch(string target, out string? error)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(target))
                throw new InvalidOperationException("Путь не задан.");
            // Shell execution lets documents, shortcuts and URLs open with their associated
            // program, not only executables.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            error = null;
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
    }

    public bool TryOpenLocation(string target, out string? error)
    {
        try
        {
            // A folder is opened as itself; anything else goes with /select, so Explorer opens the
            // containing folder with the item highlighted.
            var arguments = Directory.Exists(target) ? target : $"/select,\"{target}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
            error = null;
            return true;
        }
        catch (Exception exception) { error = exception.Message; return false; }
    }
}
