namespace DrataFen.Source.Containers;


/// <summary>The network: bridges, addresses, containers' names and ports</summary>
internal sealed class NetworkFabric(DockerEngine engine) {
  /// <summary>The network DrataFen gives the VM</summary>
  public static readonly Subnet VmNetwork = new(new(172u << 24 | 31u << 16 | 250u << 8), 24);
  public static readonly IPv4 VmGateway = new(172u << 24 | 31u << 16 | 250u << 8 | 1u);

  private DockerEngine engine = engine;
  private readonly Dictionary<string, Dictionary<uint, string>> leases = [];
  private readonly Dictionary<string, uint> cursors = [];
  private int runs;
  private (int boot, Subnet network, IPv4 gateway)? uplinkCache;
  // The host port rules last written, and the boot they were written in
  private (int boot, List<string> rules)? hostPortRules;
  // table writers are numbered so a write only returns once the table containing its change has gone out
  private readonly object tableLock = new();
  private int tableWanted;
  private int tableWritten;
  private bool tableWriting;

  /// <summary>The VM is (or is about to be) a different machine: its leases belong to addresses it no longer holds</summary>
  public void VmStopped() {
    lock(engine.Lock) {
      // Cursors are kept, so addressing resumes where it stopped. The uplink is read again on the
      // next boot.
      leases.Clear();
      uplinkCache = null;
    }
  }

  /// <summary>The address a new endpoint on this network gets</summary>
  /// <exception cref="ContainerError"></exception>
  public IPv4 Lease(DockerNetwork network, string container, IPv4? requested) {
    // This check happens before the lock because a network without a subnet or gateway can't lease
    // anything.
    if(network.Subnet is not { } subnet || network.Gateway is not { } gateway)
      throw new ContainerError("network " + network.Name + " has no addresses", 400);
    lock(engine.Lock) {
      // Predefined networks aren't kept in engine.Networks, so they skip the existence check.
      if(!network.IsPredefined && !engine.Networks.ContainsKey(network.Id))
        throw new ContainerError("network " + network.Name + " not found", 404);
      if(!leases.TryGetValue(network.Id, out var held))
        leases[network.Id] = held = [];
      // Network, gateway and broadcast can't be given out, and neither can an auxiliary address
      HashSet<uint> reserved = [subnet.Base.Value, gateway.Value, subnet.Broadcast.Value];
      reserved.UnionWith(network.AuxiliaryAddresses.Select(address => address.Value));
      if(requested is { } wanted) {
        if(!subnet.Contains(wanted) || reserved.Contains(wanted.Value))
          throw new ContainerError($"invalid endpoint settings: no configured subnet or "
            + $"ip-range contain the IP address {wanted}", 400);
        // Asking again for the same address by the same container is allowed; it only keeps the
        // lease.
        if(held.TryGetValue(wanted.Value, out var user) && user != container)
          throw new ContainerError($"Address already in use: {wanted} on network {network.Name}", 409);
        held[wanted.Value] = container;
        return wanted;
      }
      // Give out addresses from the network's range in the order they're used, starting where the last one stopped
      Subnet range = network.IPRange ?? subnet;
      // The range is clipped to the subnet's hosts, so an IPRange wider than the subnet can't hand
      // out addresses outside it.
      uint first = Math.Max(range.FirstHost.Value, subnet.FirstHost.Value);
      uint last = Math.Min(range.LastHost.Value, subnet.LastHost.Value);
      if(first > last)
        throw new ContainerError("network " + network.Name + " has no addresses left", 503);
      uint hosts = last - first + 1;
      // A cursor that falls outside the current range, for example after the range changed, is
      // ignored and the search starts again at the first host.
      uint start = cursors.TryGetValue(network.Id, out var cursor) && cursor >= first && cursor <= last
        ? cursor : first;
      for(uint offset = 0; offset < hosts; offset++) {
        // Walks the range once, wrapping around. Example: first=2, last=5, start=4 visits 4, 5, 2,
        // 3.
        uint value = first + (start - first + offset)%hosts;
        if(reserved.Contains(value) || held.ContainsKey(value))
          continue;
        held[value] = container;
        // The cursor moves past the address just given out, so freed addresses aren't handed out
        // again straight away. It wraps to first after last.
        cursors[network.Id] = value == last ? first : value + 1;
        return new(value);
      }
      throw new ContainerError("no available IPv4 addresses on network " + network.Name
        + ": remove containers you don't use, or give the network a bigger subnet", 503);
    }
  }

