using System.Text;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// A parsed HTTP request: method, decoded path, `/v1.x`-stripped components,
/// the API version (when pinned), and the query params.
/// </summary>
internal sealed record HttpRequest(
    string Method,
    string Path,
    string[] Components,
    string? ApiVersion,
    Dictionary<string, List<string>> Query,
    Dictionary<string, string> Headers)
{
    /// <summary>
    /// A repeated parameter resolves to its last occurrence. An absent name, or a name with no
    /// values, yields null.
    /// </summary>
    public string? Value(string name) =>
        Query.TryGetValue(name, out var values) && values.Count > 0 ? values[^1] : null;

    /// <summary>
    /// Only "1" and "true" in any case count as set. "yes", "0" or an absent value are all false.
    /// </summary>
    public bool Flag(string name) =>
        Value(name) is { } value && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Absent, empty or non-numeric values yield null rather than zero.
    /// </summary>
    public int? Int(string name) => int.TryParse(Value(name), out var value) ? value : null;

    /// <summary>The ListOptions `filters` selector, in Docker's JSON form
    /// (`{"name":["x"],"label":{"k=v":true}}`) → name → values or keys.</summary>
    public Dictionary<string, List<string>> Filters
    {
        get
        {
            Dictionary<string, List<string>> filters = new();
            // A missing or malformed filters value, or JSON that is not an object, gives an empty
            // map instead of an error.
            if (Value("filters") is not { } raw ||
                Json.Parse(Encoding.UTF8.GetBytes(raw)) is not JsonObject root)
            {
                return filters;
            }
            foreach ((string key, JsonNode? node) in root)
            {
                // A key whose value is neither array nor object maps to an empty list. A null
                // array item becomes "".
                filters[key] = node switch
                {
                    JsonArray array => array.Select(item => item?.ToString() ?? "").ToList(),
                    JsonObject selectors => selectors.Select(item => item.Key).ToList(),
                    _ => []
                };
            }
            return filters;
        }
    }

    /// <summary>Hijack requests carry an `Upgrade` header.</summary>
    public bool WantsUpgrade => Headers.ContainsKey("upgrade");
}
