using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrataFen.Source.Machines;

/// <summary>Everything the UI can say about a VM, as saved.
/// These are all the keys in Machine.json. Anything we don't know about rides along in `Other`,
/// so a file written by a newer DrataFen doesn't get its settings eaten by this one.</summary>
internal sealed record HyperVMachineSettings
{
    /// <summary>
    /// Indented output keeps Machine.json readable and diffable by hand; both Load and Save share
    /// these options so unknown keys round-trip the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// A file without an Id gets a fresh one on every load, so an older file keeps no stable
    /// identity until it is saved.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; init; }
    public int Processors { get; init; } = 4;
    public int MemoryMB { get; init; } = 8192;
    public bool PhysicalMemory { get; init; } = true;
    public bool SecureBoot { get; init; } = true;
    public bool Tpm { get; init; } = true;
    public bool Gpu { get; init; } = true;
    public bool NestedVirtualization { get; init; }
    public string Disk { get; init; } = "Disk.vhdx";
    public List<string> Media { get; init; } = new();
    public string? MacAddress { get; init; }
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;

    /// <summary>Everything this version doesn't know about. Round-trips; nothing is dropped.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }

    /// <summary>
    /// A literal "null" file deserializes to null, which is turned into InvalidDataException; a
    /// missing file or bad JSON throws from the reader or parser instead.
    /// </summary>
    public static HyperVMachineSettings Load(string folder) =>
        JsonSerializer.Deserialize<HyperVMachineSettings>(File.ReadAllText(Path.Combine(folder, "Machine.json")), Json)
        ?? throw new InvalidDataException("Machine.json isn't a VM's.");

    /// <summary>Writes through a file rename, so an engine that dies mid-write can't leave a VM
    /// that doesn't load any more.</summary>
    public void Save(string folder)
    {
        var path = Path.Combine(folder, "Machine.json");
        // The temporary file sits beside the target so the move stays on one volume; a crash here
        // leaves only the .tmp behind.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
