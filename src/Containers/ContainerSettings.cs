using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrataFen.Source.Containers;

// --- ContainerSettings -----------------------------------------------------

/// <summary>
/// How much of the PC the VM gets: its memory and CPUs, from the Settings
/// file when that holds usable values.
/// </summary>
sealed record ContainerSettings
{
    [JsonPropertyName("memoryMB")]
    public int MemoryMB { get; init; }
    [JsonPropertyName("cpus")]
    public int Cpus { get; init; }

    /// <summary>4 GB of memory and half the PC's CPUs, at least two.</summary>
    public static ContainerSettings Standard => new()
    {
        MemoryMB = 4096,
        Cpus = Math.Max(2, Environment.ProcessorCount / 2),
    };

    public static ContainerSettings Load(ContainerPaths paths)
    {
        try
        {
            ContainerSettings? settings = JsonSerializer.Deserialize<ContainerSettings>(
                File.ReadAllText(paths.Settings));
            // Less than 512 MB of memory or fewer than one CPU falls back to the standard settings
            // as a whole.
            if (settings is not null && settings.MemoryMB >= 512 && settings.Cpus >= 1)
                return settings;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { }
        return Standard;
    }

    public void Save(ContainerPaths paths)
    {
        Directory.CreateDirectory(paths.Root);
        // Written to a temporary file and then moved over the old one, so a failed write never
        // leaves a half-written settings file.
        File.WriteAllText(paths.Settings + ".tmp", JsonSerializer.Serialize(this));
        File.Move(paths.Settings + ".tmp", paths.Settings, overwrite: true);
    }
}
