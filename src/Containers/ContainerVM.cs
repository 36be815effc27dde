/*
 * Runs one container VM through the states Stopped, Starting, Running and Stopping, kept under
 * gate and announced to waiters with Monitor.PulseAll. EnsureRunning queues Start on the thread
 * pool, tagged with a generation number. Start launches the machine, opens the guest-facing
 * listeners, copies the console to a log and pings the agent. It then sends queued removals and
 * settles the attempt in FinishStart. A 15-second timer drives Check, which notices a vanished VM,
 * stops an idle one and runs fstrim passes. ConnectNow's open-connection count and lastUse feed
 * the idle test.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using static DrataFen.Source.Machines.GuestTools;
using DrataFen.Source.Windows.Machine;
namespace DrataFen.Source.Containers;

internal sealed class ContainerVM
{
    /// <summary>
    /// The defaults are a 120-second idle limit, hourly trims, IsBusy reporting false and OnStop
    /// doing nothing. The folder server exports each ContainerFolders.Shared entry under its file
    /// name as writable, and its log lines get a "folders: " prefix.
    /// </summary>
    public ContainerVM(ContainerPaths paths, Func<ContainerSettings> settings, Action<string> log)
    {
        this.paths = paths;
        this.settings = settings;
        this.log = log;
        lastTrim = default(DateTime);
        // Until a start hands back the machine's runtime id, sockets address the fixed Id.
        runtimeId = Id;
        IdleTime = TimeSpan.FromSeconds(120.0);
        IsBusy = (() => false);
        OnStop = delegate { };
        TrimInterval = TimeSpan.FromHours(1.0);
        gate = new object();
        pendingGate = new object();
        lastUse = DateTime.UtcNow;
        folders = new SharedFolderServer(new List<SharedFolder>(from folder in ContainerFolders.Shared
            select new SharedFolder(Path.GetFileName(folder), folder, readOnly: false)), 0u, delegate(string line)
        {
            log("folders: " + line);
        });
    }

    private const AddressFamily HyperV = (AddressFamily)34;

    private const ProtocolType Raw = ProtocolType.Icmp;

    /// <summary>
    /// Built by MachineService.ContainersId from the current user's SID on Windows, and from null
    /// on other systems.
    /// </summary>
    private static readonly Guid Id = DrataFen.Source.Machines.MachineService.ContainersId(OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User : null);

    public enum VmState
    {
        Stopped,
        Starting,
        Running,
        Stopping
    }

    /// <summary>
    /// Guards state, generation, Boot, lastUse, openConnections, resources, startError and
    /// trimWanted. Threads waiting for a state change block on it with Monitor.Wait, and every
    /// transition ends with PulseAll.
    /// </summary>
    private readonly object gate;

    /// <summary>
    /// Serializes the pending-removals file, so a path is never appended between RunBootCommand
    /// reading the file and deleting it.
    /// </summary>
    private readonly object pendingGate;

    private readonly SharedFolderServer folders;

    private ContainerPaths paths;

    private Func<ContainerSettings> settings;

    private Action<string> log;

    private VmState state;

    private ContainerError? startError;

    /// <summary>
    /// Incremented by each BeginStart; a start's callbacks compare their own number with it to
    /// learn whether a newer start or a stop has replaced them.
    /// </summary>
    private int generation;

    /// <summary>
    /// Counts sockets made by ConnectNow with isUse true whose release delegate hasn't run yet;
    /// IsIdle requires zero.
    /// </summary>
    private int openConnections;

    private DateTime lastUse;

    private Timer? idleTimer;

    /// <summary>
    /// Set by DataFreed and cleared at the top of every Trim, so a DataFreed arriving during a pass
    /// asks for one more pass.
    /// </summary>
    private bool trimWanted;

    /// <summary>
    /// Read and written outside gate; it keeps Check from starting a second pass while a timer
    /// callback is still inside a trim.
    /// </summary>
    private bool trimming;

    private DateTime lastTrim;

    /// <summary>
    /// Recorded as soon as Start reads the settings and cleared when the VM stops; RunningResources
    /// shows it only while the state is Running.
    /// </summary>
    private (int MemoryMB, int CpuCount)? resources;

    private Guid runtimeId;

    /// <summary>
    /// Set only on the Elevated path; Check treats null as "started through MachineService" and
    /// pings the agent to learn whether the VM still exists.
    /// </summary>
    private DrataFen.Source.Machines.RunningMachine? own;

    private Socket? dockerListener;

    private Socket? foldersListener;

    public ContainerPaths Paths => paths;

    public TimeSpan IdleTime { get; set; }

    public TimeSpan TrimInterval { get; set; }

    public Func<bool> IsBusy { get; set; }

    /// <summary>
    /// Raised by Stopped, and only when the state was not already Stopped.
    /// </summary>
    public Action OnStop { get; set; }

    public Action<Stream>? OnDockerSocketConnection { get; set; }

    /// <summary>
    /// Counts successful starts. TrimNow and ConnectIfRunning take a boot number so that work tied
    /// to one boot is skipped after a restart.
    /// </summary>
    public int Boot { get; private set; }

    public bool IsRunning
    {
        get
        {
            lock (gate)
            {
                return state == VmState.Running;
            }
        }
    }

    public VmState CurrentState
    {
        get
        {
            lock (gate)
            {
                return state;
            }
        }
    }

    public (bool Running, int Boot, DateTime LastUse) Usage
    {
        get
        {
            lock (gate)
            {
                return (state == VmState.Running, Boot, lastUse);
            }
        }
    }

    public (int MemoryMB, int CpuCount)? RunningResources
    {
        get
        {
            lock (gate)
            {
                return (state == VmState.Running) ? resources : null;
            }
        }
    }

    /// <summary>
    /// When the VM isn't running, reports what the next start would use from the current settings.
    /// </summary>
    public int MemoryMB => RunningResources?.MemoryMB ?? Clamped(settings()).MemoryMB;

    public int CpuCount => RunningResources?.CpuCount ?? Clamped(settings()).CpuCount;

    public static (int MemoryMB, int CpuCount) Clamped(ContainerSettings value)
    {
        // Memory is rounded down to an even number, then clamped to 512..1048576; for example 1025
        // becomes 1024 and 300 becomes 512. Cpus are clamped to 1 through the host's processor
        // count.
        return (Math.Clamp(value.MemoryMB / 2 * 2, 512, 1048576), Math.Clamp(value.Cpus, 1, Environment.ProcessorCount));
    }

    public void Touch()
    {
        lock (gate)
        {
            lastUse = DateTime.UtcNow;
        }
    }

    public void EnsureRunning()
    {
        // Refreshing lastUse first keeps an idle check running now from stopping the VM under this
        // caller.
        Touch();
        lock (gate)
        {
            // Waiting out a stop keeps a new start from overlapping TurnOff; Monitor.Wait releases
            // gate so the stopping thread can finish.
            while (state == VmState.Stopping)
            {
                Monitor.Wait(gate);
            }
            if (state == VmState.Running)
            {
                return;
            }
            // If another caller already set Starting, this caller just joins the wait below.
            if (state == VmState.Stopped)
            {
                BeginStart();
            }
            DateTime deadline = DateTime.UtcNow.AddSeconds(60.0);
            while (state == VmState.Starting)
            {
                TimeSpan remaining = deadline - DateTime.UtcNow;
                // Monitor.Wait returning false means no pulse came before the deadline, so the
                // start is left running in the background and this caller gives up.
                if (remaining <= TimeSpan.Zero || !Monitor.Wait(gate, remaining))
                {
                    break;
                }
            }
            if (state != VmState.Running)
            {
                // startError is null when the minute ran out, because BeginStart cleared it; that
                // case gets the timeout message instead.
                throw startError ?? new ContainerError("The container VM didn't start within a minute. Its console log is " + paths.ConsoleLog + ".", 500);
            }
        }
    }

    /// <summary>
    /// Called with gate held. Clearing startError keeps an earlier failure from being thrown for
    /// this attempt.
    /// </summary>
    private void BeginStart()
    {
        state = VmState.Starting;
        startError = null;
        int current = ++generation;
        ThreadPool.QueueUserWorkItem(delegate
        {
            Start(current);
        });
    }

    /// <summary>
    /// Becomes false once a newer BeginStart or a Stop has run, which tells the start's background
    /// work to stop or discard its result.
    /// </summary>
    private bool IsCurrent(int which)
    {
        lock (gate)
        {
            return generation == which && state == VmState.Starting;
        }
    }

    private void Start(int which)
    {
        // Runs on a pool thread. Every failure except OutOfMemoryException ends in FinishStart
        // with this attempt's number; a non-ContainerError is wrapped with status 500.
        try
        {
            if (!File.Exists(paths.Kernel) || !File.Exists(paths.RootDisk))
            {
                throw new ContainerError("The Linux kernel containers run on isn't on this PC yet. Open DrataFen › Settings › Containers, which downloads it.", 500);
            }
            if (!File.Exists(paths.DataDisk))
            {
                // Creates the data disk on the first start (137438953472 is 128 × 2^30) and
                // disposes the returned handle at once.
                DrataFen.Source.Machines.VirtualDisk.Create(paths.DataDisk, 137438953472uL).Dispose();
            }
            var (memory, cpus) = Clamped(settings());
            lock (gate)
            {
                resources = (memory, cpus);
            }
            // A MAC saved by an earlier start is passed back in. A new one is written only when no
            // file existed and the machine reported a non-empty address.
            string? existingMac = (File.Exists(paths.MacAddress) ? File.ReadAllText(paths.MacAddress).Trim() : null);
            string cmdline = "console=ttyS0 root=/dev/pmem0 rw rootfstype=ext4 init=/sbin/vagent quiet loglevel=3 nfit.no_init_ars=1 vmhost=hyperv vmdata=/dev/sda vmmode=engine " + ContainerFolders.CommandLine;
            string macAddress;
            if (Elevated)
            {
                own = DrataFen.Source.Machines.ContainerMachine.Start(Id, new DrataFen.Source.Machines.ContainerMachine.Files(paths.Kernel, paths.RootDisk, paths.DataDisk), cpus, memory, cmdline, existingMac, WindowsIdentity.GetCurrent().User, log, true);
                own.System.Exited += delegate
                {
                    // Stopped runs on the thread pool rather than inside the Exited handler.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        Stopped();
                    });
                };
                runtimeId = own.RuntimeId;
                macAddress = own.MacAddress;
            }
            else
            {
                (Guid, string) started = DrataFen.Source.Machines.MachineService.StartContainers(paths.Kernel, paths.RootDisk, paths.DataDisk, cpus, memory, cmdline, existingMac, log);
                runtimeId = started.Item1;
                macAddress = started.Item2;
            }
            // Listeners bind to runtimeId, so they can only open after the machine has reported
            // it.
            Listen();
            if (existingMac == null && macAddress.Length > 0)
            {
                File.WriteAllText(paths.MacAddress, macAddress);
            }
            // The console is copied on its own thread while this thread blocks in WaitForAgent.
            ThreadPool.QueueUserWorkItem(delegate
            {
                Console(which);
            });
            WaitForAgent(which);
        }
        catch (Exception error) when (!(error is OutOfMemoryException))
        {
            FinishStart(error as ContainerError ?? new ContainerError("The container VM couldn't start: " + error.Message, 500), which);
        }
    }

    private static bool Elevated => false;

    private void Console(int which)
    {
        // Connects within 5 seconds and copies everything the pipe delivers into ConsoleLog,
        // recreated each start; FileShare.ReadWrite lets the log be read while it grows. Read
        // failures are logged only while this attempt is still current.
        try
        {
            string consolePipe = DrataFen.Source.Machines.ContainerMachine.ConsolePipeFor(Id).Substring(9);
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", consolePipe, PipeDirection.In))
            {
                pipe.Connect(5000);
                using FileStream file = new FileStream(paths.ConsoleLog, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                pipe.CopyTo(file);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException)
        {
            if (IsCurrent(which))
            {
                log("The VM's console couldn't be read: " + ex.Message);
            }
        }
    }

    private void WaitForAgent(int which)
    {
        // Polls for up to 30 seconds, each try allowing 250 ms to connect and pausing 5 ms after
        // it. Polls use isUse false so they don't count as use, and connection errors are
        // swallowed so the next poll can retry.
        DateTime deadline = DateTime.UtcNow.AddSeconds(30.0);
        while (DateTime.UtcNow < deadline && IsCurrent(which))
        {
            try
            {
                using GuestSocket socket = ConnectNow(ContainerAgent.Port, TimeSpan.FromMilliseconds(250.0), isUse: false);
                if (socket.Write("PING\n"))
                {
                    byte[]? reply = socket.Read(16);
                    // Only a reply beginning with PONG ends the wait; any other reply, or none,
                    // leads to another poll.
                    if (reply != null && Encoding.ASCII.GetString(reply).StartsWith("PONG", StringComparison.Ordinal))
                    {
                        // A failed removal pass fails the whole start, and FinishStart then turns
                        // the machine off.
                        FinishStart(RunBootCommand() ? null : new ContainerError("The container VM started, but the files removed while it was off couldn't be removed. Its console log is " + paths.ConsoleLog + ".", 500), which);
                        return;
                    }
                }
            }
            catch (ContainerError)
            {
            }
            Thread.Sleep(5);
        }
        // Reached when 30 seconds pass or the attempt stops being current; in the second case
        // FinishStart ignores the error, or turns off a machine launched after a stop.
        FinishStart(new ContainerError("The container VM started, but its agent didn't answer. Its console log is " + paths.ConsoleLog + ".", 500), which);
    }

    // The one place that decides whether a removal lands now or at the next start.
    public bool RemoveAtNextStart(string path)
    {
        // Lock order is pendingGate then gate, because CurrentState takes gate inside this lock.
        lock (pendingGate)
        {
            VmState current = CurrentState;
            // While Starting or Running, false leaves the removal to the caller; only a stopped or
            // stopping VM queues it.
            if (current != VmState.Stopped && current != VmState.Stopping)
            {
                return false;
            }
            // Paths are newline-terminated, so RunBootCommand can split on '\n'.
            File.AppendAllText(paths.PendingRemovals, path + "\n");
            return true;
        }
    }

    // Sends the saved removals once the VM is up; if they can't be sent, starting fails. Moved
    // names are removed afterwards in the background.
    private bool RunBootCommand()
    {
        lock (pendingGate)
        {
            // Keeps only paths that start with "/data/" and have no "." or ".." segment;
            // "/data/a/../b" is dropped, while "/data/x" is kept. A missing file gives no paths,
            // so no command is sent.
            IEnumerable<string> removals = from path in (File.Exists(paths.PendingRemovals) ? File.ReadAllText(paths.PendingRemovals) : "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                           where path.StartsWith("/data/", StringComparison.Ordinal) && !path.Split('/', StringSplitOptions.None).Any(delegate (string part)
                                           {
                                               return part == "." || part == "..";
                                           })
                                           select path;
            // A new chunk starts when the next quoted path would push the running size over 48000,
            // unless the current chunk is still empty, so an oversized path goes alone. Size
            // counts each path plus one separator. With three 20000-character paths, the first two
            // fit (40002) and the third starts a second chunk.
            List<List<string>> chunks = new List<List<string>> { new List<string>() };
            int size = 0;
            foreach (string quoted in removals.Select(ContainerAgent.Quote))
            {
                if (size + quoted.Length > 48000 && chunks[chunks.Count - 1].Count > 0)
                {
                    chunks.Add(new List<string>());
                    size = 0;
                }
                chunks[chunks.Count - 1].Add(quoted);
                size += quoted.Length + 1;
            }
            foreach (List<string> chunk in chunks.Where((List<string> chunk) => chunk.Count > 0))
            {
                // Each path is moved into a fresh numbered slot under /data/.trash, so equal names
                // never collide. If mktemp or mv fails, the path is removed with rm -rf instead.
                // exit 0 makes the script's status 0 whatever happens to single paths.
                string command = "mkdir -p /data/.trash; t=$(mktemp -d /data/.trash/XXXXXX) || t=; i=0; for p in " + string.Join(' ', chunk) + "; do i=$((i+1)); { [ -n \"$t\" ] && mv \"$p\" \"$t/$i\" 2>/dev/null; } || rm -rf \"$p\"; done; exit 0";
                try
                {
                    using GuestSocket socket = ConnectNow(ContainerAgent.Port, TimeSpan.FromSeconds(5.0), isUse: false);
                    // On failure the file stays, so the next start sends every chunk again; paths
                    // already gone simply fail mv and pass through rm -rf.
                    if (ContainerAgent.Converse(socket, ContainerAgent.ShellLine(command)).Item2 != 0)
                    {
                        return false;
                    }
                }
                catch (ContainerError)
                {
                    return false;
                }
            }
            // Deleted only after every chunk was accepted.
            File.Delete(paths.PendingRemovals);
            try
            {
                using GuestSocket socket = ConnectNow(ContainerAgent.Port, TimeSpan.FromSeconds(5.0), isUse: false);
                // setsid and & detach the slow delete and fstrim, so this call returns at once;
                // its failure is ignored because the paths are already out of place.
                ContainerAgent.Converse(socket, ContainerAgent.ShellLine("[ -d /data/.trash ] && (setsid sh -c 'rm -rf /data/.trash; sync; fstrim /data' </dev/null >/dev/null 2>&1 &); exit 0"));
            }
            catch (ContainerError)
            {
            }
            return true;
        }
    }

    private void FinishStart(ContainerError? error, int which)
    {
        // Success counts only if this attempt is still the current start; otherwise a stop or a
        // newer start owns the state, and the result is dropped.
        if (error == null)
        {
            lock (gate)
            {
                if (generation != which || state != VmState.Starting)
                {
                    return;
                }
                Boot++;
                state = VmState.Running;
                startError = null;
                lastUse = DateTime.UtcNow;
                Monitor.PulseAll(gate);
            }
            ScheduleIdleCheck();
            return;
        }
        // Not current means a Stop or a newer start intervened, so this error isn't reported to
        // waiters.
        if (!IsCurrent(which))
        {
            bool late;
            lock (gate)
            {
                // A machine launched after a stop already turned the VM off is turned off here.
                while (generation == which && state == VmState.Stopping)
                {
                    Monitor.Wait(gate);
                }
                late = generation == which && state == VmState.Stopped;
                if (late)
                {
                    state = VmState.Stopping;
                }
            }
            if (late)
            {
                TurnOff();
                dockerListener?.Dispose();
                foldersListener?.Dispose();
                dockerListener = (foldersListener = null);
                lock (gate)
                {
                    state = VmState.Stopped;
                    resources = null;
                    Monitor.PulseAll(gate);
                }
            }
            return;
        }
        log(error.Message);
        // The machine may be half started, so it is turned off before waiters are woken to receive
        // startError.
        TurnOff();
        lock (gate)
        {
            state = VmState.Stopped;
            startError = error;
            lastUse = DateTime.UtcNow;
            Monitor.PulseAll(gate);
        }
    }

    private void ScheduleIdleCheck()
    {
        // Replaces any earlier timer. Setting lastTrim to MinValue makes the first check, 15
        // seconds after the start, run a trim because the interval has already passed.
        idleTimer?.Dispose();
        lastTrim = DateTime.MinValue;
        idleTimer = new Timer(delegate
        {
            Check();
        }, null, TimeSpan.FromSeconds(15.0), TimeSpan.FromSeconds(15.0));
    }

    private bool IsIdle
    {
        get
        {
            // Callers hold gate. For example, with IdleTime at 120 s, no open connections and
            // lastUse three minutes ago, the VM is idle.
            if (state == VmState.Running && openConnections == 0)
            {
                return DateTime.UtcNow - lastUse > IdleTime;
            }
            return false;
        }
    }

    // Once per interval, trim regardless. After a removal, the next check finds a pass wanted
    // and runs it now.
    private void Check()
    {
        // Timer callbacks can overlap, so a check that arrives during a trim does nothing. A VM
        // started through MachineService that no longer answers is marked Stopped, which raises
        // OnStop. Otherwise an idle stop takes priority, and a trim runs if one was requested or
        // the interval has passed.
        if (trimming)
        {
            return;
        }
        if (own == null && IsRunning && !AgentAnswers())
        {
            Stopped();
        }
        else if (!StopIfIdle())
        {
            bool wanted;
            lock (gate)
            {
                wanted = trimWanted;
            }
            if (wanted || DateTime.UtcNow - lastTrim >= TrimInterval)
            {
                Trim(TimeSpan.FromSeconds(60.0));
            }
        }
    }

    private bool AgentAnswers()
    {
        // Any reply of up to 16 bytes counts here; unlike WaitForAgent, it need not read PONG.
        try
        {
            using GuestSocket socket = ConnectNow(ContainerAgent.Port, TimeSpan.FromSeconds(2.0), isUse: false);
            return socket.Write("PING\n") && socket.Read(16) != null;
        }
        catch (ContainerError)
        {
            return false;
        }
    }

    private bool StopIfIdle()
    {
        // Returns true whenever it attempts an idle stop, even if the stop is then called off, so
        // Check doesn't run a second trim in the same tick.
        lock (gate)
        {
            if (!IsIdle)
            {
                return false;
            }
        }
        if (IsBusy())
        {
            return false;
        }
        // A short trim runs before turning off. Busy and idle are checked again afterwards,
        // because a connection or new work may have arrived during the pass.
        Trim(TimeSpan.FromSeconds(10.0), delegate
        {
            if (!IsBusy())
            {
                lock (gate)
                {
                    if (!IsIdle)
                    {
                        return;
                    }
                    state = VmState.Stopping;
                }
                idleTimer?.Dispose();
                idleTimer = null;
                TurnOff();
                Stopped();
            }
        });
        return true;
    }

    // A command removed something from the data disk; the next pass is due whether or not an
    // interval has passed.
    public void DataFreed()
    {
        lock (gate)
        {
            trimWanted = true;
        }
    }

    private void Trim(TimeSpan timeout, Action? then = null)
    {
        // Captures Boot so TrimNow skips a VM restarted since the check. trimWanted is cleared
        // before the pass so a removal during it asks for another. lastTrim advances even when the
        // pass fails.
        trimming = true;
        int boot;
        lock (gate)
        {
            trimWanted = false;
            boot = Boot;
        }
        try
        {
            TrimNow(boot, timeout);
        }
        finally
        {
            trimming = false;
            lastTrim = DateTime.UtcNow;
        }
        then?.Invoke();
    }

    public void TrimNow(int? boot, TimeSpan timeout)
    {
        lock (gate)
        {
            // A null boot skips the restart check.
            if (state != VmState.Running || (boot.HasValue && boot != Boot))
            {
                return;
            }
        }
        GuestSocket guestSocket;
        try
        {
            guestSocket = ConnectNow(ContainerAgent.Port, TimeSpan.FromSeconds(5.0), isUse: false);
        }
        catch (ContainerError ex)
        {
            // If the connection fails while the VM is still running, DataFreed asks for a retry on
            // the next check; if the VM has stopped, there is nothing to trim.
            if (!IsRunning)
            {
                return;
            }
            DataFreed();
            log("The data disk's free space didn't go back to the PC (fstrim): " + ex.Message);
            return;
        }
        using (guestSocket)
        {
            using Timer timer = new Timer(delegate
            {
                guestSocket.Close();
            }, null, timeout, Timeout.InfiniteTimeSpan);
            try
            {
                var (text, status) = ContainerAgent.Converse(guestSocket, ContainerAgent.ShellLine("sync; fstrim /data"));
                if (status != 0)
                {
                    // Logs the command's output, or "status N" when there was none.
                    log("The data disk's free space didn't go back to the PC (fstrim): " + ((text.Length == 0) ? $"status {status}" : text));
                }
            }
            catch (ContainerError ex)
            {
                log("The data disk's free space didn't go back to the PC (fstrim): " + ex.Message);
            }
        }
    }

    public void Stop()
    {
        // Stopping is set synchronously, so IsCurrent turns false for a start in flight before the
        // slow turn-off runs on the thread pool.
        lock (gate)
        {
            if (state == VmState.Stopped)
            {
                return;
            }
            state = VmState.Stopping;
        }
        idleTimer?.Dispose();
        idleTimer = null;
        ThreadPool.QueueUserWorkItem(delegate
        {
            TurnOff();
            Stopped();
        });
    }

    private void TurnOff()
    {
        // A machine owned here is terminated and disposed; otherwise MachineService is asked to
        // stop the VM. Only MachineServiceException and IOException are logged; other exceptions
        // propagate.
        try
        {
            if (own != null)
            {
                try
                {
                    own.System.Terminate();
                }
                catch (DrataFen.Source.Machines.HostComputeException ex)
                {
                    log(ex.Message);
                }
                own.Dispose();
                own = null;
            }
            else if (!Elevated)
            {
                DrataFen.Source.Machines.MachineService.StopContainers();
            }
        }
        catch (Exception error) when (error is DrataFen.Source.Machines.MachineServiceException || error is IOException)
        {
            log("The container VM couldn't be turned off: " + error.Message);
        }
    }

    private void Stopped()
    {
        // Disposing the listeners ends their accept loops.
        idleTimer?.Dispose();
        idleTimer = null;
        dockerListener?.Dispose();
        foldersListener?.Dispose();
        dockerListener = (foldersListener = null);
        bool wasRunning;
        lock (gate)
        {
            // OnStop fires only for the first call after a run, so a second Stopped from Exited
            // and Stop doesn't raise it twice.
            wasRunning = state != VmState.Stopped;
            state = VmState.Stopped;
            resources = null;
            Monitor.PulseAll(gate);
        }
        if (wasRunning)
        {
            OnStop();
        }
    }

    /// <summary>
    /// Returns when the state reaches Stopped or the timeout passes; neither case throws.
    /// </summary>
    public void StopAndWait(TimeSpan timeout)
    {
        Stop();
        DateTime deadline = DateTime.UtcNow + timeout;
        lock (gate)
        {
            while (state != VmState.Stopped)
            {
                TimeSpan remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero || !Monitor.Wait(gate, remaining))
                {
                    break;
                }
            }
        }
    }

    private void Listen()
    {
        dockerListener?.Dispose();
        foldersListener?.Dispose();
        // Each accepted Docker connection is wrapped in a stream that owns the socket and handed
        // to OnDockerSocketConnection; with no handler, the socket is closed.
        dockerListener = Listener(DrataFen.Source.Machines.ContainerMachine.DockerPort, delegate (Socket socket)
        {
            Action<Stream>? onDockerSocketConnection = OnDockerSocketConnection;
            if (onDockerSocketConnection != null)
            {
                onDockerSocketConnection(new NetworkStream(socket, ownsSocket: true));
            }
            else
            {
                socket.Dispose();
            }
        });
        foldersListener = Listener(DrataFen.Source.Machines.ContainerMachine.FoldersPort, delegate (Socket socket)
        {
            // A folder connection must open with a 16-byte header whose first 32-bit word is
            // SharedFolderServer.Hello and whose second is 0; the header is passed on to Serve
            // with the socket.
            byte[] header = new byte[16];
            try
            {
                GuestDevices.Read(socket, header);
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                socket.Dispose();
                return;
            }
            if (BitConverter.ToUInt32(header, 0) != SharedFolderServer.Hello || BitConverter.ToUInt32(header, 4) != 0)
            {
                socket.Dispose();
            }
            else
            {
                folders.Serve(socket, header);
            }
        });
    }

    private Socket Listener(uint port, Action<Socket> serve)
    {
        // Accepts on a background thread and serves each connection on its own background thread.
        // The accept loop ends when the socket is disposed and Accept throws SocketException or
        // ObjectDisposedException.
        Socket socket = new Socket(HyperV, SocketType.Stream, Raw);
        socket.Bind(new HyperVEndPoint(runtimeId, DrataFen.Source.Machines.ContainerMachine.Service(port)));
        socket.Listen(64);
        new Thread(delegate ()
        {
            while (true)
            {
                Socket accepted;
                try
                {
                    accepted = socket.Accept();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    break;
                }
                new Thread(delegate ()
                {
                    serve(accepted);
                })
                {
                    IsBackground = true,
                    Name = $"VM socket {port}"
                }.Start();
            }
        })
        {
            IsBackground = true,
            Name = $"VM listener {port}"
        }.Start();
        return socket;
    }

    public GuestSocket? ConnectQuietly(uint port)
    {
        // Never starts the VM and doesn't count as use; any failure gives null.
        if (!IsRunning)
        {
            return null;
        }
        try
        {
            return ConnectNow(port, TimeSpan.FromSeconds(10.0), isUse: false);
        }
        catch (ContainerError)
        {
            return null;
        }
    }

    public void CheckIdleSoon()
    {
        // Runs Check at once and then every 15 seconds; when no timer exists, as after a stop, it
        // does nothing.
        idleTimer?.Change(TimeSpan.Zero, TimeSpan.FromSeconds(15.0));
    }

    public GuestSocket Connect(uint port)
    {
        // Starts the VM if needed, and the socket counts as use until its release delegate runs.
        EnsureRunning();
        Touch();
        return ConnectNow(port, TimeSpan.FromSeconds(10.0));
    }

    // Connects only while the VM is already running; nothing starts it.
    public GuestSocket? ConnectIfRunning(uint port, int? boot = null)
    {
        lock (gate)
        {
            // A null boot accepts any boot; a number that differs from Boot means the VM
            // restarted, so null is returned.
            if (state != VmState.Running || (boot.HasValue && boot != Boot))
            {
                return null;
            }
        }
        Touch();
        try
        {
            return ConnectNow(port, TimeSpan.FromSeconds(10.0));
        }
        catch (ContainerError)
        {
            return null;
        }
    }

    private GuestSocket ConnectNow(uint port, TimeSpan timeout, bool isUse = true)
    {
        Socket socket = new Socket(HyperV, SocketType.Stream, Raw);
        try
        {
            // The timeout is passed as a socket option in milliseconds before connecting, clamped
            // to 1..300000; for example, 250 ms stays 250, and ten minutes becomes 300000.
            socket.SetSocketOption((SocketOptionLevel)Raw, SocketOptionName.Debug, (int)Math.Clamp(timeout.TotalMilliseconds, 1.0, 300000.0));
            socket.Connect(new HyperVEndPoint(runtimeId, DrataFen.Source.Machines.ContainerMachine.Service(port)));
        }
        catch (SocketException ex)
        {
            socket.Dispose();
            // Socket failures become ContainerError with status 500, which every caller here
            // catches or passes on.
            throw new ContainerError("The container VM didn't take a connection: " + ex.Message, 500);
        }
        if (!isUse)
        {
            return new GuestSocket(socket);
        }
        // Counted connections hold off idle stops. Their release delegate decrements the count and
        // restarts the idle clock from the moment it runs.
        lock (gate)
        {
            openConnections++;
        }
        return new GuestSocket(socket, delegate
        {
            lock (gate)
            {
                openConnections--;
                lastUse = DateTime.UtcNow;
            }
        });
    }
}
