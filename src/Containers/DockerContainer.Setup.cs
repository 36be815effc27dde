/*
 * Prepares a container's run inside the VM and sets up its networking. Prepare builds one shell
 * script: it mounts the overlay root, writes the hosts, hostname and resolv.conf files, fills
 * volumes, resolves mount subpaths and resolves user and group names. It runs that script in a
 * single agent call and turns the VMPAL marker lines it prints into ids and mount sources.
 * SetUpNetwork chooses the namespace and leases endpoints through MakeEndpoint. Endpoints are kept
 * under the Condition lock, and the accessors below read them there. LegacyLinks feeds both the
 * hosts file and the link environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

internal sealed partial class DockerContainer
{
    /// <summary>
    /// Returns the uid, the gid, the supplementary gids and a map from mount target to host source
    /// path. Because the script starts with set -e, any step not guarded by || true aborts it, and
    /// the exit 3 steps end it with a message.
    /// </summary>
    private (int, int, List<int>, Dictionary<string, string>) Prepare(
        DockerImage image, NetworkSetup network)
    {
        // mountpoint -q keeps a second run from stacking a second overlay. A .dockerenv symlink is
        // removed first so the redirect after it makes a plain file instead of following the link.
        // An existing regular file is kept as it is.
        List<string> steps = [
            "set -e",
            "d=" + Folder,
            "mkdir -p $d/upper $d/work $d/rootfs",
            "mountpoint -q $d/rootfs || mount -t overlay overlay " +
                "-o lowerdir=/data/images/" + image.Key + "/rootfs,upperdir=$d/upper,workdir=$d/work $d/rootfs",
            "[ ! -L $d/rootfs/.dockerenv ] || rm -f $d/rootfs/.dockerenv",
            "[ -e $d/rootfs/.dockerenv ] || : > $d/rootfs/.dockerenv"
        ];

        // A joined container's /etc is its owner's, resolved once over there
        if (network.Mode is not NetworkSetup.NamespaceMode.Joined)
        {
            // The hosts text is built here in C# with strict links, so a link to a container that
            // isn't running throws before anything runs in the VM.
            steps.Add("printf %s " + Quote(HostsFile(network.Endpoints, true)) + " > $d/hosts");
            steps.Add("printf '%s\\n' " + Quote(Hostname) + " > $d/hostname");
            steps.Add(ResolvCommand(network.UsesDNS));
        }

        // VMPALSOURCE <index> <path> reports what a mount's subpath resolves to
        // inside its volume.
        List<Mount> mounts = Mounts(true);
        // Volume fills come before subpath resolution, so a subpath those steps create already
        // exists when it is checked.
        steps.AddRange(VolumeSteps(mounts));
        // The loop index is echoed back so each reply can be matched to its mount. readlink -f
        // runs under vroot of the volume, so symlinks resolve inside the volume. The trailing ||
        // true stops set -e from aborting on a missing path, which is caught after the run
        // instead.
        for (int index = 0; index < mounts.Count; index++)
        {
            if (mounts[index].Subpath != null)
            {
                string path = Quote("/" + mounts[index].Subpath);
                string volume = Quote(mounts[index].Base);
                steps.Add($"p=$(vroot {volume} readlink -f {path}) && [ -n \"$p\" ] && vroot {volume} test -e \"$p\" " +
                    $"&& echo \"VMPALSOURCE {index} $p\" || true");
            }
        }

        JsonObject imageConfig = image.Config;
        // The container's User wins, and the image's User is the fallback.
        string user = NonEmpty(Text(config["User"])) ?? NonEmpty(Text(imageConfig["User"]));

        // Numeric GroupAdd entries are used as gids directly; only named ones need a lookup in the
        // image's group file.
        List<string> groups = Items(Host("GroupAdd")).Select(Describe).ToList();
        List<string> namedGroups = groups.Where(group => !ParseInt(group).HasValue).ToList();
        if (user != null || namedGroups.Count > 0)
        {
            // passwd and group are read once into shell variables, and only when something must be
            // looked up. A missing file gives empty text rather than aborting the script.
            steps.Add("pw=$(vroot $d/rootfs cat /etc/passwd 2>/dev/null || true); " +
                "gr=$(vroot $d/rootfs cat /etc/group 2>/dev/null || true)");
        }
        if (user != null)
        {
            // "app:staff" gives name app and group staff, while "1000" gives name 1000 and no
            // group.
            string[] colon = user.Split(':', 2, StringSplitOptions.RemoveEmptyEntries);
            string name = colon.Length != 0 ? colon[0] : "";
            string? group = colon.Length > 1 ? colon[1] : null;
            steps.Add("u=" + Quote(name) + "; g=" + Quote(group ?? ""));
            // A name is looked up in passwd and must exist. A numeric uid takes its gid from the
            // first passwd line with that uid, or 0 when there is none. For example, u=1000 with
            // the line app:x:1000:50 gives gid 50.
            steps.Add("case $u in *[!0-9]*) " +
                "line=$(printf '%s\\n' \"$pw\" | grep \"^$u:\" || true); " +
                "[ -n \"$line\" ] || { echo \"unable to find user $u: no matching entries in passwd file\"; exit 3; }; " +
                "uid=$(echo \"$line\" | cut -d: -f3); gid=$(echo \"$line\" | cut -d: -f4) ;; " +
                "*) uid=$u; gid=$(printf '%s\\n' \"$pw\" | grep -E \"^[^:]*:[^:]*:$u:\" | head -1 | cut -d: -f4); gid=${gid:-0} ;; esac");
            // An explicit group replaces the gid from passwd. A name is looked up in the group
            // file, taking its third field, and a number is used as is.
            steps.Add(
                "if [ -n \"$g\" ]; then case $g in " +
                "*[!0-9]*) gid=$(printf '%s\\n' \"$gr\" | grep \"^$g:\" | cut -d: -f3) ;; " +
                "*) gid=$g ;; esac; fi");
            // Read back below as the last VMPALUSER line.
            steps.Add("echo \"VMPALUSER $uid $gid\"");
        }
        else
        {
            // With no user, the container runs as root.
            steps.Add("echo 'VMPALUSER 0 0'");
        }
        foreach (string group in namedGroups)
        {
            // Every named group must exist in the image's group file, or the script exits with a
            // message.
            steps.Add("n=$(printf '%s\\n' \"$gr\" | grep " +
                Quote("^" + group + ":") + " | cut -d: -f3); " +
                "[ -n \"$n\" ] || { echo " + Quote("Unable to find group " + group) + "; exit 3; }; " +
                "echo \"VMPALGROUP $n\"");
        }

        // All steps run as one command joined by "; ", so the shell variables carry over between
        // steps. Blank output lines are dropped.
        var reported = Engine.Agent.Run(string.Join("; ", steps),
            "The container couldn't be set up in the VM")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // Numeric GroupAdd gids come first, then the resolved named groups. 11 is the length of
        // "VMPALGROUP ".
        List<int> gids = groups.Select(ParseInt).OfType<int>()
            .Concat(reported.Where(line => line.StartsWith("VMPALGROUP ", StringComparison.Ordinal))
                .Select(line => ParseInt(line.Substring(11))).OfType<int>()).ToList();

        // What each index refers to has to have come back.
        Dictionary<string, string> sources = [];
        // Splitting into at most three fields keeps a path that contains spaces whole.
        foreach (string line in reported.Where(line => line.StartsWith("VMPALSOURCE ", StringComparison.Ordinal)))
        {
            string[] fields = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            // Only an index inside the mount list with an absolute path is accepted, so stray
            // output can't map to a wrong mount.
            if (fields.Length == 3 && ParseInt(fields[1]) is int index && index >= 0 && index < mounts.Count &&
                fields[2].StartsWith('/'))
            {
                // The resolved path is appended to the volume base: base /v with the reply /a/b
                // gives /v/a/b. A reply of "/" gives the base alone.
                sources[mounts[index].Target] = mounts[index].Base + (fields[2] == "/" ? "" : fields[2]);
            }
        }
        // A subpath mount with no accepted reply means the path was missing inside its volume or
        // image, so setup fails with 400.
        foreach (Mount mount in mounts.Where(mount =>
            mount.Subpath != null && !sources.ContainsKey(mount.Target)))
        {
            throw new ContainerError("invalid mount config: " +
                (mount.Kind == "image" ? "the image" : "volume " + mount.Name) +
                " has no " + mount.Subpath, 400);
        }

        // No VMPALUSER line means root.
        string? userLine = reported.LastOrDefault(line => line.StartsWith("VMPALUSER ", StringComparison.Ordinal));
        if (userLine == null)
        {
            return (0, 0, gids, sources);
        }
        List<int> ids = userLine.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
            .Select(ParseInt).OfType<int>().ToList();
        return (ids.Count > 0 ? ids[0] : 0, ids.Count > 1 ? ids[1] : 0, gids, sources);
    }

    /// Shell steps that fill named volumes from the image's content at the
    /// mount target, creating a missing subpath.
    public static List<string> VolumeSteps(IEnumerable<Mount> mounts) =>
        mounts.Where(mount => mount.Kind == "volume").Select(mount => {
            // Image content is copied from the rootfs at the mount target into the volume with
            // tar, keeping numeric owners. Errors are suppressed, so a missing target leaves the
            // volume empty. The steps rely on $d and vroot being defined by the surrounding
            // script.
            string volume = Quote(mount.Base);
            string copy = $"vroot $d/rootfs tar -c --numeric-owner -C {Quote(mount.Target)} . 2>/dev/null | " +
                $"vroot {volume} tar -x --numeric-owner -C";
            // Without a subpath, the volume is filled only when its directory doesn't exist yet,
            // so an existing volume keeps its content.
            if (mount.Subpath == null)
            {
                return $"if [ ! -d {volume} ]; then mkdir -p {volume}; {copy} / 2>/dev/null || true; fi";
            }
            // With a subpath, only a missing subpath directory is created and filled; an existing
            // one is left untouched.
            string path = Quote("/" + mount.Subpath);
            return $"mkdir -p {volume}; vroot {volume} test -d {path} " +
                $"|| {{ vroot {volume} mkdir -p {path} && {{ {copy} {path} 2>/dev/null || true; }}; }}";
        }).ToList();

    /// The PID of the container's init process as crun reports it, or null
    /// when it isn't running.
    public int? InitProcess()
    {
        if (!IsRunning) return null;
        string? raw;
        // A failing crun state is treated as not running.
        try { raw = Engine.Agent.Run("crun state " + Id, ""); }
        catch (ContainerError) { return null; }
        var state = Json.Parse(raw) as JsonObject;
        long? pid = Integer(state?["pid"]);
        // The pid must be positive and fit in an int, or the result is null.
        return pid is > 0 and <= int.MaxValue ? (int)pid.Value : null;
    }

    /// The configured hostname, or the short id.
    public string Hostname =>
        NonEmpty(Text(config["Hostname"])) ?? ShortId;

    /// One entry per "--link name[:alias]" on the default bridge network. In
    /// strict mode a target that isn't running or isn't on the default network
    /// fails; otherwise it is skipped.
    public List<LegacyLink> LegacyLinks(List<Endpoint> endpoints, bool strict = true)
    {
        // Links apply only in the default or bridge mode and only when an endpoint is on the
        // network named bridge.
        if ((NetworkMode ?? "") is not ("" or "default" or "bridge") ||
            !endpoints.Any(endpoint => endpoint.NetworkName == "bridge"))
        {
            return [];
        }
        List<LegacyLink> links = [];
        foreach (string spec in Texts(Host("Links")) ?? [])
        {
            // Each part keeps its last path segment: "/db:/web/mydb" becomes name db with alias
            // mydb, and plain "db" becomes alias db.
            List<string> parts = spec.Split(':', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "")
                .Where(part => part.Length > 0).ToList();
            if (parts.Count == 0) continue;

            string name = parts[0];
            string alias = parts.Count > 1 ? parts[1] : name;
            DockerContainer? target = Engine.FindContainer(name);
            if (target is not { IsRunning: true })
            {
                if (strict)
                {
                    throw new ContainerError(
                        $"Cannot link to a non running container: /{name} AS /{Name}/{alias}", 409);
                }
                continue;
            }
            if (target.EndpointNamed("bridge")?.Address is not IPv4 address)
            {
                if (strict)
                {
                    throw new ContainerError(
                        "Cannot link to /" + target.Name + ", as it does not belong to the default network", 409);
                }
                continue;
            }
            links.Add(new LegacyLink(alias, target, address));
        }
        return links;
    }

    /// The `<ALIAS>_PORT*`, `_NAME` and `_ENV_` variables of legacy links; when
    /// the links can't be made there are none.
    public List<string> LinkEnvironment(List<Endpoint> endpoints)
    {
        List<string> environment = [];
        List<LegacyLink> links;
        // A single failing link drops the variables of every link, not only its own.
        try { links = LegacyLinks(endpoints); } catch (ContainerError) { links = []; }
        foreach (LegacyLink link in links)
        {
            // Alias "my-db" gives the prefix MY_DB.
            string prefix = link.Alias.ToUpperInvariant().Replace('-', '_');
            JsonObject? image = Engine.Images.Lookup(link.Target.ImageID)?.Config;

            List<(int Port, string Protocol)> ports = [];
            // Exposed ports come from the target's config and its image, with duplicates removed.
            // "53" with no protocol counts as tcp.
            foreach (string exposed in Keys(link.Target.config["ExposedPorts"])
                .Concat(Keys(image?["ExposedPorts"])).Distinct())
            {
                var fields = exposed.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != 0 && ParseInt(fields[0]) is int port)
                {
                    ports.Add((port, fields.Length > 1 ? fields[1].ToLowerInvariant() : "tcp"));
                }
            }
            var ordered = ports.OrderBy(port => port.Port).ThenBy(port => port.Protocol == "tcp" ? 0 : 1).ToList();
            if (ordered.Count > 0)
            {
                environment.Add(prefix + "_PORT=" + ordered[0].Protocol + "://" + link.Address + ":" + ordered[0].Port);
            }
            foreach (var (port, protocol) in ordered)
            {
                string stem = $"{prefix}_PORT_{port}_{protocol.ToUpperInvariant()}";
                environment.AddRange([
                    $"{stem}={protocol}://{link.Address}:{port}",
                    $"{stem}_ADDR={link.Address}",
                    $"{stem}_PORT={port}",
                    stem + "_PROTO=" + protocol
                ]);
            }
            environment.Add($"{prefix}_NAME=/{Name}/{link.Alias}");
            // Image Env comes before the container's, so a variable set in both appears twice, the
            // container's last. HOME and PATH are skipped, and an entry like "X=" has an empty
            // value and is dropped.
            foreach (string variable in (Texts(image?["Env"]) ?? []).Concat(Texts(link.Target.config["Env"]) ?? []))
            {
                string[] assignment = variable.Split('=', 2, StringSplitOptions.RemoveEmptyEntries);
                if (assignment.Length == 2 && assignment[0] != "HOME" && assignment[0] != "PATH")
                {
                    environment.Add($"{prefix}_ENV_{assignment[0]}={assignment[1]}");
                }
            }
        }
        return environment;
    }

    /// The container's /etc/hosts: loopback entries, legacy links, extra hosts,
    /// the gateway names and the container's own names on each endpoint.
    private string HostsFile(List<Endpoint> endpoints, bool strictLinks = true)
    {
        // Fixed loopback and IPv6 multicast entries head the file.
        List<string> lines =
        [
            "127.0.0.1\tlocalhost",
            "::1\tlocalhost ip6-localhost ip6-loopback",
            "fe00::\tip6-localnet",
            "ff00::\tip6-mcastprefix",
            "ff02::1\tip6-allnodes",
            "ff02::2\tip6-allrouters"
        ];
        foreach (LegacyLink link in LegacyLinks(endpoints, strictLinks))
        {
            lines.Add($"{link.Address}\t{link.Alias} {Short(link.Target.Id)} {link.Target.Name}");
        }
        // The uplink gateway serves both "host-gateway" and host.docker.internal.
        IPv4 gateway = Engine.Fabric.Uplink().Item2;
        foreach (string entry in Texts(Host("ExtraHosts")) ?? [])
        {
            // The split is at the first colon only, so "db:fe80::1" keeps its whole IPv6 address.
            // The name and address swap places on the hosts line.
            string[] colon = entry.Split(':', 2);
            if (colon.Length == 2 && colon[0].Length != 0 && colon[1].Length != 0)
            {
                lines.Add((colon[1] == "host-gateway" ? gateway.ToString() : colon[1]) + "\t" + colon[0]);
            }
        }
        lines.Add($"{gateway}\thost.docker.internal gateway.docker.internal");
        string domain = Text(config["Domainname"]) ?? "";
        // Hostname web with domain example.com gives "web.example.com web". Plain web gives just
        // "web".
        string full = domain.Length == 0 ? Hostname : $"{Hostname}.{domain}";
        int dot = full.IndexOf('.');
        string shortName = dot >= 0 ? full[..dot] : full;
        string names = shortName.Length == 0 || shortName == full ? full : $"{full} {shortName}";
        List<string> bridges = endpoints.Select(endpoint => $"{endpoint.Address}\t{names}").ToList();
        // Every endpoint lists the container's names. With no endpoints, the names go on
        // 127.0.0.1.
        lines.AddRange(bridges.Count != 0 ? bridges : ["127.0.0.1\t" + names]);
        return string.Join('\n', lines) + "\n";
    }

    /// Shell command writing the container's resolv.conf into $d, from the DNS
    /// settings, the embedded resolver or the VM's own configuration.
    private string ResolvCommand(bool usesDNS)
    {
        JsonObject settings = HostConfig;
        List<string> servers = (Texts(settings["Dns"]) ?? [])
            .Where(server => server.Length > 0).ToList();
        List<string> domains = (Texts(settings["DnsSearch"]) ?? [])
            .Where(domain => domain.Length > 0).ToList();
        List<string> options = (Texts(settings["DnsOptions"]) ?? [])
            .Where(option => option.Length > 0).ToList();
        // With the embedded resolver, ndots:0 is added unless an ndots option was given.
        if (usesDNS && !options.Any(option => option.StartsWith("ndots:", StringComparison.Ordinal)))
        {
            options.Add("ndots:0");
        }
        // The embedded resolver is 127.0.0.11. Otherwise the configured servers are used, or else
        // the VM's own nameservers, falling back to the uplink gateway when it has none.
        string source = usesDNS ? "echo 'nameserver 127.0.0.11'" :
            servers.Count == 0 ?
                "grep '^nameserver' /etc/resolv.conf 2>/dev/null || echo 'nameserver " + Engine.Fabric.Uplink().Item2 + "'" :
                "printf 'nameserver %s\\n' " + string.Join(' ', servers.Select(Quote));
        string search = domains.Count == 0 ? "grep -m1 '^search ' /etc/resolv.conf 2>/dev/null || true" :
            "echo " + Quote("search " + string.Join(' ', domains));
        string extra = options.Count == 0 ? "true" : "echo " + Quote("options " + string.Join(' ', options));
        // the VM's own resolv.conf is read, so wait until its network is ready
        string wait = !usesDNS && servers.Count == 0 || domains.Count == 0 ?
            "for i in $(seq 100); do [ -e /run/dratafen/net.ready ] && break; sleep 0.05; done; " : "";
        // && binds tighter than ||, so the wait runs whenever the VM's file is read: no servers
        // without the resolver, or no search domains. It polls at most 100 times at 0.05 s, about
        // 5 s, then goes on anyway. The braces send all three outputs into one file.
        return $"{wait}{{ {source}; {search}; {extra}; }} > $d/resolv.conf";
    }

    // Rewrites the hosts file of the current run, and its resolv.conf on request.
    private void RewriteHosts(bool resolver = false)
    {
        // Endpoints and the boot value are read together under the lock so they match each other.
        List<Endpoint> list;
        int? boot;
        lock (Condition)
        {
            list = Endpoints;
            boot = RunBoot;
        }
        string hosts;
        // Links are not strict here, so a stopped target is left out. Any other failure skips the
        // rewrite.
        try { hosts = HostsFile(list, false); }
        catch (ContainerError) { return; }
        // d is set again because this command runs on its own. A resolv.conf rewritten here always
        // uses the embedded resolver.
        string network = resolver ? "; d=" + Folder + "; " + ResolvCommand(true) : "";
        Engine.Agent.ShellIfRunning($"printf %s {Quote(hosts)} > {Folder}/hosts{network}", boot);
    }

    /// The driver of an endpoint's network by id, bridge when it's gone.
    private string NetworkType(Endpoint endpoint)
    {
        lock (Engine.Lock)
        {
            return Engine.NetworkByID(endpoint.NetworkID)?.Driver ?? "bridge";
        }
    }

    /// Resolves the network mode into the namespace to use and, for an own
    /// namespace, leases an endpoint on each requested network, the primary
    /// one first; a failed lease releases the run again.
    private NetworkSetup SetUpNetwork()
    {
        // Host and joined modes register no run and lease no endpoints.
        string mode = NetworkMode ?? "";
        if (mode == "host")
        {
            return new NetworkSetup(new NetworkSetup.NamespaceMode.Host(), null, [], false);
        }
        if (mode.StartsWith("container:", StringComparison.Ordinal))
        {
            // 10 is the length of "container:". The referenced container must exist, and the owner
            // found by following the chain must not be this container and must be running or
            // restarting.
            if (Engine.FindContainer(mode.Substring(10)) == null)
            {
                throw new ContainerError("No such container: " + mode.Substring(10), 404);
            }
            DockerContainer owner = NetworkOwner();
            bool usable;
            lock (owner.Condition)
            {
                usable = owner.state is State.Running or State.Restarting;
            }
            if (owner == this || !owner.IsRunning || !usable)
            {
                throw new ContainerError("cannot join network namespace of a non running container: " + owner.Id, 409);
            }
            return new NetworkSetup(new NetworkSetup.NamespaceMode.Joined(owner), null, [], false);
        }
        // A run is registered before any lease so a failing lease can be released by container id.
        // "none" keeps the run but gets no endpoints.
        string runId = Engine.Fabric.NewRun(Id);
        if (mode == "none")
        {
            return new NetworkSetup(new NetworkSetup.NamespaceMode.Own(), runId, [], false);
        }

        Dictionary<string, List<string>> wanted;
        Dictionary<string, JsonObject> settingsByNetwork;
        lock (Condition)
        {
            wanted = Networks;
            settingsByNetwork = EndpointConfigs;
        }
        string primary;
        lock (Engine.Lock)
        {
            primary = Engine.FindNetwork(mode.Length == 0 || mode == "default"
                ? "bridge" : mode)?.Name ?? "";
        }
        // The primary network sorts first and takes index 0, so it gets eth0 and is the only one
        // allowed the config's MAC. The others follow in ordinal name order.
        var ordered = wanted.Keys.OrderBy(name => name == primary ? 0 : 1).ThenBy(name => name, StringComparer.Ordinal).ToList();
        List<Endpoint> endpoints = [];
        try
        {
            for (int index = 0; index < ordered.Count; index++)
            {
                string name = ordered[index];
                DockerNetwork? network;
                lock (Engine.Lock)
                {
                    network = Engine.FindNetwork(name);
                }
                if (network is not { HasAddresses: true })
                {
                    throw new ContainerError("network " + name + " not found", 404);
                }
                endpoints.Add(MakeEndpoint(network, settingsByNetwork.GetValueOrDefault(name) ?? new JsonObject(), index, index == 0));
            }
        }
        catch
        {
            // A failed lease releases everything leased so far for this container before the error
            // is rethrown.
            Engine.Fabric.Release(Id);
            throw;
        }
        HashSet<string> named;
        lock (Engine.Lock)
        {
            named = [.. Engine.Networks.Keys];
        }
        // The final flag is set when any endpoint's network id is a key of Engine.Networks.
        return new NetworkSetup(new NetworkSetup.NamespaceMode.Own(), runId, endpoints,
            endpoints.Any(endpoint => named.Contains(endpoint.NetworkID)));
    }

    /// One endpoint on a network, with the requested or a leased address.
    private Endpoint MakeEndpoint(DockerNetwork network, JsonObject settings, int interfaceIndex, bool primary)
    {
        // A network without a subnet or gateway can't hand out addresses, so it is reported as not
        // found.
        Subnet subnet = network.Subnet ?? throw new ContainerError("network " + network.Name + " not found", 404);
        IPv4 gatewayAddress = network.Gateway ?? throw new ContainerError("network " + network.Name + " not found", 404);
        IPv4? fixedAddress = null;
        // A requested IPv4Address that won't parse fails with 400. When none is given, Lease picks
        // the address.
        if (NonEmpty(Text((settings["IPAMConfig"] as JsonObject)?["IPv4Address"])) is string requested)
        {
            fixedAddress = IPv4.Parse(requested) ??
                throw new ContainerError("invalid endpoint settings: invalid IPv4 address: " + requested, 400);
        }
        IPv4 address = Engine.Fabric.Lease(network, Id, fixedAddress);

        // An endpoint's own MAC wins; only the first network honors the
        // container config's.
        string? mac = NonEmpty(Text(settings["MacAddress"])) ??
            (primary ? NonEmpty(Text(config["MacAddress"])) : null);
        // the ifname driver option names the container side interface,
        // eth<interfaceIndex> otherwise
        string? interfaceName = NonEmpty(TextMap(settings["DriverOpts"])?
            .GetValueOrDefault("com.docker.network.endpoint.ifname"));
        // Without a MAC, one derived from the address is used, lowercased. GwPriority defaults to
        // 0.
        return new Endpoint(DockerID.Make(), network.Id, network.Name, network.Bridge, address, subnet,
            gatewayAddress, (mac ?? address.DockerMAC).ToLowerInvariant(),
            interfaceName ?? $"eth{interfaceIndex}", NetworkFabric.HostVethName(),
            network.Mtu, network.IsInternal, (int)Integer(settings["GwPriority"]).GetValueOrDefault());
    }

    /// The container whose network namespace this one uses, following
    /// `--network=container:<ref>` through chained owners; a cycle or a
    /// missing container ends the walk.
    public DockerContainer NetworkOwner()
    {
        // The seen set stops cycles. With A pointing to B and B pointing back to A, the walk from
        // A returns A, which SetUpNetwork then rejects as joining itself.
        DockerContainer owner = this;
        HashSet<string> seen = [];
        while (owner.NetworkMode is string mode &&
               mode.StartsWith("container:", StringComparison.Ordinal) && seen.Add(owner.Id))
        {
            if (Engine.FindContainer(mode.Substring(10)) is not DockerContainer next) break;
            owner = next;
        }
        return owner;
    }

    /// This container's endpoint on a network, by network id.
    public Endpoint EndpointOn(string networkID)
    {
        lock (Condition)
        {
            return Endpoints.FirstOrDefault(endpoint => endpoint.NetworkID == networkID);
        }
    }

    /// <summary>
    /// Returns a copy, so callers can iterate without holding the lock.
    /// </summary>
    public List<Endpoint> CurrentEndpoints
    {
        get
        {
            lock (Condition) { return [.. Endpoints]; }
        }
    }

    public Endpoint EndpointNamed(string network)
    {
        lock (Condition)
        {
            return Endpoints.FirstOrDefault(endpoint => endpoint.NetworkName == network);
        }
    }

    /// <summary>
    /// Also true while starting or restarting, when endpoints may not be filled in yet.
    /// </summary>
    public bool IsOnNetwork(string networkID)
    {
        lock (Condition)
        {
            return Endpoints.Any(endpoint => endpoint.NetworkID == networkID) || starting ||
                state == State.Restarting;
        }
    }

    /// <summary>
    /// The run and endpoints are cleared under the lock, and leases are released after it. Names
    /// are refreshed only when endpoints existed.
    /// </summary>
    private void AbandonRun()
    {
        bool releasable;
        lock (Condition)
        {
            releasable = Endpoints.Count > 0;
            Run = null;
            Endpoints = [];
        }
        Engine.Fabric.Release(Id);
        if (releasable) Engine.Fabric.UpdateNames();
    }
}