  /// <summary>Every address this container has on any bridge</summary>
  public void Release(string container) {
    lock(engine.Lock)
      foreach(var held in leases.Values)
        foreach(var address in held.Where(lease => lease.Value == container).Select(lease => lease.Key).ToList())
          held.Remove(address);
  }

  public void Release(string container, string network, IPv4 address) {
    lock(engine.Lock)
      if(leases.TryGetValue(network, out var held) && held.TryGetValue(address.Value, out var user)
        && user == container)
        held.Remove(address.Value);
  }

  /// <summary>Whether any container holds an address on the network</summary>
  public bool HasLeases(string network) {
    lock(engine.Lock)
      return leases.TryGetValue(network, out var held) && held.Count > 0;
  }

  /// <summary>A handle for a new run of a container</summary>
  public string NewRun(string container) {
    // The run counter is shared by all containers under engine.Lock, so handles stay unique even when
    // containers have the same 12-character prefix.
    lock(engine.Lock)
      return "c" + container[..Math.Min(12, container.Length)] + "-" + (++runs).ToString("x");
  }

  /// <summary>The end of a container's pipe that's in the host on its bridge</summary>
  public static string HostVethName() => "vh" + DockerID.Make()[..13];

  /// <summary>How a container's network is laid out</summary>
  public string Plan(string run, IEnumerable<Endpoint> endpoints, string? dns,
    IEnumerable<(string proto, int port, IPv4 address, int to)> ports) {
    var list = endpoints.ToList();
    var lines = new List<string> { "run " + run };
    lines.AddRange(BridgeLines(list));
    lines.AddRange(list.Select(endpoint => endpoint.PlanLine));
    if(Endpoint.GatewayOf(list) is { } gateway)
      lines.Add($"route {gateway.Gateway}");
    if(dns is not null)
      lines.Add("dns " + dns);
    foreach((var proto, var port, var address, var to) in ports)
      lines.Add($"port {proto} {port} {address} {to}");
    return string.Join('\n', lines) + "\n";
  }

  /// <summary>The lines for the bridges the endpoints are on, each bridge once</summary>
  private List<string> BridgeLines(IEnumerable<Endpoint> endpoints) {
    HashSet<string> bridges = [];
    List<string> lines = [];
    foreach(var endpoint in endpoints) {
      // Several endpoints can sit on one bridge; its line is written once.
      if(!bridges.Add(endpoint.Bridge))
        continue;
      DockerNetwork? network;
      lock(engine.Lock)
        network = engine.NetworkByID(endpoint.NetworkID);
      if(network?.BridgeLine is { } line)
        lines.Add(line);
    }
    return lines;
  }

  /// <summary>
  /// Gives a container new pipes while it runs: attaching to a network, or detaching: without
  /// this they'd have to be rebuilt, losing the processes inside.
  /// </summary>
  /// <exception cref="ContainerError"></exception>
  public void Change(string run, int boot, IEnumerable<Endpoint>? add = null,
    IEnumerable<Endpoint>? remove = null, IPv4? gateway = null, string? dns = null) {
    var list = add?.ToList() ?? [];
    var lines = BridgeLines(list);
    lines.AddRange(list.Select(endpoint => endpoint.PlanLine));
    lines.AddRange((remove ?? []).Select(endpoint => "unendpoint " + endpoint.HostVeth));
    lines.Add(gateway is { } address ? $"route {address}" : "noroute");
    if(dns is not null)
      lines.Add("dns " + dns);
    var (response, status) = engine.Agent.Send("NET " + run,
      System.Text.Encoding.UTF8.GetBytes(string.Join('\n', lines) + "\n"), boot)
      ?? throw new ContainerError("The container VM stopped.", 409);
    if(status != 0) {
      // Only the last 300 characters are kept, because the end of the agent's output usually
      // carries the error.
      string message = response.Length <= 300 ? response
        : response[^300..];
      throw new ContainerError("The container's network couldn't be changed: " + message, 500);
    }
  }

