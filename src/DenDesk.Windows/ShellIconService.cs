/*
 * Turns a file or folder path into a frozen WPF image of its large shell icon and caches the
 * result per path, with keys compared ignoring case.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DenDesk.Windows;

public sealed class ShellIconService
{
    private const uint ShgfiIcon = 0x000000100;
    private const uint ShgfiLargeIcon = 0x000000000;
    private const uint ShgfiUseFileAttributes = 0x000000010;

    private readonly Dictionary<string, ImageSource?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ImageSource? GetIcon(string path)
    {
        // Null results are cached too, so a path whose icon failed is not queried again.
        if (_cache.TryGetValue(path, out var cached)) return cached;
        ImageSource? source = null;
        try
        {
            var flags = ShgfiIcon | ShgfiLargeIcon;
            // When the path is missing, the icon is chosen from the extension alone, as for a
            // normal file.
            if (!File.Exists(path) && !Directory.Exists(path)) flags |= ShgfiUseFileAttributes;
            // The struct size tells the native call the buffer layout; a zero result or a zero
            // icon handle means there is no icon.
            var result = SHGetFileInfo(path, FileAttributes.Normal, out var info, (uint)Marshal.SizeOf<ShFileInfo>(), flags);
            if (result != nint.Zero && info.Icon != nint.Zero)
            {
                source = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the image read-only and usable from other threads; the native
                // icon handle is released once the bitmap has been built from it.
                source.Freeze();
                DestroyIcon(info.Icon);
            }
        }
        catch { }
        _cache[path] = source;
        return source;
    }

    /// <summary>
    /// The layout must match the native shell file-info structure: sequential Unicode fields with
    /// fixed 260- and 80-character strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, FileAttributes attributes, out ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
