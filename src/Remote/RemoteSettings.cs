using System.IO;
using System.Text.Json;
using DrataFen.Source.Service;

namespace DrataFen.Source.Remote;

/// <summary>
/// Remote control's settings, kept in Remote\Settings.json. A record, so every change is a copy made
/// with <c>with</c> and saved whole.
/// </summary>
public sealed record RemoteSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string File => Path.Combine(FilePaths.AppData, "Remote", "Settings.json");

    /// <summary>The features that are on until the user says otherwise.</summary>
    private static readonly RemoteFeature[] OnAtFirst =
        [RemoteFeature.SeeScreen, RemoteFeature.Input, RemoteFeature.Clipboard, RemoteFeature.ReceiveFiles, RemoteFeature.KeepAwake];

    public bool IsOn { get; init; }
    public bool Unattended { get; init; }
    public bool AskEachConnection { get; init; }
    public bool Tailscale { get; init; }
    public bool TailnetMembers { get; init; }
    /// <summary>"quick", "own" or a tunnel's name; null when Cloudflare is off.</summary>
    public string? Cloudflare { get; init; }
    public int Port { get; init; } = 22;
    /// <summary>The user's choices by the features' raw names; a feature not listed is at its first value.</summary>
    public IReadOnlyDictionary<string, bool> Features { get; init; } = new Dictionary<string, bool>();
    public IReadOnlyList<AllowedComputer> Allowed { get; init; } = [];

    public bool Allows(RemoteFeature feature) =>
        Features.TryGetValue(feature.RawValue(), out var on) ? on : OnAtFirst.Contains(feature);

    /// <summary>What is saved, or the defaults when nothing readable is.</summary>
    public static RemoteSettings Load()
    {
        try { return JsonSerializer.Deserialize<RemoteSettings>(System.IO.File.ReadAllText(File), Json) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>Written beside the file and moved over it, so a reader never sees half of it.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        var staging = File + ".new";
        System.IO.File.WriteAllText(staging, JsonSerializer.Serialize(this, Json));
        System.IO.File.Move(staging, File, true);
    }
}

/// <summary>A computer the user let in, under the sign-in it came with ("password", "key" or "dratafenKey").</summary>
public sealed record AllowedComputer(
    string Id,
    string Name,
    string SignIn,
    DateTimeOffset AllowedAt,
    DateTimeOffset? LastConnected);
