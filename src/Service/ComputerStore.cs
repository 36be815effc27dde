using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DrataFen.Source.Models;

namespace DrataFen.Source.Service;

/// <summary>
/// The user's computers, kept in Computers.json, with how each one's connection stands at the moment
/// (which is never saved). Changes and events reach the thread it was loaded on, when that is the UI's.
/// </summary>
public sealed class ComputerStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string path;
    private readonly object sync = new();
    private readonly Dictionary<Guid, ComputerState> states = new();
    /// <summary>The UI's thread, when the store was loaded on one.</summary>
    private readonly SynchronizationContext? ui = SynchronizationContext.Current;

    private ComputerStore(string path, IEnumerable<Computer> computers)
    {
        this.path = path;
        Computers = new ObservableCollection<Computer>(computers);
    }

    /// <summary>In the order they were added.</summary>
    public ObservableCollection<Computer> Computers { get; }

    /// <summary>A computer's connection changed.</summary>
    public event Action<Guid>? StateChanged;

    /// <summary>What the file holds; a missing or unreadable file is an empty list.</summary>
    public static ComputerStore Load(string path)
    {
        List<Computer>? computers = null;
        try { computers = JsonSerializer.Deserialize<List<Computer>>(File.ReadAllText(path), Json); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new ComputerStore(path, computers ?? []);
    }

    public Computer? Find(Guid id) => Computers.FirstOrDefault(computer => computer.Id == id);

    public ComputerState? StateOf(Guid id)
    {
        lock (sync) return states.GetValueOrDefault(id);
    }

    public void Add(Computer computer) => Change(() => Computers.Add(computer));

    /// <summary>Puts the computer in place of the one with its id.</summary>
    public void Update(Computer computer) => Change(() =>
    {
        for (var i = 0; i < Computers.Count; i++)
            if (Computers[i].Id == computer.Id) Computers[i] = computer;
    });

    public void Remove(Guid id) => Change(() =>
    {
        if (Find(id) is { } computer) Computers.Remove(computer);
        lock (sync) states.Remove(id);
    });

    /// <summary>What a computer said of itself on connecting, kept with the time it did.</summary>
    public void Learn(Guid id, string name, string? system, string? version) => Change(() =>
    {
        if (Find(id) is { } computer)
            Update(computer with
            {
                Name = string.IsNullOrWhiteSpace(name) ? computer.Name : name,
                System = system ?? computer.System,
                RemoteVersion = version ?? computer.RemoteVersion,
                LastConnected = DateTimeOffset.Now,
            });
    });

    /// <summary>How the computer's connection stands; null when it has none.</summary>
    public void SetState(Guid id, ComputerState? state)
    {
        lock (sync)
        {
            if (state is null) states.Remove(id);
            else states[id] = state;
        }
        OnUi(() => StateChanged?.Invoke(id));
    }

    /// <summary>Changes the list on the UI's thread and saves it.</summary>
    private void Change(Action change) => OnUi(() =>
    {
        change();
        Save();
    });

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var staging = path + ".new";
        File.WriteAllText(staging, JsonSerializer.Serialize(Computers.ToList(), Json));
        File.Move(staging, path, true);
    }

    private void OnUi(Action action)
    {
        if (ui is null || SynchronizationContext.Current == ui) action();
        else ui.Send(_ => action(), null);
    }
}
