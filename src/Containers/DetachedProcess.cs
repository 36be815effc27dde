using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DrataFen.Source.Containers;

// --- DetachedProcess -------------------------------------------------------

/// <summary>
/// A process that does not leave with us, and the flags that make one: the
/// engine and the VM must go on when DrataFen is quit or updated.
/// </summary>
static class DetachedProcess
{
    const uint CreateNoWindow = 0x08000000;
    const uint CreateNewProcessGroup = 0x00000200;
    const uint CreateUnicodeEnvironment = 0x00000400;
    const uint CreateBreakawayFromJob = 0x01000000;

    // --- P/Invoke ------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StartupInfo
    {
        public int Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Reserved, Desktop, Title;
        public int X, Y, Width, Height;
        public int CountChars, CountCharsY;
        public int FillAttribute;
        public int Flags;
        public short ShowWindow;
        public short Reserved2;
        public nint Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessW(
        string application,
        StringBuilder commandLine,
        nint processAttributes,
        nint threadAttributes,
        bool inheritHandles,
        uint flags,
        nint environment,
        string directory,
        ref StartupInfo startup,
        out ProcessInformation information);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);

    // --- Processes -----------------------------------------------------------

    /// <returns>The new process's ID, for an engine that must be taken over if it is left running</returns>
    public static int Start(string executable, string arguments, bool breakAway = true)
    {
        // Quoting the executable keeps a path with spaces as one argument.
        string commandLine = $"\"{executable}\" {arguments}";
        StartupInfo startup = new() { Size = Marshal.SizeOf<StartupInfo>() };
        // Inheriting our handles would keep a pipe or a file open for as long as this process lives
        const uint startFlags = CreateNoWindow | CreateNewProcessGroup | CreateUnicodeEnvironment;
        // Breaking out of our job is what keeps the VM alive when DrataFen quits and our job closes.
        // It is only allowed when our job permits it, so retry without it if the machine's job does not
        if ((breakAway && CreateProcessW(executable, new StringBuilder(commandLine),
                0, 0, false, startFlags | CreateBreakawayFromJob, 0,
                Path.GetDirectoryName(executable), ref startup, out ProcessInformation info))
            || CreateProcessW(executable, new StringBuilder(commandLine),
                0, 0, false, startFlags, 0,
                Path.GetDirectoryName(executable), ref startup, out info))
        {
            // Both handles are closed at once; the caller follows the process by ID instead.
            CloseHandle(info.Thread);
            CloseHandle(info.Process);
            return info.ProcessId;
        }
        // When both tries fail, the error is the one from the last try.
        throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
