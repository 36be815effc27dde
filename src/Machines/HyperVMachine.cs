using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

/// <summary>
/// A Hyper-V machine in a folder of its own: its disk, its guest state, and its settings.
/// This understands a few simple things, not all of Hyper-V configuration.
/// </summary>
internal sealed class HyperVMachine(string folder, HyperVMachineSettings settings)
{
    public HyperVMachine(string folder) : this(folder, HyperVMachineSettings.Load(folder)) { }

    public string Folder { get; } = folder;
    public HyperVMachineSettings Settings { get; } = settings;
    private string Id => Settings.Id.ToString();

    private string DiskPath => Path.Combine(Folder, Settings.Disk);
    private string GuestState => Path.Combine(Folder, GuestStateFile);
    private string RuntimeState => Path.Combine(Folder, RuntimeStateFile);

    /// <summary>The named pipe of the basic console's video.</summary>
    public string ConsolePipe => ConsolePipeFor(Settings.Id);
    public static string ConsolePipeFor(Guid id) => $@"\\.\pipe\DrataFen-{id}.BasicSession";

    /// <summary>The named pipe of the enhanced session's video.</summary>
    public string EnhancedPipe => EnhancedPipeFor(Settings.Id);
    public static string EnhancedPipeFor(Guid id) => $@"\\.\pipe\DrataFen-{id}.EnhancedSession";

    private static readonly Guid WindowsSecureBoot = new("1734c6e8-3154-4dda-ba5f-a874cc483422");
    /// <summary>The program that started this VM.</summary>
    private const string Owner = "DrataFen";

    /// <summary>The guest state file.</summary>
    public const string GuestStateFile = "Machine.vmgs";
    /// <summary>The runtime state file.</summary>
    public const string RuntimeStateFile = "Machine.vmrs";
    /// <summary>Its state when saved. This is what makes it go on instead of rebooting.</summary>
    public const string SavedStateFile = "Saved.vmrs";
    /// <summary>Checkpoints are kept here.</summary>
    public const string SnapshotsFolder = "Snapshots";

    /// <summary>The request that mirrors the PC's GPU into the VM.</summary>
    private const string GpuRequest =
        "{\"ResourcePath\":\"VirtualMachine/ComputeTopology/Gpu\",\"RequestType\":\"Update\",\"Settings\":{\"AssignmentMode\":\"Mirror\",\"AllowVendorExtension\":true}}";

    public static readonly Guid DisplayService = new("0000ca49-facb-11e6-bd58-64006a7986d3");

    /// <summary>Starts it.</summary>
    /// <param name="user">The user let into its consoles and sockets.</param>
    /// <param name="restore">A saved state file to go on from, instead of booting.</param>
    public RunningMachine Start(SecurityIdentifier user, Action<string> log, bool prepareFiles = true,
        string? restore = null)
    {
        // A system still registered under this ID would make Create fail, so it is cleared first,
        // but only if this program owns it.
        using (ComputeSystem? present = ComputeSystem.Open(Id))
        {
            if (present != null)
            {
                // A missing or unreadable owner comes out null, which never matches, so the VM is
                // left alone and this throws.
                string? owner = JsonNode.Parse(present.Properties())?["Owner"]?.ToString();
                if (owner != Owner)
                    throw new IOException(
                        $"Hyper-V runs another program's VM with this one's ID ({owner}).");

                log($"A VM was left under this ID: turning it off.");
                // A failed Terminate is only logged; Create below then reports whether the ID is
                // still taken.
                try { present.Terminate(); }
                catch (HostComputeException error) { log(error.Message); }
            }
        }

        if (prepareFiles)
        {
            if (!File.Exists(GuestState)) ComputeSystem.CreateGuestStateFile(GuestState);
            if (!File.Exists(RuntimeState)) ComputeSystem.CreateRuntimeStateFile(RuntimeState);
            // Hyper-V won't open a file the SYSTEM worker can't.
            IEnumerable<string> grants = new[] { DiskPath, GuestState, RuntimeState }
                .Concat(Settings.Media).Concat(DiskParents(DiskPath));
            // The saved state file is read by the same worker, so it needs access too, but only
            // when going on from it.
            foreach (string file in restore == null ? grants : grants.Append(restore))
                ComputeSystem.GrantAccess(Id, file);
        }

        (Guid endpoint, string mac) =
            HostNetwork.CreateEndpoint($"DrataFen {Settings.Name}", Settings.MacAddress, EndpointId(Settings.Id));
        ComputeSystem system;
        try
        {
            system = ComputeSystem.Create(Id, Document(endpoint, mac, user, restore));
            try { system.Start(); }
            // A system that failed to start gives itself up.
            catch { system.Dispose(); throw; }
        }
        catch
        {
            // Without this, a failed Create or Start would leave the endpoint behind; it is made
            // first because the document needs its ID and MAC.
            HostNetwork.DeleteEndpoint(endpoint);
            throw;
        }

        log(restore == null
            ? $"Started “{Settings.Name}” ({Id}), its console on {ConsolePipe}."
            : $"“{Settings.Name}” ({Id}) goes on from its saved state, its console on {ConsolePipe}.");

        // Adding a GPU to a VM that's on is allowed; adding it when it starts isn't.
        // So it's added afterwards, like New-VMGpuPartitionAdapter on a Start-VM.
        if (Settings.Gpu && restore == null)
        {
            try
            {
                // A GPU that can't go in only costs the VM its GPU; it still runs.
                system.Modify(GpuRequest);
                log("The PC's GPU is in it (GPU-PV).");
            }
            catch (HostComputeException error) { log("The PC's GPU couldn't go in: " + error.Message); }
        }
        // The runtime ID is asked for after the GPU request, once the system is running.
        return new RunningMachine(system, endpoint, mac, RuntimeIdOf(system));
    }

