using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DormeVel.Core.Capture;

/// <summary>Finds the game's window and tells whether a window handle still points at one.</summary>
public static class GameWindowLocator
{
    /// <summary>
    /// The main visible top-level window of a process with this name (no ".exe"), or zero when no
    /// such process has one.
    /// </summary>
    public static nint Find(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        try
        {
            return processes.Select(p => p.MainWindowHandle).FirstOrDefault(h => h != 0);
        }
        finally
        {
            foreach (var process in processes)
                process.Dispose();
        }
    }

    /// <summary>Whether the handle still names an existing window.</summary>
    public static bool IsAlive(nint hwnd) => IsWindow(hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);
}
