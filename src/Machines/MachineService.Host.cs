using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

internal static partial class MachineService
{
    /// <summary>
    /// Runs the modes this program is started in for the service: by the service manager, as the
    /// service, and by <see cref="Install"/>, elevated, to write it. Returns whether the arguments
    /// asked for one; <paramref name="code"/> is its exit code.
    /// </summary>
    public static bool HandleIfAsked(string[] arguments, out int code)
    {
        code = 0;
        if (arguments is [ServiceArgument, ..])
        {
            ServiceBase.Run(new Service());
            return true;
        }
        if (arguments is [InstallArgument, ..])
        {
            code = InstallHere() ? 0 : 1;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Writes the service for this copy, over another copy's if there is one, and starts it. Runs
    /// elevated.
    /// </summary>
    private static bool InstallHere()
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            if (IsInstalled)
            {
                // The old copy's VMs end with it: they stop when its handles close.
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }
                if (!Run("config", ServiceName, "binPath=", Command, "start=", "auto")) return false;
            }
            else if (!Run("create", ServiceName, "binPath=", Command, "start=", "auto", "DisplayName=", DisplayName))
                return false;
            service.Refresh();
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            return true;
        }
        catch (Exception error) when (error is InvalidOperationException or System.ServiceProcess.TimeoutException
            or System.ComponentModel.Win32Exception)
        {
            return false;
        }