    /// <summary>The ID Hyper-V reports for the running system.</summary>
    private Guid RuntimeIdOf(ComputeSystem system)
    {
        try
        {
            if (Guid.TryParse(JsonNode.Parse(system.Properties())?["RuntimeId"]?.ToString(), out Guid runtime))
                return runtime;
        }
        catch (Exception error) when (error is HostComputeException or JsonException) { }
        // When the properties can't be read or hold no GUID, the machine's own ID stands in for
        // the runtime ID.
        return Settings.Id;
    }

    /// <summary>The machine as the compute service reads it.</summary>
    public string Document(Guid endpoint, string mac, SecurityIdentifier user, string? restore = null)
    {
        // The disk comes first, so Linux sees it as the first hard disk.
        var attachments = new JsonObject();
        int slot = 0;
        // Slot numbers are the attachments' keys: the disk is always "0", and the media follow in
        // the order of Settings.Media, from "1" up.
        attachments[(slot++).ToString()] = new JsonObject { ["Type"] = "VirtualDisk", ["Path"] = DiskPath };
        foreach (string media in Settings.Media)
            attachments[(slot++).ToString()] = new JsonObject { ["Type"] = "Iso", ["Path"] = media };

        var uefi = new JsonObject();
        // Without secure boot the Uefi object stays empty and the firmware's defaults apply.
        if (Settings.SecureBoot)
        {
            uefi["ApplySecureBootTemplate"] = "Apply";
            uefi["SecureBootTemplateId"] = WindowsSecureBoot.ToString();
        }

        var machine = new JsonObject
        {
            ["Chipset"] = new JsonObject
            {
                ["Uefi"] = uefi,
            },
            ["ComputeTopology"] = new JsonObject
            {
                ["Memory"] = new JsonObject
                {
                    ["SizeInMB"] = Settings.MemoryMB,
                    // This memory is taken away from the host as it's counted, so no more
                    // can be promised to the VMs than the PC has. What's in use is what
                    // matters.
                    ["AllowOvercommit"] = !Settings.PhysicalMemory,
                },
                ["Processor"] = Settings.NestedVirtualization
                    ? new JsonObject { ["Count"] = Settings.Processors, ["ExposeVirtualizationExtensions"] = true }
                    : new JsonObject { ["Count"] = Settings.Processors },
            },
            ["Devices"] = FinishDevices(user, endpoint, mac, attachments),
            // Where its state is kept. The machine itself is this folder.
            ["GuestState"] = new JsonObject
            {
                ["GuestStateFilePath"] = GuestState,
                ["RuntimeStateFilePath"] = RuntimeState,
            },
            ["Services"] = new JsonObject
            {
                ["Heartbeat"] = new JsonObject(),
                ["Shutdown"] = new JsonObject(),
                ["Timesync"] = new JsonObject(),
            },
        };
        // Windows 11 won't install without it. Its state is kept in the guest state file only.
        if (Settings.Tpm)
            machine["SecuritySettings"] = new JsonObject
            {
                ["EnableTpm"] = true,
                ["Isolation"] = new JsonObject { ["IsolationType"] = "GuestStateOnly" },
            };
        // With a restore file, the compute service goes on from that state instead of booting the
        // disk.
        if (restore != null)
            machine["RestoreState"] = new JsonObject { ["SaveStateFilePath"] = restore };

        // Because ShouldTerminateOnLastHandleClosed is set, the VM stops when the last handle to
        // it closes, so the RunningMachine's handle keeps it alive.
        var document = new JsonObject
        {
            ["SchemaVersion"] = new JsonObject { ["Major"] = 2, ["Minor"] = 5 },
            ["Owner"] = Owner,
            ["ShouldTerminateOnLastHandleClosed"] = true,
            ["VirtualMachine"] = machine,
        };
        return document.ToJsonString();
    }

