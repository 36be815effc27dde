using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// The seccomp filter a container's process runs under, in the OCI spec's shape: none when
/// privileged or <c>seccomp=unconfined</c>, the client's profile when one is given
/// (<c>seccomp=&lt;profile JSON&gt;</c>, as the docker CLI sends it), and otherwise the default,
/// which refuses (EPERM) the system calls Docker's default profile keeps from containers unless
/// their capabilities allow them.
/// </summary>
internal static class SeccompProfile
{
    /// <summary>A profile the engine can't use; its description is the client's answer.</summary>
    internal sealed class Failure(string description) : Exception(description)
    {
        public string Description => Message;
    }

    /// <summary>The system calls refused by default, each with the capabilities that allow it (none: always refused).</summary>
    private static readonly (string[] Names, string[] AllowedBy)[] Refused =
    [
        (["acct"], ["CAP_SYS_PACCT"]),
        (["bpf"], ["CAP_SYS_ADMIN", "CAP_BPF"]),
        (["perf_event_open"], ["CAP_SYS_ADMIN", "CAP_PERFMON"]),
        (["clock_adjtime", "clock_adjtime64", "clock_settime", "clock_settime64", "settimeofday", "stime", "adjtimex"], ["CAP_SYS_TIME"]),
        (["create_module", "delete_module", "finit_module", "init_module", "get_kernel_syms", "query_module"], ["CAP_SYS_MODULE"]),
        (["ioperm", "iopl"], ["CAP_SYS_RAWIO"]),
        (["kcmp", "process_vm_readv", "process_vm_writev", "ptrace"], ["CAP_SYS_PTRACE"]),
        (["get_mempolicy", "mbind", "set_mempolicy", "move_pages"], ["CAP_SYS_NICE"]),
        (["open_by_handle_at"], ["CAP_DAC_READ_SEARCH"]),
        (["reboot"], ["CAP_SYS_BOOT"]),
        (["syslog"], ["CAP_SYSLOG"]),
        (["lookup_dcookie", "mount", "mount_setattr", "move_mount", "open_tree", "fsopen", "fsconfig", "fsmount", "fspick",
          "name_to_handle_at", "pivot_root", "quotactl", "quotactl_fd", "setdomainname", "sethostname", "setns",
          "swapon", "swapoff", "umount", "umount2", "unshare", "vhangup", "fanotify_init", "kexec_file_load", "kexec_load"], ["CAP_SYS_ADMIN"]),
        (["add_key", "keyctl", "request_key", "nfsservctl", "_sysctl", "sysfs", "uselib", "userfaultfd", "ustat", "vm86", "vm86old"], []),
    ];

    /// <summary>The OCI <c>linux.seccomp</c> object, or null for no filter.</summary>
    /// <exception cref="Failure">The security option or the profile it gives can't be used.</exception>
    public static JsonObject? Spec(List<string> securityOpt, bool privileged, List<string> caps)
    {
        string? given = null;
        foreach (string option in securityOpt)
        {
            // The docker CLI writes "seccomp=<value>"; older ones wrote "seccomp:<value>".
            int separator = option.IndexOfAny(['=', ':']);
            if (separator > 0 && option[..separator] == "seccomp")
            {
                given = option[(separator + 1)..];
            }
            else if (option == "seccomp")
            {
                throw new Failure("invalid --security-opt 1: \"seccomp\"");
            }
        }
        if (given == "unconfined" || privileged && given == null)
        {
            return null;
        }
        if (given is { Length: > 0 } && given != "builtin")
        {
            return Custom(given, caps);
        }
        HashSet<string> held = [.. caps];
        List<string> names = [.. Refused.Where(entry => !entry.AllowedBy.Any(held.Contains)).SelectMany(entry => entry.Names)];
        return new JsonObject
        {
            ["defaultAction"] = "SCMP_ACT_ALLOW",
            ["architectures"] = ImageJson.Array(["SCMP_ARCH_X86_64", "SCMP_ARCH_X86", "SCMP_ARCH_X32"]),
            ["syscalls"] = new JsonArray(new JsonObject
            {
                ["names"] = ImageJson.Array(names),
                ["action"] = "SCMP_ACT_ERRNO",
                ["errnoRet"] = 1,
            }),
        };
    }

    /// <summary>A profile in Docker's format, turned into the OCI shape for these capabilities.</summary>
    private static JsonObject Custom(string text, List<string> caps)
    {
        if (Json.Parse(text) is not JsonObject profile)
        {
            throw new Failure("Decoding seccomp profile failed: it isn't a JSON object");
        }
        string action = ImageJson.String(profile["defaultAction"])
            ?? throw new Failure("Decoding seccomp profile failed: it has no defaultAction");
        JsonObject spec = new() { ["defaultAction"] = action };
        if (profile["defaultErrnoRet"] is { } errno)
        {
            spec["defaultErrnoRet"] = errno.DeepClone();
        }
        List<string> architectures = ImageJson.Strings(profile["architectures"]) ?? [];
        foreach (JsonObject map in ImageJson.Objects(profile["archMap"]))
        {
            if (ImageJson.String(map["architecture"]) == "SCMP_ARCH_X86_64")
            {
                architectures.Add("SCMP_ARCH_X86_64");
                architectures.AddRange(ImageJson.Strings(map["subArchitectures"]) ?? []);
            }
        }
        if (architectures.Count > 0)
        {
            spec["architectures"] = ImageJson.Array(architectures.Distinct());
        }
        HashSet<string> held = [.. caps];
        JsonArray syscalls = [];
        foreach (JsonObject rule in ImageJson.Objects(profile["syscalls"]))
        {
            // A rule counts only where its capabilities and architectures say it does.
            List<string> needs = ImageJson.Strings((rule["includes"] as JsonObject)?["caps"]) ?? [];
            List<string> unless = ImageJson.Strings((rule["excludes"] as JsonObject)?["caps"]) ?? [];
            List<string> arches = ImageJson.Strings((rule["includes"] as JsonObject)?["arches"]) ?? [];
            if (!needs.All(held.Contains) || unless.Any(held.Contains) || arches.Count > 0 && !arches.Any(arch => arch is "amd64" or "x86_64" or "x32" or "386"))
            {
                continue;
            }
            List<string> names = ImageJson.Strings(rule["names"]) ?? (ImageJson.String(rule["name"]) is { } name ? [name] : []);
            if (names.Count == 0)
            {
                continue;
            }
            JsonObject entry = new()
            {
                ["names"] = ImageJson.Array(names),
                ["action"] = ImageJson.String(rule["action"]) ?? throw new Failure("Decoding seccomp profile failed: a rule has no action"),
            };
            foreach (string key in new[] { "args", "errnoRet" })
            {
                if (rule[key] is { } value)
                {
                    entry[key] = value.DeepClone();
                }
            }
            syscalls.Add(entry);
        }
        spec["syscalls"] = syscalls;
        return spec;
    }
}
