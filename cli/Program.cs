// DrataFen's command line, cli\dratafen.exe where DrataFen is installed. DrataFen.exe is a window program, which a
// terminal or a script doesn't wait for; this console program is what they start instead. It starts DrataFen.exe,
// the folder above its own, with --cli and its own arguments (AgentServer.HandleIfAsked hands them to
// CommandLine.Run), on its own standard input, output and error, so the command reads and writes where it was
// started (a terminal, a pipe, an MCP client's stdio for `dratafen mcp`). Ctrl+C sets the stop event whose handle
// it hands over in DRATAFEN_CLI_STOP, which CommandLine.WatchStop waits on; it exits with DrataFen's exit code.

using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

var program = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "DrataFen.exe"));

// The stop event and the standard handles are made inheritable, so DrataFen gets them as they are here.
using var stop = new EventWaitHandle(false, EventResetMode.ManualReset);
var stopHandle = stop.SafeWaitHandle.DangerousGetHandle();
Native.SetHandleInformation(stopHandle, Native.HandleFlagInherit, Native.HandleFlagInherit);
var handles = new[] { Native.StdInput, Native.StdOutput, Native.StdError }.Select(Native.GetStdHandle).ToArray();
foreach (var handle in handles)
    if (handle != 0 && handle != -1) Native.SetHandleInformation(handle, Native.HandleFlagInherit, Native.HandleFlagInherit);
Environment.SetEnvironmentVariable("DRATAFEN_CLI_STOP", ((ulong)stopHandle).ToString(CultureInfo.InvariantCulture));

// Ctrl+C stops the command, not this program: DrataFen hears it, cleans up, and ends with its own exit code (130).
Console.CancelKeyPress += (_, stopping) => { stopping.Cancel = true; stop.Set(); };

var line = new StringBuilder(Quote(program)).Append(" --cli");
foreach (var argument in args) line.Append(' ').Append(Quote(argument));
var startup = new Native.StartupInfo
{
    Size = Marshal.SizeOf<Native.StartupInfo>(),
    Flags = Native.UseStdHandles,
    StdInput = handles[0],
    StdOutput = handles[1],
    StdError = handles[2],
};
if (!Native.CreateProcessW(null, line, 0, 0, true, 0, 0, null, ref startup, out var started))
{
    Console.Error.WriteLine($"dratafen: DrataFen didn't start ({program}): {new Win32Exception().Message}");
    return 1;
}
Native.CloseHandle(started.Thread);
Native.WaitForSingleObject(started.Process, uint.MaxValue);
var code = Native.GetExitCodeProcess(started.Process, out var exitCode) ? (int)exitCode : 1;
Native.CloseHandle(started.Process);
return code;

// An argument as Windows' command line parser reads it back: quoted when it has a space, a tab or a quote, or is empty,
// with the backslashes before a quote (and before the closing one) doubled.
static string Quote(string argument)
{
    if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
    var quoted = new StringBuilder("\"");
    var slashes = 0;
    foreach (var character in argument)
    {
        if (character == '\\') { slashes++; continue; }
        quoted.Append('\\', character == '"' ? slashes * 2 + 1 : slashes).Append(character);
        slashes = 0;
    }
    return quoted.Append('\\', slashes * 2).Append('"').ToString();
}

static class Native
{
    public const int StdInput = -10, StdOutput = -11, StdError = -12;
    public const uint HandleFlagInherit = 1, UseStdHandles = 0x100;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, Width, Height, CountX, CountY, FillAttribute;
        public uint Flags;
        public short ShowWindow, Reserved2Size;
        public nint Reserved2, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GetStdHandle(int which);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetHandleInformation(nint handle, uint mask, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessW(string? application, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint creationFlags, nint environment, string? currentDirectory, ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetExitCodeProcess(nint process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);
}
