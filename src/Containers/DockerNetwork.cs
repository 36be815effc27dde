/*
 * Models a container network: one is either rebuilt from a stored JSON record, or is one of three
 * predefined networks (bridge, host, none). It can be written back as a record, as an
 * inspect-style object, or as a one-line bridge description. Subnet, Gateway and IPRange are its
 * only mutable state, and AssignAddresses fills them once for a new network. It takes the first
 * IPv4 IPAM config when that config names a subnet; otherwise it takes the first default pool that
 * overlaps nothing already used. The other derived properties read the raw Options object on each
 * call: the Internal flag, driver options for MTU and masquerade, and the IPAM config list.
 */
using System.Text.Json.Nodes;
using System.Globalization;

namespace DrataFen.Source.Containers;

/// <summary>
/// One container network: a bridge (<c>br-&lt;id&gt;</c>) with one IPv4 subnet.
/// </summary>
internal sealed class DockerNetwork
{
    public string Id { get; }
    public string Name { get; }
    public string Driver { get; }
    public Dictionary<string, string> Labels { get; }
    public DateTime Created { get; }
    public JsonObject Options { get; }
    public bool IsPredefined { get; }
    public Subnet? Subnet { get; private set; }
    public IPv4? Gateway { get; private set; }
    public Subnet? IPRange { get; private set; }

    private static DockerNetwork Builtin(string name, string driver)
    {
        // The id repeats the name's first letter 64 times; for example, "host" gives 64 'h'
        // characters. Labels and options start empty, and the creation time is the Unix epoch.
        DockerNetwork network = new(new(name[0], 2 * 32), name, driver, [], DateTime.UnixEpoch, [], true);

        if (name == "bridge")
        {
            // Only the bridge network gets a subnet and a gateway, so host and none have
            // HasAddresses false and a null BridgeLine.
            network.Subnet = Containers.Subnet.DefaultBridge;
            network.Gateway = Containers.Subnet.DefaultBridge.FirstHost;
        }
        return network;
    }

    /// <summary>
    /// Uses the first 12 characters of Id, or the whole Id when it is shorter; a 64-character id
    /// gives a 15-character name such as "br-" plus 12 characters.
    /// </summary>
    public string Bridge => $"br-{Id[..Math.Min(12, Id.Length)]}";

    /// <summary>
    /// Bool may give null for a missing option, and the == true test treats that as not internal;
    /// macvlan and ipvlan networks count as internal whatever the option says.
    /// </summary>
    public bool IsInternal => ImageJson.Bool(this.Options["Internal"]) == true || Driver is "macvlan" or "ipvlan";

    private Dictionary<string, string> DriverOptions => ImageJson.StringMap(Options["Options"]) ?? [];

    /// <summary>
    /// Accepts an optional sign but no spaces, and clamps the value: "100" gives 576 and "9216"
    /// gives 9000. A missing or unparsable value gives 1500.
    /// </summary>
    public int Mtu => int.TryParse(DriverOptions.GetValueOrDefault("com.docker.network.driver.mtu"),
                         NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value)
                     ? Math.Clamp(value, 576, 9000)
                     : 1500;

    /// <summary>
    /// Masquerade is off only when the option is exactly "false" in an ordinal compare, so a
    /// missing option or "False" leaves it on.
    /// </summary>
    public bool Masquerade => DriverOptions.GetValueOrDefault("com.docker.network.bridge.enable_ip_masquerade") != "false";

    /// <summary>
    /// Collects the values of every IPAM config's AuxiliaryAddresses map; values that IPv4.Parse
    /// cannot read are dropped by OfType.
    /// </summary>
    public List<IPv4> AuxiliaryAddresses =>
        IpamConfigs()
            .SelectMany(config => (ImageJson.StringMap(config["AuxiliaryAddresses"]) ?? []).Values)
            .Select(value => IPv4.Parse(value))
            .OfType<IPv4>().ToList();

    /// <summary>
    /// Reads Options["IPAM"]["Config"]; when IPAM is not a JSON object, null is passed to
    /// ImageJson.Objects.
    /// </summary>
    private IEnumerable<JsonObject> IpamConfigs() =>
        ImageJson.Objects((this.Options["IPAM"] as JsonObject)?["Config"]);

