using System.Globalization;
using System.Text;

// IPv4-only address arithmetic: an address is one unsigned integer, and a
// subnet keeps its base masked to the network address.
namespace DrataFen.Source.Containers;

/// <summary>An IPv4 address as its 32-bit big-endian value; this type's equality is value equality.</summary>
readonly record struct IPv4(uint Value) : IComparable<IPv4>
{
    /// <summary>null on any text that is not four decimal octets.</summary>
    public static IPv4? Parse(string? text)
    {
        // Each part must be 1 to 3 digits with no sign or spaces, and must fit in a byte, so "256"
        // and "+1" are rejected.
        if (text is null) return null;
        string[] parts = text.Split('.');
        if (parts.Length != 4) return null;
        uint value = 0;
        foreach (string part in parts)
        {
            if (part.Length is 0 or > 3
                || !byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out byte octet))
                return null;
            value = value << 8 | octet;
        }
        return new IPv4(value);
    }

    public override string ToString() => $"{Value >> 24}.{(Value >> 16) & 0xFF}.{(Value >> 8) & 0xFF}.{Value & 0xFF}";

    public int CompareTo(IPv4 other) => Value.CompareTo(other.Value);
    public static bool operator <(IPv4 left, IPv4 right) => left.Value < right.Value;
    public static bool operator >(IPv4 left, IPv4 right) => left.Value > right.Value;
    public static bool operator <=(IPv4 left, IPv4 right) => left.Value <= right.Value;
    public static bool operator >=(IPv4 left, IPv4 right) => left.Value >= right.Value;

    /// <summary>
    /// A MAC derived from the address: 02:42 followed by the four address
    /// bytes, which keeps the mapping reversible without any table.
    /// </summary>
    public string DockerMAC => $"02:42:{Value >> 24:x2}:{(Value >> 16) & 0xFF:x2}:{(Value >> 8) & 0xFF:x2}:{Value & 0xFF:x2}";
}

/// <summary>
/// An IPv4 prefix, normalised to its network address on construction.
/// `Mask` is u32.MaxValue << (32 - Prefix), and 0 for Prefix 0.
/// </summary>
readonly record struct Subnet
{
    public IPv4 Base { get; }
    public int Prefix { get; }

    public Subnet(IPv4 @base, int prefix)
    {
        Prefix = prefix;
        Base = new IPv4(@base.Value & MaskOf(prefix));
    }

    /// <summary>null unless <c>text</c> is strictly an IPv4 CIDR range with a prefix of 1..30.</summary>
    public static Subnet? Parse(string? text)
    {
        if (text is null) return null;
        // Empty segments are dropped before counting, so a trailing "/" does not add a part.
        string[] parts = text.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2
            || IPv4.Parse(parts[0]) is not { } address
            || !int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int prefix)
            || prefix is < 1 or > 30)
            return null;
        return new Subnet(address, prefix);
    }

    public override string ToString() => $"{Base}/{Prefix}";

    /// <summary>
    /// Prefix 0 needs its own case: C# masks a uint shift count to 5 bits, so shifting by 32 would
    /// leave all ones instead of zero.
    /// </summary>
    public static uint MaskOf(int prefix) => prefix is 0 ? 0 : uint.MaxValue << (32 - prefix);
    public uint Mask => MaskOf(Prefix);

    /// <summary>The all-ones-host address.</summary>
    public IPv4 Broadcast => new(Base.Value | ~Mask);
    public IPv4 FirstHost => new(Base.Value + 1);
    public IPv4 LastHost => new(Broadcast.Value - 1);

    public bool Contains(IPv4 address) => (address.Value & Mask) == Base.Value;
    /// <summary>
    /// Prefixes nest, so two subnets overlap exactly when one contains the other's base address.
    /// </summary>
    public bool Overlaps(Subnet other) => Contains(other.Base) || other.Contains(Base);

    /// <summary>The private ranges scanned for a free network, in preference order: 172.17.0.0/16 .. 172.30.0.0/16 (skipping the one holding 172.31.250.0), then 192.168.0.0/20 .. 192.168.240.0/20.</summary>
    public static readonly IReadOnlyList<Subnet> Pools = BuildPools();

    /// <summary>Docker's stock default bridge subnet.</summary>
    public static readonly Subnet DefaultBridge = new(new IPv4(172u << 24 | 17 << 16), 16);

    private static List<Subnet> BuildPools()
    {
        var pools = new List<Subnet>();
        var reserved = new IPv4((172u << 24) | (31u << 16) | (250u << 8));
        foreach (int second in Enumerable.Range(17, 15))
        {
            var pool = new Subnet(new IPv4((172u << 24) | ((uint) second << 16)), 16);
            if (pool.Contains(reserved)) continue;
            pools.Add(pool);
        }
        foreach (int index in Enumerable.Range(0, 16))
            pools.Add(new Subnet(new IPv4((192u << 24) | (168u << 16) | ((uint) (index * 16) << 8)), 20));
        return pools;
    }

}