    /// <summary>
    /// Only the SID passed in is listed, so only that user may open the console pipe.
    /// </summary>
    private static JsonObject Console(string pipe, SecurityIdentifier user) =>
        new JsonObject
        {
            ["AccessSids"] = new JsonArray(user.Value),
            ["NamedPipe"] = pipe,
        };

    /// <summary>The machine's devices.</summary>
    private JsonObject FinishDevices(SecurityIdentifier user, Guid endpoint, string mac, JsonObject attachments) =>
        new JsonObject
        {
            ["Scsi"] = new JsonObject { [Owner] = new JsonObject { ["Attachments"] = attachments } },
            ["NetworkAdapters"] = new JsonObject
            {
                [endpoint.ToString()] = new JsonObject { ["EndpointId"] = endpoint.ToString(), ["MacAddress"] = mac },
            },
            ["VideoMonitor"] = new JsonObject
            {
                ["HorizontalResolution"] = Settings.Width,
                ["VerticalResolution"] = Settings.Height,
                ["ConnectionOptions"] = Console(ConsolePipe, user),
            },
            ["EnhancedModeVideo"] = new JsonObject { ["ConnectionOptions"] = Console(EnhancedPipe, user) },
            ["Keyboard"] = new JsonObject(),
            ["Mouse"] = new JsonObject(),
            // The guest's services the host may bind, and who may bind them.
            ["HvSocket"] = new JsonObject
            {
                ["HvSocketConfig"] = new JsonObject
                {
                    ["ServiceTable"] = new JsonObject
                    {
                        [GuestTools.Service.ToString()] = new JsonObject { ["BindSecurityDescriptor"] = Listeners(user) },
                        [DisplayService.ToString()] = new JsonObject { ["BindSecurityDescriptor"] = Listeners(user) },
                    },
                },
            },
        };

    /// <summary>
    /// Who may talk to the guest. The system itself, administrators, and the one who started the
    /// VM.
    /// </summary>
    private static string Listeners(SecurityIdentifier user) =>
        $"D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;{user.Value})";

    /// <summary>
    /// Suspends the VM: pauses it, saves its state to a file, and stops it. The file is what
    /// makes it go on again rather than rebooting.
    /// </summary>
    public static void Suspend(ComputeSystem system, string file, Action<string> log)
    {
        // Pausing first keeps the guest from changing while its state is written.
        system.Pause("{\"SuspensionLevel\":\"Suspend\",\"HostedNotification\":{\"Reason\":\"Save\"}}");
        try
        {
            system.Save(new JsonObject
            {
                ["SaveType"] = "ToFile",
                ["SaveStateFilePath"] = file,
            }.ToJsonString());
        }
        catch (HostComputeException error)
        {
            // Otherwise it'd be left paused.
            log($"It couldn't be saved: {error.Message}");
            // The VM is resumed so a failed save doesn't leave it paused; the save error is still
            // thrown.
            try { system.Resume(); }
            catch (HostComputeException stillError) { log($"It couldn't go on either: {stillError.Message}"); }
            throw;
        }
        log("Saved its state.");
        // It is stopped only after a save that succeeded, so the saved file always holds its last
        // state.
        system.Terminate();
    }

    /// <summary>
    /// The ID the network card's endpoint is under: the same machine always gets the same one
    /// back, but no two machines share.
    /// </summary>
    public static Guid EndpointId(Guid machine)
    {
        ReadOnlySpan<byte> salt = "DrataFen network card"u8;
        byte[] seed = [.. machine.ToByteArray(), .. salt];
        // The first 16 bytes of the hash make the GUID, so the same machine ID always gives the
        // same endpoint ID, and the salt keeps it from matching a hash of the machine ID alone.
        return new Guid(System.Security.Cryptography.SHA256.HashData(seed).AsSpan(0, 16));
    }

    /// <summary>The disks this one builds on, down to the base.</summary>
    public static IReadOnlyList<string> DiskParents(string disk)
    {
        var parents = new List<string>();
        string path = disk;
        // The cap of 256 parents keeps a chain that loops back on itself from running forever; a
        // longer chain is cut off there without an error.
        while (parents.Count < 256)
        {
            using Microsoft.Win32.SafeHandles.SafeFileHandle handle = VirtualDisk.Open(path, true);
            string? parent = VirtualDisk.Parent(handle);
            // A disk with no parent is the base, so the list ends there; a disk with no parents
            // gives an empty list.
            if (parent == null) break;
            parents.Add(parent);
            path = parent;
        }
        return parents;
    }
}