    /// <summary>
    /// The line that describes this network's bridge. null when the network has no subnet
    /// or gateway.
    /// </summary>
    public string? BridgeLine
    {
        get
        {
            if (Subnet is not { } subnet
                || Gateway is not { } gateway)
            {
                return null;
            }
            string address = DockerContainer.IsLAN(Driver) ? "192.0.0.8/32" : $"{gateway}/{subnet.Prefix}";
            return $"bridge {Bridge} {address} {subnet} {gateway.DockerMAC} "
                   + $"{(IsInternal ? 1 : 0)} {(Masquerade ? 1 : 0)} {Mtu}";
        }
    }

    /// <summary>
    /// The macvlan/ipvlan case is tested first, so an IPv6-enabled macvlan network shows only the
    /// LAN warning; an empty string means there is nothing to warn about.
    /// </summary>
    public string Warning => Driver switch
    {
        "macvlan" or "ipvlan" =>
            $"DrataFen's containers can't join this PC's own network: on this {Driver} "
            + "network they reach each other only. To reach them from this PC, use a bridge "
            + "network and publish ports (-p).",
        _ when ImageJson.Bool(this.Options["EnableIPv6"]) == true =>
            "DrataFen's container networks have IPv4 only for now: this network has no IPv6 "
            + "addresses.",
        _ => "",
    };

    /// <summary>Whether containers can get addresses here: a subnet and a gateway.</summary>
    public bool HasAddresses => Subnet != null && Gateway != null;

    public bool CreatedBefore(string until) => DockerTime.Created(this.Created, until);

    /// <summary>Whether container names resolve here: every network but the predefined ones.</summary>
    public bool HasDNS => !IsPredefined;

    /// <summary>
    /// Does nothing once a subnet is set or for a predefined network, so a subnet restored by
    /// FromRecord is kept. Every failure throws ContainerError with a status of 400 or 403. The
    /// taken subnets are checked on both paths, while uplink applies only to a user subnet and
    /// outside only to pool choice.
    /// </summary>
    public void AssignAddresses(IReadOnlyCollection<Subnet> taken, IReadOnlyCollection<Subnet>? outside = null, Subnet? uplink = null)
    {
        if (this.Subnet is not null || IsPredefined)
        {
            return;
        }

        // The first IPAM entry that is not an IPv6 subnet.
        JsonObject? user = IpamConfigs().FirstOrDefault(entry
            => ImageJson.String(entry["Subnet"])?.Contains(':') != true);

        // Only non-empty Subnet text counts here. An entry holding just a Gateway or an IPRange
        // falls through to the default pools, and those fields are then ignored.
        if (ImageJson.String(user?["Subnet"]) is { Length: > 0 } text)
        {
            if (Containers.Subnet.Parse(text) is not { } chosen)
            {
                throw new ContainerError(
                    $"invalid subnet {text}: use a.b.c.d/n, n from 1 to 30", 400);
            }
            // The cast to Subnet? makes FirstOrDefault yield null when nothing overlaps, so the
            // pattern matches only a real overlapping subnet.
            if (taken.Where(other => other.Overlaps(chosen)).Select(other => (Subnet?)other).FirstOrDefault() is { } other)
            {
                throw new ContainerError(
                    $"invalid pool request: Pool overlaps with other one on this address space ({other})", 403);
            }

            // The gateway defaults to the subnet's first host, and a given gateway must lie inside
            // the chosen subnet.
            IPv4 gateway = chosen.FirstHost;
            if (ImageJson.String(user?["Gateway"]) is { Length: > 0 } gatewayText)
            {
                if (IPv4.Parse(gatewayText) is not { } given
                    || !chosen.Contains(given))
                {
                    throw new ContainerError(
                        $"no matching subnet for gateway {gatewayText}", 400);
                }
                gateway = given;
            }
            if (ImageJson.String(user?["IPRange"]) is { Length: > 0 } rangeText)
            {
                if (Containers.Subnet.Parse(rangeText) is not { } parsedRange
                    || !chosen.Contains(parsedRange.Base)
                    || parsedRange.Prefix < chosen.Prefix)
                {
                    throw new ContainerError(
                        $"invalid ip range {rangeText}: it must be inside the subnet {chosen}", 400);
                }
                this.IPRange = parsedRange;
            }

            // A subnet overlapping the container VM's own network is refused when it is no
            // wider than that network or when that network holds its gateway.
            if (uplink is { } ownUplink && ownUplink.Overlaps(chosen) && !DockerContainer.IsLAN(Driver)
                && (chosen.Prefix >= ownUplink.Prefix || ownUplink.Contains(gateway)))
            {
                throw new ContainerError(
                    $"invalid pool request: {chosen} overlaps {ownUplink}, the container VM's own network: choose another subnet", 403);
            }

            // Subnet and Gateway are set only after every check passes, so a failed request leaves
            // both null.
            this.Subnet = chosen;
            this.Gateway = gateway;
            return;
        }

        // The first default pool that overlaps neither the taken subnets nor the outside ones.
        List<Subnet> used = [.. taken, .. outside ?? []];
        // Pools are tried in their listed order, and the first that overlaps none of the taken or
        // outside subnets is used.
        foreach (Subnet pool in Containers.Subnet.Pools)
        {
            if (!used.Any(other => other.Overlaps(pool)))
            {
                this.Subnet = pool;
                this.Gateway = pool.FirstHost;
                return;
            }
        }
        throw new ContainerError("could not find an available, non-overlapping IPv4 address pool among the defaults to assign to the network: remove networks you don't use (docker network prune)", 403);
    }

