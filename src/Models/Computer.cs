using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json.Serialization;

namespace DrataFen.Source.Models;

/// <summary>
/// A computer this copy can connect to.
/// </summary>
public sealed record Computer
{
    /// Sets the property <see cref="Id"/>.
    public Guid Id { get; init; } = Guid.NewGuid();

    /// Sets the property <see cref="Name"/>.
    public required string Name { get; init; }

    /// Sets the property <see cref="Label"/>.
    public string? Label { get; init; }

    /// Sets the property <see cref="Host"/>.
    public required string Host { get; init; }

    /// Sets the property <see cref="Account"/>.
    public required string Account { get; init; }

    /// Sets the property <see cref="SignIn"/>.
    public ComputerSignIn SignIn { get; init; }

    /// Sets the property <see cref="KeyFile"/>.
    public string? KeyFile { get; init; }

    /// Sets the property <see cref="Route"/>.
    public ComputerRoute? Route { get; init; }

    /// Sets the property <see cref="AccessClientId"/>.
    public string? AccessClientId { get; init; }

    /// Sets the property <see cref="HostKey"/>.
    public string HostKey { get; init; } = "";

    /// Sets the property <see cref="System"/>.
    public string? System { get; init; }

    /// Sets the property <see cref="RemoteVersion"/>.
    public string? RemoteVersion { get; init; }

    /// Sets the property <see cref="Added"/>.
    public DateTimeOffset Added { get; init; } = DateTimeOffset.Now;

    /// Sets the property <see cref="LastConnected"/>.
    public DateTimeOffset? LastConnected { get; init; }

    /// <summary>
    /// Worked out from Label and Name, so it is left out of the saved JSON.
    /// </summary>
    [JsonIgnore]
    /// Gets the value the property <see cref="DisplayName"/> represents.
    public string DisplayName => !string.IsNullOrWhiteSpace(Label) ? Label : Name;

    /// <summary>
    /// Worked out from Account and Host; "admin" and "pc1" give "admin@pc1".
    /// </summary>
    [JsonIgnore]
    /// Gets the value the property <see cref="Address"/> represents.
    public string Address => $"{Account}@{Host}";

    /// The <see cref="Label"/> a typed name is to be given, or none when it's open.
    public static string? LabelFrom(string? typed)
    {
        // Null and whitespace-only input both end up empty and so give no label.
        var known = (typed ?? "").Trim();
        var cut = new StringInfo(known);
        // Counted in text elements so a cut of 64 never splits an emoji or a combining sequence; a
        // 70-element name keeps its first 64.
        if (cut.LengthInTextElements > 64) known = cut.SubstringByTextElements(0, 64);
        return (known.Length == 0) ? null : known;
    }
}
