/*
 * Reports whether the user is on the desktop by hooking foreground-window changes and raising
 * DesktopActivityChanged with true for desktop or taskbar windows and false for others. A desktop
 * result is published at once; a non-desktop result from the hook waits behind a one-shot timer
 * that reads the foreground window again. _gate guards the pending timer, the disposed flag and
 * the last published value, because hook and timer callbacks reach the same code on different
 * threads.
 */
using System.Runtime.InteropServices;

namespace DenDesk.Windows;

public sealed class DesktopPresenceService : IDisposable
{
    private const int EventSystemForeground = 0x0003;
    private const int VkLeftButton = 0x01;
    private const int HideDelayMs = 220;
    private const int DragRecheckMs = 120;
    /// <summary>
    /// Held in a field so the delegate given to native code stays alive while the hook is
    /// installed; a collected delegate would leave the hook calling a dead pointer.
    /// </summary>
    private readonly WinEventDelegate _callback;
    private readonly int _ownProcessId = Environment.ProcessId;
    private readonly object _gate = new();
    private Timer? _pendingCheck;
    private nint _hook;
    private bool? _lastPublishedState;
    private bool _disposed;

    public DesktopPresenceService()
    {
        _callback = OnWinEvent;
    }

    public event EventHandler<bool>? DesktopActivityChanged;

    public void Start()
    {
        // Hooks only the foreground event, for every process and thread; the immediate evaluation
        // sets the starting state without waiting for a switch.
        _hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, nint.Zero, _callback, 0, 0, 0);
        Evaluate(GetForegroundWindow(), immediate: true);
    }

    public void Dispose()
    {
        lock (_gate) { _disposed = true; _pendingCheck?.Dispose(); _pendingCheck = null; }
        if (_hook != nint.Zero) UnhookWinEvent(_hook);
        _hook = nint.Zero;
    }

    private void OnWinEvent(nint hook, uint eventType, nint hwnd, int objectId, int childId, uint thread, uint time) =>
        Evaluate(hwnd, immediate: false);

    private void Evaluate(nint hwnd, bool immediate)
    {
        // The app's own windows are ignored, so showing its own UI does not count as leaving the
        // desktop.
        if (_disposed || hwnd == nint.Zero || IsOwnWindow(hwnd)) return;
        if (IsDesktopWindow(hwnd)) { CancelPendingCheck(); Publish(true); return; }
        // While the left button is held, as in a drag, no decision is made and the check repeats
        // every 120 ms.
        if (IsLeftButtonDown()) { ScheduleRecheck(DragRecheckMs); return; }
        // Example: the user switches to another window, so a 220 ms check is scheduled; if they
        // come back to the desktop within that time, the desktop event cancels it and false is
        // never published.
        if (immediate) Publish(false);
        else ScheduleRecheck(HideDelayMs);
    }

    private void ScheduleRecheck(int delay)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _pendingCheck?.Dispose();
            // Only one check is pending at a time, because a new schedule disposes the previous
            // timer. The timer passes immediate, so it publishes instead of scheduling again.
            _pendingCheck = new Timer(_ => Evaluate(GetForegroundWindow(), immediate: true), null, delay, Timeout.Infinite);
        }
    }

    private void CancelPendingCheck() { lock (_gate) { _pendingCheck?.Dispose(); _pendingCheck = null; } }

    private void Publish(bool isDesktop)
    {
        // Only changes are raised: the nullable start value means the first evaluation always
        // publishes. The hook thread and the recheck timer both get here, so the check, the set
        // and the raise happen under one lock and subscribers see the changes in order.
        lock (_gate)
        {
            if (_lastPublishedState == isDesktop) return;
            _lastPublishedState = isDesktop;
            DesktopActivityChanged?.Invoke(this, isDesktop);
        }
    }

    private bool IsOwnWindow(nint hwnd)
    {
        _ = GetWindowThreadProcessId(hwnd, out var windowProcessId);
        return windowProcessId == _ownProcessId;
    }

    private static bool IsDesktopWindow(nint hwnd)
    {
        var buffer = new char[256];
        var count = GetClassName(hwnd, buffer, buffer.Length);
        // A zero count gives an empty name, which matches none of the classes.
        var className = count > 0 ? new string(buffer, 0, count) : string.Empty;
        return className is "Progman" or "WorkerW" or "Shell_TrayWnd";
    }

    private static bool IsLeftButtonDown() => (GetAsyncKeyState(VkLeftButton) & 0x8000) != 0;

    private delegate void WinEventDelegate(nint hook, uint eventType, nint hwnd, int objectId, int childId, uint thread, uint time);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventDelegate callback, uint processId, uint threadId, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, [Out] char[] className, int maxCount);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out int processId);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);
}
