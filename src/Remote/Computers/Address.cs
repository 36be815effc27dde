namespace DrataFen.Source.Remote.Computers;

// A computer's address: 'host' or 'host:port' (and '[2001:db8::1]:22' for an IPv6 with a port). Just 'host', the port is 22.
internal static class Address
{
    // The host and port for reaching this. What does not parse as a port is a host of its own ('a:b' out of an IPv6); the port is a value 1-65535.
    public static (string Host, int Port) Parse(string text)
    {
        string trimmed = text.Trim();

        // [2001:db8::1] or [2001:db8::1]:22: the brackets are what mark that address's own colons off the port's.
        if (trimmed.StartsWith('['))
        {
            // "[" with no "]" after it falls through to the colon rules below.
            int close = trimmed.IndexOf(']');
            if (close > 0)
            {
                string host = trimmed[1..close];
                // "[::1]:" has nothing after the colon and gets 22, as do "[::1]x22" and a port
                // out of range.
                return trimmed.Length > close + 2 && trimmed[close + 1] == ':' &&
                       int.TryParse(trimmed[(close + 2)..], out int ipv6Port) && ipv6Port is > 0 and < 65536
                    ? (host, ipv6Port)
                    : (host, 22);
            }
        }

        int colon = trimmed.LastIndexOf(':');
        // Only a single colon splits: "::1" or "fe80::1" have more than one and stay whole hosts
        // on 22; ":22" has its colon at 0 and is taken as a host too.
        return colon > 0 && trimmed.IndexOf(':') == colon &&
               int.TryParse(trimmed[(colon + 1)..], out int port) && port is > 0 and < 65536
            ? (trimmed[..colon], port)
            : (trimmed, 22);
    }

    // The host as the user would write it: without ':22', and with an IPv6 in brackets when a port follows.
    public static string Join(string host, int port)
    {
        host = host.Trim();
        // Port 22 is left off, so Join(Parse(x)) gives "host" back for "host:22".
        return port == 22 ? host : host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
    }
}