    /// <summary>
    /// Stores the given labels dictionary and options object as they are, without copying them.
    /// </summary>
    private DockerNetwork(string id, string name, string driver, Dictionary<string, string> labels, DateTime created, JsonObject options, bool isPredefined)
    {
        this.Id = id;
        this.Name = name;
        this.Driver = driver;
        this.Labels = labels;
        this.Created = created;
        this.Options = options;
        this.IsPredefined = isPredefined;
    }

    /// <summary>
    /// Built once when the type is initialised; the bridge entry takes its addresses from
    /// Subnet.DefaultBridge.
    /// </summary>
    public static readonly IReadOnlyList<DockerNetwork> Predefined = [Builtin("bridge", "bridge"), Builtin("host", "host"), Builtin("none", "null")];

    /// <summary>
    /// Returns null when Id or Name is not a string. Driver defaults to "bridge", and an unreadable
    /// creation time falls back to the current UTC time. A network read from a record is never
    /// predefined.
    /// </summary>
    public static DockerNetwork? FromRecord(JsonObject record)
    {
        if (ImageJson.String(record["Id"]) is not { } id
            || ImageJson.String(record["Name"]) is not { } name)
        {
            return null;
        }
        DockerNetwork network = new(id, name, ImageJson.String(record["Driver"]) ?? "bridge",
                             ImageJson.StringMap(record["Labels"]) ?? [],
                             DockerTime.Parse(ImageJson.String(record["Created"]) ?? "") ?? DateTime.UtcNow,
                             ImageJson.Copy(record["Options"]), false);
        network.Subnet = Containers.Subnet.Parse(ImageJson.String(record["Subnet"]));
        network.Gateway = IPv4.Parse(ImageJson.String(record["Gateway"]));
        network.IPRange = Containers.Subnet.Parse(ImageJson.String(record["IPRange"]));
        return network;
    }

    /// <summary>
    /// Writes the same keys FromRecord reads, cloning Options so that later edits to the record do
    /// not reach this network. Subnet, Gateway and IPRange are written only when set.
    /// </summary>
    public JsonObject Record
    {
        get
        {
            JsonObject value = new()
            {
                ["Id"] = Id, ["Name"] = Name, ["Driver"] = Driver, ["Labels"] = ImageJson.Object(Labels),
                ["Created"] = DockerTime.String(this.Created), ["Options"] = this.Options.DeepClone(),
            };
            if (this.Subnet is { } subnet)
            {
                value["Subnet"] = subnet.ToString();
            }
            if (this.Gateway is { } gateway)
            {
                value["Gateway"] = gateway.ToString();
            }
            if (this.IPRange is { } range)
            {
                value["IPRange"] = range.ToString();
            }
            return value;
        }
    }