  /// <summary>A bridge no container uses any more: best effort</summary>
  public void RemoveBridge(DockerNetwork network) {
    try {
      // This goes to the current boot. If the VM is gone the bridge is gone with it, which is why
      // the error is ignored.
      engine.Agent.Send("NETDEL " + network.Bridge, [], engine.Vm.Boot);
    } catch(ContainerError) { }
  }

  /// <summary>The network DrataFen reaches the internet through</summary>
  public (Subnet network, IPv4 gateway) Uplink() {
    var fallback = (VmNetwork, VmGateway);
    int boot = engine.Vm.Boot;
    // The cache is keyed by boot, so a restarted VM never returns the previous boot's uplink.
    lock(engine.Lock)
      if(uplinkCache is { boot: var cached } found && cached == boot)
        return (found.network, found.gateway);
    // If the VM isn't running, or the file can't be read, the fixed VM network is returned and
    // nothing is cached, so the next call tries again.
    if(!engine.Vm.IsRunning || engine.Agent.ShellIfRunning("cat /run/dratafen/uplink 2>/dev/null", boot)
      is not (var output, 0))
      return fallback;
    Subnet? network = null;
    IPv4? gateway = null;
    foreach(string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
      var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      int inet = Array.IndexOf(fields, "inet");
      if(inet >= 0 && inet + 1 < fields.Length)
        network = Subnet.Parse(fields[inet + 1]);
      int via = Array.IndexOf(fields, "via");
      // Only a default route supplies the gateway; for other routes the via field is ignored.
      if(fields.Length > 0 && fields[0] == "default" && via >= 0 && via + 1 < fields.Length)
        gateway = IPv4.Parse(fields[via + 1]);
    }
    if(network is not { } uplinkNetwork || gateway is not { } uplinkGateway)
      return fallback;
    lock(engine.Lock)
      uplinkCache = (boot, uplinkNetwork, uplinkGateway);
    return (uplinkNetwork, uplinkGateway);
  }

  /// <summary>Every address already taken on the host, so new networks don't collide</summary>
  public List<Subnet> TakenSubnets(IEnumerable<DockerNetwork> networks) {
    List<Subnet> taken = [];
    taken.AddRange(networks.Select(network => network.Subnet).OfType<Subnet>());
    taken.Add(Uplink().network);
    taken.AddRange(HostSubnets());
    return taken;
  }

