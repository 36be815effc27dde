/*
 * Describes a process by walking up its parents. Describe starts at the given pid, labels each
 * process with Name, and asks Parent for the next pid, joining at most four links with arrows.
 * Name reads the executable path and product through .NET, while Parent scans a new Toolhelp
 * process snapshot on each call. A process whose name can't be read ends the chain early.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DrataFen.Source.Containers;

// One question of its own: which process is knocking? Windows knows who a process's
// parents are, so this takes the chain instead of the name alone:
// "bash in Windows Terminal ← pwsh.exe".
internal static class EngineClient
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint process);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public int Size;
        public int Usage;
        public int ProcessId;
        public IntPtr DefaultHeapId;
        public int ModuleId;
        public int Threads;
        public int ParentProcessId;
        public int PriorityClassBase;
        public int Flags;
        /// <summary>
        /// The fixed 260-character buffer keeps this struct's marshalled size and layout matching
        /// the native PROCESSENTRY32W.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    public static string Describe(int process)
    {
        if (process <= 0) return "a client the system doesn't name";
        var chain = new List<string>();
        int current = process;
        // The chain stops after four links, or at pid 4 or below. For example, 1200 → 800 → 4
        // yields two entries.
        for (int depth = 0; depth < 4 && current > 4; depth++)
        {
            var name = Name(current);
            if (name == null) break;
            chain.Add($"{name} {current}");
            var parent = Parent(current);
            // A pid that is its own parent would otherwise repeat until the depth limit.
            if (parent == null || parent == current) break;
            current = parent.Value;
        }
        // If even the first process couldn't be named, the result is just the bare pid.
        return chain.Count == 0 ? $"process {process}" : string.Join(" ← ", chain);
    }

    // The executable's name, with the product it belongs to when that says more.
    public static string? Name(int process)
    {
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(process);
            var path = p.MainModule?.FileName;
            // MainModule can be null, so the process name stands in with ".exe" added.
            if (path == null) return p.ProcessName + ".exe";
            var exe = System.IO.Path.GetFileName(path);
            var product = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductName;
            // The product is added only when it is non-empty, under 60 characters, not a prefix of
            // the exe name and not Microsoft's. For example, bash.exe with product Git gives
            // "bash.exe in Git".
            return product is { Length: > 0 }
                && !exe.StartsWith(product, StringComparison.OrdinalIgnoreCase)
                && product.Length < 60
                && !product.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                ? exe + " in " + product
                : exe;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        { return null; }  // not ours, or it's gone
    }

    public static int? Parent(int process)
    {
        var snapshot = CreateToolhelp32Snapshot(0x2, 0);  // TH32CS_SNAPPROCESS
        // The value -1 is INVALID_HANDLE_VALUE, which means no snapshot was taken.
        if (snapshot == new IntPtr(-1)) return null;
        try
        {
            // Size has to be set before Process32FirstW, or the call fails.
            var entry = new ProcessEntry { Size = Marshal.SizeOf<ProcessEntry>() };
            for (bool found = Process32FirstW(snapshot, ref entry); found; found = Process32NextW(snapshot, ref entry))
                if (entry.ProcessId == process) return entry.ParentProcessId;
            return null;
        }
        finally { CloseHandle(snapshot); }
    }
}
