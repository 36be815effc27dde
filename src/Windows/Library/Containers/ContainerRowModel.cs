using System.ComponentModel;
using DrataFen.Source.Containers;

namespace DrataFen.Source.Windows.Library.Containers;

// One row of the Containers list: a container with what is being done to it.
internal sealed class ContainerRowModel : INotifyPropertyChanged
{
    public ContainerRowModel(ContainersStore.Container container, ContainersStore.Busy? busy, string? group)
    {
        Container = container;
        Busy = busy;
        Group = group;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id => Container.Id;
    public string Name => Container.Name;
    public ContainersStore.Container Container { get; private set; }
    public ContainersStore.Busy? Busy { get; private set; }

    // The key of the project heading the row sits under, or null outside a project.
    public string? Group { get; set; }

    // The ● button stops what runs or is starting, and starts anything else, as the menu offers.
    public bool ShowsStop => Container.IsRunning || Busy == ContainersStore.Busy.Starting;

    // Picks up the store's newer container without replacing the row, so the list keeps its place.
    public void Update(ContainersStore.Container container, ContainersStore.Busy? busy)
    {
        if (Container.Equals(container) && Busy == busy) return;
        Container = container;
        Busy = busy;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
