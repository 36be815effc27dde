using System.Linq;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

/// The containers' host: the one document the containers' VM is created from, and starting that VM.
static class ContainerMachine
{
    /// Its owner, as the compute service records it.
    private const string Owner = "DrataFen";

    /// <summary>
    /// 1 MiB (1024 × 1024), the boundary the root's limit is rounded to.
    /// </summary>
    private const long Megabyte = 1048576;

    /// The VM's sockets: the guest agent's, the Docker connection's and the folder shares' ports.
    public const uint
        AgentPort = 1024,
        DockerPort = 2376,
        FoldersPort = 51785
    ;

    /// The VM's socket service ID for a port: `<port>` then `-facb-11e6-bd58-64006a7986d3`.
    public static System.Guid Service(uint port) => new($"{port:x8}-facb-11e6-bd58-64006a7986d3");

    /// The VM's COM1 pipe.
    public static string ConsolePipeFor(System.Guid id) => $@"\\.\pipe\DrataFen-{id}.Console";

    /// Its document, as JSON, the way the Hyper-V compute API creates a VM (SchemaVersion 2.5): a directly booted Linux kernel, the data disk on SCSI,
    /// the root on a persistent memory device, one network adapter, the console on COM1 and the sockets restricted to `user`.
    public static string Document(
        System.Guid id, Files files,
        int processors, int memoryMB, string commandLine,
        System.Guid endpoint, string mac, System.Security.Principal.SecurityIdentifier user
    )
    {
        // The same descriptor guards the default bind and connect rights and each listed port, so
        // only SYSTEM, Administrators and `user` reach any socket of the VM.
        var sockets = Sockets(user);
        var services = new JsonObject();
        // Each port becomes its own service ID; for example, DockerPort 2376 is 0x948, giving
        // `00000948-facb-11e6-bd58-64006a7986d3`.
        foreach (var port in new[] { AgentPort, DockerPort, FoldersPort })
            services[Service(port).ToString()] = new JsonObject {
                ["BindSecurityDescriptor"] = sockets,
                ["ConnectSecurityDescriptor"] = sockets
            };
        // StopOnReset makes a guest reboot stop the VM, so it never restarts itself with stale
        // settings.
        var machine = new JsonObject {
            ["StopOnReset"] = true,
            ["Chipset"] = new JsonObject {
                ["UseUtc"] = true,
                ["LinuxKernelDirect"] = new JsonObject {
                    ["KernelFilePath"] = files.Kernel,
                    ["KernelCmdLine"] = CheckedCommandLine(commandLine)
                }
            },
            ["ComputeTopology"] = new JsonObject {
                ["Memory"] = new JsonObject {
                    ["SizeInMB"] = memoryMB,
                    ["AllowOvercommit"] = true,
                    ["EnableDeferredCommit"] = true
                },
                ["Processor"] = new JsonObject { ["Count"] = processors }
            },
            ["Devices"] = new JsonObject {
                ["Scsi"] = new JsonObject {
                    [Owner] = new JsonObject {
                        ["Attachments"] = new JsonObject {
                            ["0"] = new JsonObject { ["Type"] = "VirtualDisk", ["Path"] = files.Data }
                        }
                    }
                },
                ["VirtualPMem"] = new JsonObject {
                    ["MaximumCount"] = 1,
                    ["MaximumSizeBytes"] = RootLimit(files.Root),
                    ["Devices"] = new JsonObject {
                        ["0"] = new JsonObject {
                            ["HostPath"] = files.Root,
                            ["ReadOnly"] = false,
                            ["ImageFormat"] = "Vhd1"
                        }
                    }
                },
                ["NetworkAdapters"] = new JsonObject {
                    [endpoint.ToString()] = new JsonObject { ["EndpointId"] = endpoint.ToString(), ["MacAddress"] = mac }
                },
                ["ComPorts"] = new JsonObject {
                    ["0"] = new JsonObject { ["NamedPipe"] = ConsolePipeFor(id) }
                },
                ["HvSocket"] = new JsonObject {
                    ["HvSocketConfig"] = new JsonObject {
                        ["DefaultBindSecurityDescriptor"] = sockets,
                        ["DefaultConnectSecurityDescriptor"] = sockets,
                        ["ServiceTable"] = services
                    }
                }
            }
        };
        // With ShouldTerminateOnLastHandleClosed set, the VM ends once the last handle to it is
        // closed, including the one held by RunningMachine.
        return new JsonObject {
            ["SchemaVersion"] = new JsonObject { ["Major"] = 2, ["Minor"] = 5 },
            ["Owner"] = Owner,
            ["ShouldTerminateOnLastHandleClosed"] = true,
            ["VirtualMachine"] = machine
        }.ToJsonString();
    }

