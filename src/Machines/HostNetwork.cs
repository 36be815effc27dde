using System;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

/// <summary>
/// DrataFen's own network, and the switch a VM's card hangs off.
///
/// <para>It is an ICS network on one fixed subnet, made and read through
/// <c>computenetwork.dll</c>.</para>
/// </summary>
internal static class HostNetwork
{
    /// <summary>
    /// The network's name and the subnet it hands out.
    /// </summary>
    private const string Name = "DrataFen", Subnet = "172.31.250.0/24";

    /// <summary>The address a VM on this network routes through.</summary>
    public const string Gateway = "172.31.250.1";

    /// <summary>
    /// DrataFen's ID for the network.
    /// </summary>
    public static readonly Guid Id = new("7B7D6CF7-A9F0-4DB0-A974-171EBBE6A727");

    /// <summary>
    /// Brings the network into existence if it is not already. Safe to call every
    /// time — it does nothing when the network is already there.
    /// </summary>
    public static void Ensure()
    {
        Guid id = Id;
        // The error string can be set even when the call succeeds, so it is freed on both paths.
        if (HcnOpenNetwork(ref id, out nint network, out nint error) >= 0)
        {
            Free(error);
            HcnCloseNetwork(network);
            return;
        }
        // Any failure to open is treated as absent and falls through to creation; a real fault
        // shows up in the create.
        Free(error);

        // The subnet, gateway and default route are fixed. Endpoints get addresses from this
        // static pool.
        JsonObject settings = new()
        {
            ["SchemaVersion"] = new JsonObject { ["Major"] = 2, ["Minor"] = 2 },
            ["Name"] = Name,
            ["Type"] = "ICS",
            ["Flags"] = 3,
            ["Ipams"] = new JsonArray(new JsonObject
            {
                ["Type"] = "Static",
                ["Subnets"] = new JsonArray(new JsonObject
                {
                    ["IpAddressPrefix"] = Subnet,
                    ["Routes"] = new JsonArray(new JsonObject
                    {
                        ["NextHop"] = Gateway,
                        ["DestinationPrefix"] = "0.0.0.0/0",
                    }),
                }),
            }),
        };

        // The fixed ID means a second creator racing this one fails here, rather than making a
        // duplicate.
        Check(HcnCreateNetwork(ref id, settings.ToJsonString(), out network, out error), error, "Make DrataFen's network");
        HcnCloseNetwork(network);
    }

    /// <summary>
    /// Creates a VM's network endpoint on this network, replacing any endpoint that
    /// already has <paramref name="id"/>. Returns the endpoint's ID and the MAC address
    /// it came back with — the one asked for, or the one Hyper-V chose when none was named.
    /// </summary>
    public static (Guid Id, string MacAddress) CreateEndpoint(string owner, string? macAddress = null, Guid? id = null)
    {
        Ensure();
        // The old endpoint is deleted before reuse, because creating with an existing ID would
        // collide. The delete is quiet if nothing is there.
        if (id is Guid previous) DeleteEndpoint(previous);

        Guid networkId = Id;
        Check(HcnOpenNetwork(ref networkId, out nint network, out nint error), error, "Open DrataFen's network");
        try
        {
            // The given ID is reused, so a VM's configuration that names it stays valid across a
            // recreate.
            Guid endpointId = id ?? Guid.NewGuid();
            JsonObject settings = new()
            {
                ["SchemaVersion"] = new JsonObject { ["Major"] = 2, ["Minor"] = 16 },
                ["Owner"] = owner,
                ["HostComputeNetwork"] = Id.ToString(),
            };
            if (macAddress != null) settings["MacAddress"] = macAddress;

            Check(HcnCreateEndpoint(network, ref endpointId, settings.ToJsonString(), out nint endpoint, out error),
                error, "Make the VM's network card");
            try
            {
                // The property query is passed as null, which asks for the full property set.
                Check(HcnQueryEndpointProperties(endpoint, null!, out nint properties, out error), error, "Read the VM's network card");
                // When the service returns no MAC, the requested one is used. When none was
                // requested either, the result is an empty string.
                string mac = JsonNode.Parse(Take(properties) ?? "{}")?["MacAddress"]?.GetValue<string>()
                    ?? macAddress ?? "";
                return (endpointId, mac);
            }
            finally
            {
                HcnCloseEndpoint(endpoint);
            }
        }
        finally
        {
            HcnCloseNetwork(network);
        }
    }

