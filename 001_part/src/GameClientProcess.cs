/*
 * Checks whether a game client from a given folder is still running and throws an IOException if
 * it is. RequireClosed takes a snapshot of all processes and keeps only those whose name starts
 * with a fixed prefix. For each of those, ReadImagePath gets the full executable path through
 * Win32 calls. NormalizeDirectory puts both folders into one form so they can be compared. Every
 * Process in the snapshot is disposed, even when the method throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Refuses to patch client resources while a client started from that folder is still running.
/// </summary>
internal static class GameClientProcess
{
    /// <summary>
    /// Limited query access right passed to OpenProcess; it is enough for
    /// QueryFullProcessImageName.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x00001000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(
        uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(
        Microsoft.Win32.SafeHandles.SafeProcessHandle process,
        int flags,
        StringBuilder imagePath,
        ref int size);

    internal static void RequireClosed(string clientDirectory)
    {
        string root = NormalizeDirectory(clientDirectory);
        Process[] processes = Process.GetProcesses();
        try
        {
            foreach (Process process in processes)
            {
                string imagePath;
                try
                {
                    // ProcessName can throw InvalidOperationException when the process has already
                    // exited; the catch below skips such processes.
                    if (!process.ProcessName.StartsWith("TW13081901", StringComparison.OrdinalIgnoreCase))
                        continue;
                    imagePath = ReadImagePath(process.Id);
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                // ReadImagePath returns null when opening or querying the process fails, so that
                // process is skipped and does not block.
                if (imagePath == null)
                    continue;
                string directory = NormalizeDirectory(Path.GetDirectoryName(imagePath));
                if (string.Equals(directory, root, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("這個遊戲資料夾的客戶端仍在執行，請關閉後再更新。");
            }
        }
        finally
        {
            foreach (Process process in processes)
                process.Dispose();
        }
    }

    private static string NormalizeDirectory(string directory)
    {
        // Both sides pass through this, so "C:\Game\" and "C:\Game" both become "C:\Game" and
        // compare equal, case-insensitively.
        return Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static string ReadImagePath(int processId)
    {
        using (Microsoft.Win32.SafeHandles.SafeProcessHandle process =
            OpenProcess(ProcessQueryLimitedInformation, false, processId))
        {
            if (process.IsInvalid)
                return null;

            // 32768 characters leaves room for long paths. The capacity is passed in as the buffer
            // size, and the call overwrites it with the number of characters written.
            StringBuilder path = new StringBuilder(32768);
            int capacity = path.Capacity;
            if (!QueryFullProcessImageName(process, 0, path, ref capacity))
                return null;
            return path.ToString();
        }
    }
}