    /// Its VM: creates and starts it. A VM left under the same ID is terminated first, refusing when its owner isn't this program. The endpoint is made first,
    /// and deleted again when the VM fails to start.
    public static RunningMachine Start(
        System.Guid id, Files files, int processors, int memoryMB, string commandLine,
        string? macAddress, System.Security.Principal.SecurityIdentifier user, System.Action<string> log,
        bool grantFiles
    )
    {
        // Before anything is created: a VM left running under this ID would make Create fail. Only
        // a VM whose recorded Owner is this program's is terminated; a missing or different owner
        // throws and leaves that VM alone.
        if (ComputeSystem.Open(id.ToString()) is { } leftover) using (leftover) {
            var leftoverOwner = JsonNode.Parse(leftover.Properties())?["Owner"]?.ToString();
            if (leftoverOwner != Owner) throw new System.IO.IOException($@"Hyper-V runs another program's VM with the containers' VM's ID ({leftoverOwner}).");
            log($@"A containers' VM was left under its ID: turning it off.");
            // A failed terminate is only logged; if the VM is still there, the Create below fails
            // instead.
            try { leftover.Terminate(); } catch (HostComputeException error) { log(error.Message); }
        }
        // Access is granted under the VM's ID, so it has to happen before Create. Each of the
        // three files is granted once.
        if (grantFiles) foreach (var path in new[] { files.Kernel, files.Root, files.Data }) ComputeSystem.GrantAccess(id.ToString(), path);
        // The endpoint's ID is derived from the VM's ID, and the MAC it returns is the one the
        // document uses, which may differ from the one asked for.
        var (endpoint, endpointMac) = HostNetwork.CreateEndpoint("DrataFen Containers", macAddress, HyperVMachine.EndpointId(id));
        ComputeSystem created;
        try
        {
            // From here on the endpoint exists, so every failure must delete it. A VM that is
            // created but fails to start is disposed before the endpoint goes, and both errors are
            // rethrown unchanged.
            created = ComputeSystem.Create(id.ToString(), Document(id, files, processors, memoryMB, commandLine, endpoint, endpointMac, user));
            try { created.Start(); }
            catch { created.Dispose(); throw; }
        }
        catch { HostNetwork.DeleteEndpoint(endpoint); throw; }
        log($@"Started the containers' VM ({id}): {processors} processors, {memoryMB} MB, its console on {ConsolePipeFor(id)}.");
        var runtimeId = id;
        // Properties are read after the start message is logged, so a reply that fails or doesn't
        // parse never undoes a running VM; it only keeps the runtime ID equal to `id`.
        try { if (System.Guid.TryParse(JsonNode.Parse(created.Properties())?["RuntimeId"]?.ToString(), out var reported)) runtimeId = reported; }
        catch (System.Exception exception) when (exception is HostComputeException or System.Text.Json.JsonException) { } // An unreadable reply: keep the ID
        return new RunningMachine(created, endpoint, endpointMac, runtimeId);
    }

    /// Its command line, checked: not empty, at most 2048 characters, printable ASCII only.
    public static string CheckedCommandLine(string line)
    {
        // The check counts UTF-16 characters. Anything below space (tabs, newlines, NUL) or above
        // '~' (DEL and all non-ASCII) is refused, and so is an empty line or one of 2049
        // characters or more.
        if (line.Length is > 2048 or 0 || line.Any(character => character is < ' ' or > '~'))
            throw new System.ArgumentException("The containers' VM's kernel command line isn't one Linux takes.", nameof(line));
        return line;
    }

    /// Its root's limit in octets: the file's length rounded up to a 1 MiB boundary.
    private static long RootLimit(string root) => (new System.IO.FileInfo(root).Length + Megabyte - 1) / Megabyte * Megabyte;

    /// Their security descriptor: SYSTEM, the Administrators group and `user`.
    private static string Sockets(System.Security.Principal.SecurityIdentifier user) => "D:P" + $"(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;{user.Value})";

    /// The VM's files: its kernel, its root image and its data disk.
    internal sealed record Files(string Kernel, string Root, string Data);
}