/// <summary>
/// Detach-key parsing and matching for an attached input stream: `ctrl-a`
/// .. `ctrl-z`, `ctrl-@`, `ctrl-[`, `ctrl-\`, `ctrl-]`, `ctrl-^`, `ctrl-_`,
/// or any single-byte character.
/// </summary>
sealed class DetachKeys
{
    public byte[] Keys { get; }

    /// <summary>
    /// The count of keys matched so far. It carries over between Filter calls, so a sequence split
    /// across reads is still detected.
    /// </summary>
    private int matched;

    public DetachKeys(string text)
    {
        // With no text given, the default ctrl-p,ctrl-q yields bytes 16 and 17.
        string spec = string.IsNullOrEmpty(text) ? "ctrl-p,ctrl-q" : text;
        if (spec.Equals("none", StringComparison.OrdinalIgnoreCase)) { Keys = []; return; }
        List<byte> keys = [];
        foreach (string token in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string lowered = token.ToLowerInvariant();
            if (lowered.StartsWith("ctrl-", StringComparison.Ordinal) && lowered.Length == 6)
            {
                // Subtracting 96 maps 'a' (97) to 1 and 'z' to 26. Unknown ctrl- letters and
                // multi-byte characters are silently dropped.
                if (lowered[5] is >= 'a' and <= 'z') keys.Add((byte) (lowered[5] - 96));
                else if (Positions.ContainsKey(lowered[5])) keys.Add(Positions[lowered[5]]);
            }
            else
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(token);
                if (bytes.Length == 1) keys.Add(bytes[0]);
            }
        }
        Keys = [.. keys];
    }

    private static readonly Dictionary<char, byte> Positions = new()
    {
        ['@'] = 0, ['['] = 27, ['\\'] = 28, [']'] = 29, ['^'] = 30, ['_'] = 31,
    };

    /// <summary>
    /// What to forward and whether the whole key combination was detected;
    /// a partial match is held back and replayed when it breaks off.
    /// </summary>
    public (byte[] Forwarded, bool Detached) Filter(byte[] data)
    {
        // With no keys configured, every byte passes through unchanged.
        if (Keys.Length == 0) return (data, false);
        List<byte> forwarded = new(data.Length);
        foreach (byte current in data)
        {
            if (current == Keys[matched])
            {
                if (++matched == Keys.Length)
                {
                    matched = 0;
                    // Bytes that follow the detach sequence in this buffer are discarded.
                    return (forwarded.ToArray(), true);
                }
                continue;
            }
            // The held-back partial match is forwarded first, so with keys 16,17 the input 16,65
            // forwards 16,65.
            for (int replay = 0; replay < matched; replay++) forwarded.Add(Keys[replay]);
            // If the breaking byte is itself the first key, it starts a new match instead of being
            // forwarded.
            matched = current == Keys[0] ? 1 : 0;
            if (matched == 0) forwarded.Add(current);
        }
        return (forwarded.ToArray(), false);
    }
}
