namespace DrataFen.Source.Remote;

/// <summary>The names a <see cref="RemoteFeature"/> goes by: on the wire and in settings, and to the user.</summary>
public static class RemoteFeatures
{
    /// <summary>The name in settings and on the link, as a Mac sends and reads it: "seeScreen", "commands"…</summary>
    public static string RawValue(this RemoteFeature feature)
    {
        var name = feature.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static string Title(this RemoteFeature feature) => Locale.Localized($"RemoteFeature{feature}");

    public static string Detail(this RemoteFeature feature) => Locale.Localized($"RemoteFeature{feature}Detail");

    /// <summary>What a computer is told when it asks for a feature that is off on this PC, named <paramref name="name"/>.</summary>
    public static string Refusal(this RemoteFeature feature, string name) =>
        string.Format(Locale.Localized("RemoteFeatureOff"), name, feature.Title());
}