    /// <summary>
    /// Every filter key given must match. Within one key any value may match: name by substring, id
    /// by prefix, and driver exactly. Asking for both type custom and type builtin matches no
    /// network.
    /// </summary>
    public bool Matches(Dictionary<string, List<string>> filters)
    {
        if (filters.TryGetValue("name", out List<string>? names) && !names.Any(each => Name.Contains(each, StringComparison.Ordinal)))
        {
            return false;
        }
        if (filters.TryGetValue("id", out List<string>? ids) && !ids.Any(each => Id.StartsWith(each, StringComparison.Ordinal)))
        {
            return false;
        }
        if (filters.TryGetValue("driver", out List<string>? drivers) && !drivers.Contains(Driver))
        {
            return false;
        }
        if (filters.TryGetValue("type", out List<string>? types))
        {
            if (types.Contains("custom") && this.IsPredefined)
            {
                return false;
            }
            if (types.Contains("builtin") && !this.IsPredefined)
            {
                return false;
            }
        }
        return DockerLabels.Match(this.Labels, filters.GetValueOrDefault("label"));
    }

    public JsonObject Json(DockerEngine engine)
    {
        JsonObject containers = [];
        List<DockerContainer> members;
        lock (engine.Lock)
        {
            members = [.. engine.Containers.Values];
        }
        foreach (DockerContainer container in members)
        {
            if (container.CurrentEndpoints.FirstOrDefault(endpoint => endpoint.NetworkID == this.Id) is { } endpoint)
            {
                containers[container.Id] = new JsonObject
                {
                    ["Name"] = container.Name, ["EndpointID"] = endpoint.Id, ["MacAddress"] = endpoint.Mac,
                    ["IPv4Address"] = $"{endpoint.Address}/{endpoint.Subnet.Prefix}", ["IPv6Address"] = "",
                };
            }
        }
        JsonObject? ipam = this.Options["IPAM"] as JsonObject;
        // Only configs with a non-empty Subnet are listed, and each item keeps just its non-empty
        // fields.
        List<JsonObject> pinned = [.. IpamConfigs().Where(entry => ImageJson.String(entry["Subnet"]) is { Length: > 0 })];
        JsonArray entries = [];
        // IPv4 entries first, then IPv6 ones.
        foreach (JsonObject entry in pinned.Where(entry => !IsIPv6(entry))
                                      .Concat(pinned.Where(IsIPv6)))
        {
            JsonObject item = [];
            foreach (string field in new[] { "Subnet", "IPRange", "Gateway" })
            {
                if (ImageJson.String(entry[field]) is { Length: > 0 } value)
                {
                    item[field] = value;
                }
            }
            if (ImageJson.StringMap(entry["AuxiliaryAddresses"]) is { Count: > 0 } aux)
            {
                item["AuxiliaryAddresses"] = ImageJson.Object(aux);
            }
            entries.Add(item);
        }
        // When no IPv4 config was given but a pool subnet was assigned, that subnet and its
        // gateway are added so the inspect output shows them.
        if (!pinned.Any(entry => !IsIPv6(entry)) && this.Subnet is { } chosen && this.Gateway is { } gateway)
        {
            entries.Add(new JsonObject
            {
                ["Subnet"] = chosen.ToString(), ["Gateway"] = gateway.ToString(),
            });
        }

        // Missing options default to EnableIPv4 true, EnableIPv6, Internal and Attachable false,
        // and an IPAM driver of "default".
        return new JsonObject
        {
            ["Name"] = this.Name, ["Id"] = this.Id, ["Created"] = DockerTime.String(this.Created),
            ["Scope"] = "local", ["Driver"] = this.Driver, ["EnableIPv4"] = ImageJson.Bool(this.Options["EnableIPv4"]) ?? true,
            ["EnableIPv6"] = ImageJson.Bool(this.Options["EnableIPv6"]) ?? false,
            ["IPAM"] = new JsonObject
            {
                ["Driver"] = ImageJson.String(ipam?["Driver"]) is { Length: > 0 } driver ? driver : "default",
                ["Options"] = ipam?["Options"]?.DeepClone(), ["Config"] = entries,
            },
            ["Internal"] = ImageJson.Bool(this.Options["Internal"]) ?? false,
            ["Attachable"] = ImageJson.Bool(this.Options["Attachable"]) ?? false, ["Ingress"] = false,
            ["ConfigFrom"] = new JsonObject { ["Network"] = "" }, ["ConfigOnly"] = false,
            ["Containers"] = containers, ["Options"] = ImageJson.Copy(this.Options["Options"]),
            ["Labels"] = ImageJson.Object(this.Labels),
        };
    }

    /// <summary>
    /// A Subnet containing ':' counts as IPv6; a missing subnet counts as IPv4.
    /// </summary>
    private static bool IsIPv6(JsonObject entry) => ImageJson.String(entry["Subnet"])?.Contains(':') ?? false;
}