    /// <summary>An endpoint's properties, or null if there is no endpoint by that ID.</summary>
    public static string? EndpointProperties(Guid id)
    {
        // Any failure to open is reported as absent, not only a true not-found.
        if (HcnOpenEndpoint(ref id, out nint endpoint, out nint error) < 0)
        {
            Free(error);
            return null;
        }

        try
        {
            Check(HcnQueryEndpointProperties(endpoint, null!, out nint properties, out error), error, "Read the VM's network card");
            return Take(properties);
        }
        finally
        {
            HcnCloseEndpoint(endpoint);
        }
    }

    /// <summary>Deletes an endpoint. Quiet if there is none by that ID.</summary>
    public static void DeleteEndpoint(Guid id)
    {
        // The result is discarded, so a missing endpoint and a real failure both pass silently.
        HcnDeleteEndpoint(ref id, out nint error);
        Free(error);
    }

    /// <summary>The network's properties, or null if the network does not exist.</summary>
    public static string? Properties()
    {
        Guid id = Id;
        if (HcnOpenNetwork(ref id, out nint network, out nint error) < 0)
        {
            Free(error);
            return null;
        }

        try
        {
            Check(HcnQueryNetworkProperties(network, null!, out nint properties, out error), error, "Read DrataFen's network");
            return Take(properties);
        }
        finally
        {
            HcnCloseNetwork(network);
        }
    }

    private static void Check(int result, nint error, string action)
    {
        // The error string is taken before the result is tested, so it is freed even on success.
        string? failed = Take(error);
        if (result < 0) throw new HostComputeException(result, action, failed);
    }

    private static string? Take(nint text)
    {
        if (text == nint.Zero) return null;
        try
        {
            return Marshal.PtrToStringUni(text);
        }
        finally
        {
            CoTaskMemFree(text);
        }
    }

    private static void Free(nint text)
    {
        if (text != nint.Zero) CoTaskMemFree(text);
    }

    [DllImport("computenetwork.dll", CharSet = CharSet.Unicode)]
    private static extern int HcnCreateNetwork(
        ref Guid id, string settings, out nint network, out nint error);

    [DllImport("computenetwork.dll")] private static extern int HcnOpenNetwork(ref Guid id, out nint network, out nint error);
    [DllImport("computenetwork.dll")] private static extern int HcnCloseNetwork(nint network);
    [DllImport("computenetwork.dll", CharSet = CharSet.Unicode)]
    private static extern int HcnQueryNetworkProperties(nint network, string query, out nint properties, out nint error);

    [DllImport("computenetwork.dll", CharSet = CharSet.Unicode)]
    private static extern int HcnCreateEndpoint(
        nint network, ref Guid id, string settings, out nint endpoint, out nint error);
    [DllImport("computenetwork.dll")] private static extern int HcnOpenEndpoint(ref Guid id, out nint endpoint, out nint error);
    [DllImport("computenetwork.dll")] private static extern int HcnCloseEndpoint(nint endpoint);
    [DllImport("computenetwork.dll", CharSet = CharSet.Unicode)]
    private static extern int HcnQueryEndpointProperties(nint endpoint, string query, out nint properties, out nint error);
    [DllImport("computenetwork.dll")] private static extern int HcnDeleteEndpoint(
        ref Guid id, out nint error);

    // The strings computenetwork.dll returns, results and errors alike, are freed with CoTaskMemFree.
    [DllImport("ole32.dll")] private static extern void CoTaskMemFree(nint memory);
}
