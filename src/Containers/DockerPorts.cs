namespace DrataFen.Source.Containers;

static class DockerPorts
{
    public sealed record PortLink(
        string Host,
        int PublicPort,
        int PrivatePort,
        string Type,
        Uri? Url) {
    	public string Title => $"{(Host.Contains(':') ? $"[{Host}]" : Host)}:{PublicPort} → {PrivatePort}{(Type == "tcp" ? "" : $"/{Type}")}";
    }

    public static List<PortLink> Links(DockerContainerSummary container, DockerContainerDetails? details = null)
    {
        var links = new List<PortLink>();
        foreach (var port in container.Ports ?? [])
        {
            if (port.PublicPort is int publicPort and > 0)
            {
                Add(port.Ip,
                    publicPort,
                    port.PrivatePort ?? publicPort,
                    port.Type,
                    ref links);
            }
        }
        string? networkMode = details?.HostConfig?.NetworkMode ?? container.HostConfig?.NetworkMode;
        bool running = details?.State?.Running ?? container.State is "running" or "paused";
        if (networkMode == "host" && running)
        {
            // Host networking publishes all exposed ports without creating bindings
            foreach (string exposed in details?.Config?.ExposedPortNames ?? [])
            {
                var parts = exposed.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int port) && port > 0)
                {
                    Add(null,
                        port,
                        port,
                        parts.Length > 1 ? parts[1] : "tcp",
                        ref links);
                }
            }
        }
        links.Sort((a, b) =>
        {
            int comparison = a.PublicPort.CompareTo(b.PublicPort);
            if (comparison == 0) comparison = string.CompareOrdinal(a.Type, b.Type);
            if (comparison == 0) comparison = string.CompareOrdinal(a.Host, b.Host);
            return comparison;
         });
        return links;
    }

    static string Host(string? ip) =>
        (ip ?? "") is "" or "0.0.0.0" or "::" or "127.0.0.1" or "::1" ? "localhost" : ip!;

    static void Add(string? ip, int publicPort, int privatePort, string? type, ref List<PortLink> links)
    {
        string protocol = (type ?? "tcp").ToLowerInvariant();
        string host = Host(ip);
        if (links.Any(link => link.Host == host && link.PublicPort == publicPort && link.Type == protocol)) return;
        string literal = host.Contains(':') ? $"[{host}]" : host;
        string scheme = privatePort is 443 or 8443 ? "https" : "http";
        Uri? url = null;
        if (protocol == "tcp" && Uri.TryCreate($"{scheme}://{literal}:{publicPort}", UriKind.Absolute, out var value))
        {
            url = value;
        }
        links.Add(new PortLink(host, publicPort, privatePort, protocol, url));
    }
}
