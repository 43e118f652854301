/*
 * Registers global hotkeys for categories and raises Triggered with the category id when one is
 * pressed. The constructor attaches WindowProc to the window's message hook; Register parses a
 * gesture, registers it under a fresh id and stores which category owns that id, and WindowProc
 * maps incoming hotkey messages back through that table. Dispose unregisters every stored id and
 * detaches the hook.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace DenDesk.Windows;

public sealed class HotKeyService : IDisposable
{
    private readonly HwndSource _source;
    private readonly Dictionary<int, string> _ids = new();
    private int _nextId = 1000;
    public event EventHandler<string>? Triggered;
    public HotKeyService(nint handle)
    {
        _source = HwndSource.FromHwnd(handle) ?? throw new InvalidOperationException("Window handle is unavailable.");
        _source.AddHook(WindowProc);
    }
    public bool Register(string categoryId, string gesture)
    {
        if (!TryParse(gesture, out var modifiers, out var key)) return false;
        // Ids start at 1000 and rise by one for each gesture that parses, so every registration
        // gets its own id.
        var id = _nextId++;
        if (!RegisterHotKey(_source.Handle, id, modifiers, (uint)KeyInterop.VirtualKeyFromKey(key))) return false;
        _ids[id] = categoryId;
        return true;
    }
    public static bool IsSupportedGesture(string gesture) => TryParse(gesture, out _, out _);

    public static bool CanRegister(nint handle, string gesture)
    {
        if (!TryParse(gesture, out var modifiers, out var key)) return false;
        // Tests whether the system would accept the combination by registering it under a fixed
        // probe id and releasing it at once.
        const int probeId = 0x5FFE;
        if (!RegisterHotKey(handle, probeId, modifiers, (uint)KeyInterop.VirtualKeyFromKey(key))) return false;
        UnregisterHotKey(handle, probeId);
        return true;
    }
    public void Dispose()
    {
        foreach (var id in _ids.Keys) UnregisterHotKey(_source.Handle, id);
        _source.RemoveHook(WindowProc);
        _ids.Clear();
    }
    private nint WindowProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The hotkey id arrives in wParam; ids not found in _ids are left unhandled.
        if (msg == 0x0312 && _ids.TryGetValue(wParam.ToInt32(), out var categoryId))
        {
            Triggered?.Invoke(this, categoryId);
            handled = true;
        }
        return nint.Zero;
    }
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);
    /// <summary>
    /// Tokens are split on '+', trimmed, with empty parts dropped, and matched ignoring case. Ctrl
    /// and Alt are required plus exactly one non-modifier key, while Shift is optional. Example:
    /// "ctrl + alt + D" gives both flags and Key.D; "Ctrl+Shift+D" parses but returns false for
    /// lacking Alt; "Ctrl+Alt+D+E" fails on the second key.
    /// </summary>
    private static bool TryParse(string value, out uint modifiers, out Key key)
    {
        modifiers = 0; key = Key.None;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var hasCtrl = false;
        var hasAlt = false;
        var hasShift = false;
        var hasKey = false;
        foreach (var token in value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) && !hasCtrl) { modifiers |= 0x0002; hasCtrl = true; }
            else if (token.Equals("Alt", StringComparison.OrdinalIgnoreCase) && !hasAlt) { modifiers |= 0x0001; hasAlt = true; }
            else if (token.Equals("Shift", StringComparison.OrdinalIgnoreCase) && !hasShift) { modifiers |= 0x0004; hasShift = true; }
            else if (!hasKey && Enum.TryParse(token, true, out Key parsedKey) && parsedKey != Key.None &&
                parsedKey is not Key.LeftAlt and not Key.RightAlt and not Key.LeftCtrl and not Key.RightCtrl and not Key.LeftShift and not Key.RightShift)
            {
                key = parsedKey;
                hasKey = true;
            }
            else return false;
        }
        // This flag is added to every parsed combination on top of the modifier bits.
        modifiers |= 0x4000;
        return hasCtrl && hasAlt && hasKey;
    }
}
