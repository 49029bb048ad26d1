using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ChestnyZnakCli;

/// <summary>
/// Puts text on the Windows clipboard as Unicode text, owned by the given window. Another program
/// may hold the clipboard open for a moment, so opening it is retried with short pauses until it
/// succeeds, the wait runs out or the copy is cancelled.
/// </summary>
public static class ClipboardTextWriter
{
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const int OpenAttempts = 20;
    private static readonly TimeSpan RetryPause = TimeSpan.FromMilliseconds(100);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint memory);

    public static async Task WriteAsync(nint hwnd, string text, CancellationToken cancellationToken)
    {
        for (var attempt = 1; !OpenClipboard(hwnd); attempt++)
        {
            if (attempt >= OpenAttempts)
                throw new InvalidOperationException("Буфер обмена занят другой программой. Повторите попытку.");
            await Task.Delay(RetryPause, cancellationToken);
        }
        try
        {
            // Cancellation is last checked here: once the clipboard is emptied the text is put on it.
            cancellationToken.ThrowIfCancellationRequested();
            if (!EmptyClipboard())
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var memory = CopyToGlobalMemory(text);
            // On success the clipboard owns the memory; otherwise it is still ours to free.
            if (SetClipboardData(CF_UNICODETEXT, memory) == 0)
            {
                var error = Marshal.GetLastWin32Error();
                GlobalFree(memory);
                throw new Win32Exception(error);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>The text as UTF-16 with its terminating zero, in movable global memory.</summary>
    private static nint CopyToGlobalMemory(string text)
    {
        var bytes = (nuint)(text.Length + 1) * sizeof(char);
        var memory = GlobalAlloc(GMEM_MOVEABLE, bytes);
        if (memory == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var target = GlobalLock(memory);
        if (target == 0)
        {
            var error = Marshal.GetLastWin32Error();
            GlobalFree(memory);
            throw new Win32Exception(error);
        }
        try
        {
            Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
            Marshal.WriteInt16(target, text.Length * sizeof(char), 0);
        }
        finally
        {
            GlobalUnlock(memory);
        }
        return memory;
    }
}
