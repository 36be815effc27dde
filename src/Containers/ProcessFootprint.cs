/*
 * Estimates the container engine's memory use: the current process's private bytes, plus, when
 * asked, the working set of the one vmmem process owned by the engine's virtual machine account.
 * That account is built from MachineService.ContainersId for the current user and matched against
 * processes listed through the Windows Terminal Services API. Lookups that fail give null for
 * their part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using DrataFen.Source.Machines;

namespace DrataFen.Source.Containers;

internal static class ProcessFootprint
{
    public static long? Total(bool engineVmRunning)
    {
        // The engine figure is required, but an unresolved VM counts as zero so a known engine
        // figure is still reported: engine 200 MB with no VM match gives 200 MB.
        return Engine() is { } engine ? engine + (engineVmRunning ? VirtualMachine() ?? 0 : 0) : null;
    }

    public static long? Engine()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            return current.PrivateMemorySize64;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    public static long? VirtualMachine()
    {
        SecurityIdentifier account;
        using (var identity = WindowsIdentity.GetCurrent())
        {
            if (identity.User is not { } user) return null;
            account = VirtualMachineAccount(MachineService.ContainersId(user));
        }
        var pids = MemoryProcesses()
            .Where(process => process.Account == account)
            .Select(process => process.Id)
            .ToList();
        // Zero or several matching vmmem processes give null rather than guessing which one to
        // count.
        if (pids.Count != 1) return null;
        try
        {
            // The process may exit between enumeration and this call, and the catch below turns
            // that into null.
            using var process = Process.GetProcessById(pids[0]);
            return process.WorkingSet64;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    // Virtual machine accounts are S-1-5-83-1 followed by the machine's GUID as four 32-bit parts.
    private static SecurityIdentifier VirtualMachineAccount(Guid id)
    {
        // Each four-byte slice of the GUID's byte array becomes one decimal sub-authority, in
        // order.
        var bytes = id.ToByteArray();
        return new SecurityIdentifier(
            $"S-1-5-83-1-{BitConverter.ToUInt32(bytes, 0)}-{BitConverter.ToUInt32(bytes, 4)}-{BitConverter.ToUInt32(bytes, 8)}-{BitConverter.ToUInt32(bytes, 12)}"
        );
    }

    private static List<(int Id, SecurityIdentifier? Account)> MemoryProcesses()
    {
        var processes = new List<(int Id, SecurityIdentifier? Account)>();
        // On failure an empty list comes back, so VirtualMachine finds no match and returns null.
        if (!WTSEnumerateProcessesW(IntPtr.Zero, 0, 1, out var buffer, out var count)) return processes;
        try
        {
            var structSize = Marshal.SizeOf<ProcessInfo>();
            for (var index = 0; index < count; index++)
            {
                // Entries sit back to back, so entry index starts index * structSize bytes into
                // the buffer.
                var info = Marshal.PtrToStructure<ProcessInfo>(buffer + index * structSize);
                var name = Marshal.PtrToStringUni(info.ProcessName) ?? "";
                // Only vmmem host processes are kept, with or without .exe and in any letter case.
                if (!name.Equals("vmmem", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("vmmem.exe", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("vmmemWSL", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("vmmemWSL.exe", StringComparison.OrdinalIgnoreCase)) continue;
                SecurityIdentifier? account = null;
                try
                {
                    // A missing or malformed SID leaves Account null, which never equals the VM
                    // account.
                    if (info.UserSid != IntPtr.Zero) account = new SecurityIdentifier(info.UserSid);
                }
                catch (ArgumentException) { }
                processes.Add((info.ProcessId, account));
            }
        }
        finally
        {
            // Freed in finally so the enumeration buffer is released even if reading an entry
            // throws.
            WTSFreeMemory(buffer);
        }
        return processes;
    }

    /// <summary>
    /// Field order and types must match the entry layout the enumeration writes, since entries are
    /// read by marshalling this struct.
    /// </summary>
    private struct ProcessInfo
    {
        public int SessionId;
        public int ProcessId;
        public IntPtr ProcessName;
        public IntPtr UserSid;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateProcessesW(IntPtr server, int reserved, int version, out IntPtr processes, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