  /// <summary>The networks the host machine is on, so a new DrataFen network doesn't take their addresses: loopback doesn't count</summary>
  public static List<Subnet> HostSubnets() {
    List<Subnet> subnets = [VmNetwork];
    try {
      foreach(var device in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        foreach(var addressInfo in device.GetIPProperties().UnicastAddresses) {
          if(addressInfo.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            continue;
          byte[] address = addressInfo.Address.GetAddressBytes();
          uint value = (uint)address[0] << 24 | (uint)address[1] << 16 | (uint)address[2] << 8 | address[3];
          int length = addressInfo.PrefixLength;
          // Prefix lengths of 0 and 32 describe no usable range, and loopback is excluded, so
          // neither is reported as a taken network.
          if(length is <= 0 or >= 32 || value>>24 == 127)
            continue;
          subnets.Add(new(new(value), length));
        }
    } catch(System.Net.NetworkInformation.NetworkInformationException) { }
    return subnets;
  }

  /// <summary>
  /// The names of every running container: what its long ID, name and network aliases are, and
  /// the same for containers it shares a network with. DNS and host entries in the VM's root
  /// both go from this table.
  /// </summary>
  public void UpdateNames() {
    // Table writers are ordered: one returning is a guarantee its change is in the file
    int wanted;
    lock(tableLock)
      wanted = ++tableWanted;
    while(true) {
      int claimed;
      lock(tableLock) {
        // Waits while another writer is out and hasn't yet covered this request. If the write that
        // was in flight already covered it, the method returns without writing again.
        while(tableWriting && tableWritten < wanted)
          Monitor.Wait(tableLock);
        if(tableWritten >= wanted)
          return;
        tableWriting = true;
        // Claims every request numbered so far. One write then settles all the callers that queued
        // behind it, because the table is rebuilt from the current state.
        claimed = tableWanted;
      }
      try {
        byte[] names = NamesTable();
        if(engine.Vm.IsRunning) {
          try {
            engine.Agent.Send("WRITE /run/dratafen/dns", names, engine.Vm.Boot);
          } catch(ContainerError) { }
        }
        UpdateHostPorts();
      } finally {
        lock(tableLock) {
          // Max keeps tableWritten from moving backwards. It runs in finally, so a failed write
          // still wakes the waiters; the next caller's request then triggers a new write.
          tableWritten = Math.Max(tableWritten, claimed);
          tableWriting = false;
          Monitor.PulseAll(tableLock);
        }
      }
    }
  }

  // Traffic in the VM to the host alias's address on a published port is redirected in the
  // nat table's PREROUTING chain to that port in the VM itself
  private void UpdateHostPorts() {
    int boot = engine.Vm.Boot;
    List<DockerContainer> containers;
    lock(engine.Lock)
      containers = [.. engine.Containers.Values];
    SortedSet<string> rules = new(StringComparer.Ordinal);
    foreach(var container in containers) {
      Dictionary<string, List<DockerContainer.HostPort>> ports;
      lock(container.Condition) {
        if(container.Endpoints.Count == 0)
          continue;
        ports = container.Ports;
      }
      // Port 53 is left out because redirecting it would take over the DNS traffic for the host
      // alias.
      foreach(var port in DockerContainer.RelayedPorts(ports).Where(port => port.VM != 53))
        rules.Add($"-A DRATAFEN-HOST -p {port.Proto} -m {port.Proto} --dport {port.VM} "
          + $"-j REDIRECT --to-ports {port.VM}");
    }
    var list = rules.ToList();
    (int boot, List<string> rules)? written;
    lock(engine.Lock)
      written = hostPortRules;
    // Skips the shell call when this boot already has exactly these rules. On a new boot with
    // nothing recorded, an empty rule set needs no write, because the VM starts without the chain.
    if((written is { } current && current.boot == boot
      ? current.rules.SequenceEqual(list)
      : list.Count == 0) || !engine.Vm.IsRunning)
      return;
    var uplink = Uplink();
    string text = string.Join(' ', new[] { "*nat", ":DRATAFEN-HOST - [0:0]" }.Concat(list)
      .Append("COMMIT").Select(ContainerAgent.Quote));
    // The hook is only added where it isn't there yet
    string hook = $"PREROUTING -d {uplink.gateway}/32 -j DRATAFEN-HOST";
    // With --noflush, iptables-restore replaces only the DRATAFEN-HOST chain it declares and leaves
    // the rest of the nat table in place. The -C check adds the PREROUTING jump only once, so
    // repeated writes don't stack duplicate hooks.
    string command = $"printf '%s\\n' {text} | iptables-restore --noflush"
      + $" && {{ iptables -t nat -C {hook} 2>/dev/null || iptables -t nat -A {hook}; }}";
    if(engine.Agent.ShellIfRunning(command, boot) is not (var output, var status))
      return;
    if(status == 0) {
      // The rules are recorded only on success, so a failed attempt is retried on the next table
      // update.
      lock(engine.Lock)
        hostPortRules = (boot, list);
    } else {
      string error = output[^Math.Min(300, output.Length)..];
      Console.WriteLine("DrataFen's container engine: published ports aren't at "
        + "host.docker.internal: " + error);
    }
  }

  /// <summary>The names the VM shows, and what each one should be answered with</summary>
  private byte[] NamesTable() {
    List<DockerContainer> containers;
    lock(engine.Lock)
      containers = [.. engine.Containers.Values];
    List<Member> members = [];
    foreach(var container in containers) {
      string name;
      List<Endpoint> endpoints;
      Dictionary<string, List<string>> aliases, links;
      List<string> dns;
      lock(container.Condition) {
        name = container.Name;
        endpoints = [.. container.Endpoints];
        aliases = container.Networks.ToDictionary(network => network.Key,
          network => network.Value.ToList());
        links = container.EndpointConfigs.ToDictionary(config => config.Key,
          config => Strings(config.Value["Links"]));
        dns = Strings(container.HostConfig["Dns"]);
      }
      if(endpoints.Count > 0)
        members.Add(new(container.Id, name, container.Hostname, endpoints, aliases, links, dns));
    }
    HashSet<string> named;
    List<Subnet> subnets;
    lock(engine.Lock) {
      named = [];
      // Only networks in engine.Networks get names. Endpoints on predefined networks are left out of
      // the name table.
      foreach(var id in engine.Networks.Keys)
        named.Add(id);
      subnets = [.. engine.Networks.Values.Select(network => network.Subnet).OfType<Subnet>()];
    }
    var uplink = Uplink();
    var lines = subnets.Select(subnet => $"subnet {subnet}").ToList();
    foreach(var member in members.Where(member
      => member.Endpoints.Any(endpoint => named.Contains(endpoint.NetworkID)))) {
      HashSet<string> seen = [];
      void Add(string line) {
        if(seen.Add(line))
          lines.Add(line);
      }

      // The names of every container on each of this container's networks, with their
      // addresses on that network
      foreach(var endpoint in member.Endpoints.Where(endpoint => named.Contains(endpoint.NetworkID))) {
        string network = endpoint.NetworkName.ToLowerInvariant();
        foreach(var other in members) {
          var shared = other.Endpoints.FirstOrDefault(candidate => candidate.NetworkID == endpoint.NetworkID);
          if(shared is null)
            continue;
          List<string> names = [other.Name, other.Id[..Math.Min(12, other.Id.Length)],
            ..other.Aliases.GetValueOrDefault(endpoint.NetworkName) ?? [], other.Hostname];
          // Blank names and names with spaces are dropped, because a space would break the
          // space-separated table line.
          foreach(string name in names.Where(each => each.Length > 0 && !each.Contains(' '))) {
            string alias = name.ToLowerInvariant();
            // Every line is prefixed with the asking container's ID, so each container resolves
            // only the names of containers on its own networks.
            Add($"a {member.Id} {alias} {shared.Address}");
            Add($"a {member.Id} {alias}.{network} {shared.Address}");
          }
          Add($"ptr {member.Id} {shared.Address} {other.Name}.{endpoint.NetworkName}");
        }
        // Links on this network: the aliases after the target's name point at the linked
        // container's address on it
        foreach(string link in member.Links.GetValueOrDefault(endpoint.NetworkName) ?? []) {
          List<string> parts = [.. link.Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "")];
          if(parts.Count > 0) {
            string target = parts[0];
            // The target matches either a name or an ID prefix, and the first match wins.
            if(target?.Length > 0 && members.FirstOrDefault(member => member.Name == target
              || member.Id.StartsWith(target, StringComparison.Ordinal)) is { } linked
              && linked.Endpoints.FirstOrDefault(candidate => candidate.NetworkID == endpoint.NetworkID)
                is { } reached)
              foreach(string alias in parts.Skip(1).Where(alias => alias.Length > 0))
                Add($"a {member.Id} {alias.ToLowerInvariant()} {reached.Address}");
          }
        }
      }
      // Special names, on every network
      foreach(string name in new[] { "host.docker.internal", "gateway.docker.internal" })
        Add($"a {member.Id} {name} {uplink.gateway}");
      // The container's own DNS servers, where it names any
      var dns = member.Dns.Select(IPv4.Parse).OfType<IPv4>().ToList();
      if(dns.Count > 0)
        Add("up " + member.Id + " " + string.Join(' ', dns));
      // A container whose every endpoint is internal is flagged so the VM can treat it that way.
      if(member.Endpoints.All(endpoint => endpoint.IsInternal))
        Add("internal " + member.Id);
    }
    return System.Text.Encoding.UTF8.GetBytes(string.Join('\n', lines) + "\n");
  }

  /// <summary>A list of strings out of a JsonObject, or nothing</summary>
  private static List<string> Strings(System.Text.Json.Nodes.JsonNode? node)
    => node is System.Text.Json.Nodes.JsonArray array
      ? array.Select(item => (item as System.Text.Json.Nodes.JsonValue)?.TryGetValue(out string? value)
        == true ? value : null).OfType<string>().ToList() : [];

  /// <summary>What the VM's name table says about one container: its names on each network, the links on it, and its DNS servers</summary>
  private sealed record Member(string Id, string Name, string Hostname, List<Endpoint> Endpoints,
    Dictionary<string, List<string>> Aliases, Dictionary<string, List<string>> Links, List<string> Dns);
}
