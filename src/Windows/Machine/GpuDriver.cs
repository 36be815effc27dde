/*
 * Gathers the PC's GPU driver files and puts them into a VM through its guest tools. Read runs a
 * PowerShell script once per run of the process, caching its task under Gate, and turns the
 * script's "folder" and "file" lines into Files, along with the Linux libraries that aren't
 * Microsoft's. Put handles each machine once: it sends the driver when the guest lacks any of its
 * folders, then prunes what the PC no longer keeps.
 */
using System.Diagnostics;
using System.IO;
using DrataFen.Source.Machines;

namespace DrataFen.Source.Windows.Machine;

internal static class GpuDriver
{
    // Microsoft's own.
    private static readonly string[] MicrosoftFiles = [ "libdxcore.so", "libd3d12.so", "libd3d12core.so" ];

    /// <summary>
    /// Gate guards both the cached reading task and Checked.
    /// </summary>
    private static readonly object Gate = new();
    private static Task<Files> ? reading;
    /// <summary>
    /// Machines already handled this run, added before the work starts so a second call for the
    /// same machine returns at once.
    /// </summary>
    private static readonly HashSet<Guid> Checked = [];

    private static string LinuxFolder => Path.Combine(Environment.SystemDirectory, "lxss", "lib");

    public static bool HasLinuxFiles
    {
        get
        {
            try
            {
                // A missing folder throws DirectoryNotFoundException, an IOException, so that
                // gives false too.
                return Directory.EnumerateFiles(LinuxFolder).Any(file => !MicrosoftFiles.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    // Read once, then reused at every start.
    public static Task<Files> Read()
    {
        lock (Gate)
        {
            // The ??= under the lock starts one task only, and a null result stays cached like any
            // other.
            return reading ??= Task.Run(ReadNow);
        }
    }

    /// <summary>
    /// Puts the PC's GPU driver in a VM whose DrataFen Tools connected, once a run of DrataFen: the
    /// driver store folders it lacks go in, and those the PC no longer keeps go.
    /// </summary>
    public static async Task Put(Guid machine, GuestTools tools, bool linux, Action<string> log)
    {
        // A machine goes in here before anything is sent, so an early return below still counts it
        // as checked.
        lock (Gate) if (!Checked.Add(machine)) return;
        try
        {
            // Either side giving null ends quietly and the machine stays checked.
            if (await Read() is not { } driver || await tools.HostDrivers() is not { } held) return;
            var kept = driver.Folders.Select(folder => Path.GetFileName(folder)).ToList();
            // Only folder names are compared: if the PC keeps two folders and the guest holds one,
            // both folders and the loose files all go again.
            if (!kept.All(held.Contains))
            {
                await tools.PutDrivers(driver.Folders, linux ? driver.LinuxFiles : driver.WindowsFiles, (_, _) => { }, CancellationToken.None);
                log("The PC's GPU driver went into the VM.");
            }
            // Runs even when nothing was sent, so folders the PC dropped leave the guest.
            await tools.PruneHostDrivers(kept);
        }
        catch (IOException failed)
        {
            // Only an IOException lets a later connection try again.
            lock (Gate) Checked.Remove(machine);
            log("The PC's GPU driver didn't go into the VM: " + failed.Message);
        }
    }

    private static Files ReadNow()
    {
        string script = Path.Combine(Path.GetTempPath(), $"DrataFen-{Guid.NewGuid():N}.ps1");
        try
        {
            File.WriteAllText(script, @"$ErrorActionPreference = 'Stop'
$store = ""$env:windir\System32\DriverStore\FileRepository\""
$gpus = @(Get-CimInstance Win32_PnPSignedDriver | Where-Object { $_.DeviceClass -eq 'DISPLAY' -and $_.DeviceID -like 'PCI\*' })
if ($gpus.Count -eq 0) { return }
$ids = @($gpus | ForEach-Object { $_.DeviceID })
$seen = @{}
foreach ($link in @(Get-CimInstance Win32_PnPSignedDriverCIMDataFile)) {
  if ($ids -notcontains $link.Antecedent.DeviceID) { continue }
  $path = $link.Dependent.Name
  if ($path -like ""$store*"") {
    $folder = $path.Substring($store.Length).Split('\')[0]
    if (-not $seen.ContainsKey($folder)) { $seen[$folder] = $true; ""folder $store$folder"" }
  } elseif ($path -like ""$env:windir\System32\*"" -or $path -like ""$env:windir\SysWOW64\*"") {
    if (-not $seen.ContainsKey($path)) { $seen[$path] = $true; ""file $path"" }
  }
}");
            using var process = Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            if (process is null) return null;

            // Output is read to the end before waiting, since a full pipe would stop the script
            // from exiting.
            string output = process.StandardOutput.ReadToEnd();

            process.WaitForExit();

            var folders = new List<string>();
            var loose = new List<string>();
            foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The slices strip the "folder " and "file " prefixes, and paths that no longer
                // exist are dropped.
                if (line.StartsWith("folder ", StringComparison.Ordinal) && Directory.Exists(line[7..])) folders.Add(line[7..]);
                else if (line.StartsWith("file ", StringComparison.Ordinal) && File.Exists(line[5..])) loose.Add(line[5..]);
            }

            var linuxFiles = new List<string>();
            try { if (Directory.Exists(LinuxFolder)) linuxFiles = [.. Directory.EnumerateFiles(LinuxFolder).Where(file => !MicrosoftFiles.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))]; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return new Files(folders, loose, linuxFiles);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { return null; }
        finally { try { File.Delete(script); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
    }

    internal sealed record Files(IReadOnlyList<string> Folders, IReadOnlyList<string> WindowsFiles, IReadOnlyList<string> LinuxFiles);
}