        // The service manager's own tool, which writes what ServiceController can't.
        static bool Run(params string[] arguments)
        {
            var start = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true };
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            using Process process = Process.Start(start)!;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
    }

    /// <summary>The service: answers the pipe until the service manager stops it.</summary>
    private sealed class Service : ServiceBase
    {
        private readonly HyperVHost host = new();
        private readonly CancellationTokenSource stopping = new();

        public Service() => ServiceName = MachineService.ServiceName;

        protected override void OnStart(string[] args) =>
            new Thread(Listen) { IsBackground = true, Name = "DrataFen Service's pipe" }.Start();

        protected override void OnStop()
        {
            stopping.Cancel();
            host.Dispose();
        }

        /// <summary>Takes each caller, and answers it on a thread of its own.</summary>
        private void Listen()
        {
            // Signed-in users may ask; only the service makes the pipe's instances. No one from
            // the network.
            var rules = new PipeSecurity();
            rules.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            rules.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            rules.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, AccessControlType.Deny));
            while (!stopping.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    0, 0, rules);
                try { pipe.WaitForConnectionAsync(stopping.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { pipe.Dispose(); return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(pipe));
            }
        }

        /// <summary>Answers one caller, as who it is.</summary>
        private void Answer(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    string? user = null;
                    pipe.RunAsClient(() => user = WindowsIdentity.GetCurrent().User?.Value);
                    if (user is null) return;
                    Serve(pipe, user, check => pipe.RunAsClient(() => check()), host);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// The service's work on Hyper-V. It holds each VM it started, since a VM ends when the last
    /// handle to it closes; the user who started one is the one it answers to.
    /// </summary>
    private sealed class HyperVHost : IHost, IDisposable
    {
        private readonly object gate = new();
        private readonly Dictionary<Guid, Held> held = [];

        private sealed class Held(RunningMachine machine, string user, string? folder)
        {
            public RunningMachine Machine { get; } = machine;
            public string User { get; } = user;
            public string? Folder { get; } = folder;
            /// <summary>Set while its state is being saved, so its end leaves the saved state.</summary>
            public bool Suspending;
        }

        public IReadOnlyList<Started> List()
        {
            JsonArray systems = JsonNode.Parse(ComputeSystem.List())?.AsArray() ?? [];
            return [.. systems
                .Where(system => (string?)system?["Owner"] == "DrataFen" && Guid.TryParse((string?)system?["Id"], out _))
                .Select(system => new Started(Guid.Parse((string)system!["Id"]!), (string?)system["State"]))];
        }

        public void Start(string folder, string user, Action<string> log)
        {
            var machine = new HyperVMachine(folder);
            lock (gate)
                if (held.ContainsKey(machine.Settings.Id))
                    throw new MachineServiceException($"“{machine.Settings.Name}” runs already.");
            ConsoleCertificate.Ensure(log);
            string saved = Path.Combine(folder, HyperVMachine.SavedStateFile);
            RunningMachine running = machine.Start(new SecurityIdentifier(user), log,
                restore: File.Exists(saved) ? saved : null);
            Hold(machine.Settings.Id, running, user, folder);
        }

        public void ShutDown(Guid id, string user) => Find(id, user).Machine.System.ShutDown();

        public void TurnOff(Guid id, string user)
        {
            Held machine = Find(id, user);
            machine.Machine.System.Terminate();
            Release(id, machine);
        }

        public void Suspend(Guid id, string folder, string user, Action<string> log)
        {
            Held machine = Find(id, user);
            // Its state goes only where it was started from.
            if (!string.Equals(Path.GetFullPath(folder), Path.GetFullPath(machine.Folder ?? ""), StringComparison.OrdinalIgnoreCase))
                throw new MachineServiceException("That VM doesn't run from that folder.");
            machine.Suspending = true;
            try { HyperVMachine.Suspend(machine.Machine.System, Path.Combine(folder, HyperVMachine.SavedStateFile), log); }
            catch { machine.Suspending = false; throw; }
            Release(id, machine);
        }

        public void Resume(Guid id, string user) => Find(id, user).Machine.System.Resume();

        public void Pause(Guid id, string user) => Find(id, user).Machine.System.Pause();

        public void Apply(string image, int index, string disk, string answers, Action<string> log)
        {
            // Two letters no volume has, for the disk's EFI and Windows volumes while it is attached.
            HashSet<char> used = [.. DriveInfo.GetDrives().Select(drive => char.ToUpperInvariant(drive.Name[0]))];
            char[] free = [.. "ZYXWVUTSRQPONMLKJIHG".Where(letter => !used.Contains(letter))];
            if (free.Length < 2) throw new MachineServiceException("No drive letters are free to put Windows onto the disk.");
            char system = free[0], windows = free[1];
            try
            {
                // UEFI's layout: the EFI system partition, Microsoft's reserved one, and Windows on the rest.
                log("Partitioning the disk.");
                DiskPart($"""
                    select vdisk file="{disk}"
                    attach vdisk
                    convert gpt
                    create partition efi size=100
                    format quick fs=fat32 label="System"
                    assign letter={system}
                    create partition msr size=16
                    create partition primary
                    format quick fs=ntfs label="Windows"
                    assign letter={windows}
                    """);
                log($"Applying image {index} of {Path.GetFileName(image)}.");
                WindowsImage.Apply(image, index, $@"{windows}:\");
                Tool("bcdboot.exe", $@"{windows}:\Windows", "/s", $"{system}:", "/f", "UEFI");
                // Windows reads its answers from here at its first start: specialize, then the out-of-box experience.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory($@"{windows}:\Windows\Panther").FullName, "unattend.xml"), answers);
            }
            catch
            {
                try { Detach(disk); }
                catch (IOException) { }
                throw;
            }
            Detach(disk);
            log("Windows is on the disk.");
        }

        private static void Detach(string disk) => DiskPart($"""
            select vdisk file="{disk}"
            detach vdisk
            """);

        /// <summary>Runs a diskpart script, which stops at the first command that fails.</summary>
        private static void DiskPart(string script)
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, script);
                Tool("diskpart.exe", "/s", file);
            }
            finally { File.Delete(file); }
        }

        /// <summary>Runs one of Windows' own tools, unseen; what it said is the error when it fails.</summary>
        private static void Tool(string program, params string[] arguments)
        {
            var start = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            using Process process = Process.Start(start)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new IOException($"{program} failed ({process.ExitCode}): {output.Trim()}");
        }

        public (Guid RuntimeId, string Mac) StartContainers(Guid id, string kernel, string root, string data, int cpus,
            int memoryMB, string cmdline, string? mac, string user, Action<string> log)
        {
            // One left from an earlier start is turned off first; Start would otherwise find it.
            StopContainers(id, user);
            RunningMachine running = ContainerMachine.Start(id, new ContainerMachine.Files(kernel, root, data), cpus,
                memoryMB, cmdline, mac, new SecurityIdentifier(user), log, true);
            Hold(id, running, user, null);
            return (running.RuntimeId, running.MacAddress);
        }

        public void StopContainers(Guid id, string user)
        {
            Held? machine;
            lock (gate) machine = held.GetValueOrDefault(id);
            if (machine is null) return;
            try { machine.Machine.System.Terminate(); }
            catch (HostComputeException error) when (error.IsNotFound) { }
            Release(id, machine);
        }

        /// <summary>The VM, when it runs for this user.</summary>
        private Held Find(Guid id, string user)
        {
            lock (gate)
                return held.GetValueOrDefault(id) is { } machine && machine.User == user
                    ? machine : throw new MachineServiceException("That VM isn't running.");
        }

        private void Hold(Guid id, RunningMachine running, string user, string? folder)
        {
            var machine = new Held(running, user, folder);
            lock (gate) held[id] = machine;
            // Hyper-V tells of the end on its own thread, which mustn't close the system it tells of.
            running.System.Exited += _ => ThreadPool.QueueUserWorkItem(_ => Release(id, machine));
        }

        /// <summary>
        /// Lets an ended VM go, once: its handle and its network. A VM that ended other than by
        /// being suspended leaves no saved state behind, since it went on from there.
        /// </summary>
        private void Release(Guid id, Held machine)
        {
            lock (gate)
            {
                if (held.GetValueOrDefault(id) != machine) return;
                held.Remove(id);
            }
            try { machine.Machine.Dispose(); }
            catch (HostComputeException) { }
            if (machine.Folder is { } folder && !machine.Suspending)
            {
                try { File.Delete(Path.Combine(folder, HyperVMachine.SavedStateFile)); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }

        public void Dispose()
        {
            List<(Guid, Held)> all;
            lock (gate) all = [.. held.Select(pair => (pair.Key, pair.Value))];
            foreach ((Guid id, Held machine) in all)
            {
                try { machine.Machine.System.Terminate(); }
                catch (HostComputeException) { }
                Release(id, machine);
            }
        }
    }
}
