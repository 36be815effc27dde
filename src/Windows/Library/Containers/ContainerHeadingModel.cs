using System.ComponentModel;
using DrataFen.Source.Containers;

namespace DrataFen.Source.Windows.Library.Containers;

// A heading of the Containers list: Running or Stopped, or a compose project within one of them,
// which collapses when pressed.
internal sealed class ContainerHeadingModel : INotifyPropertyChanged
{
    public ContainerHeadingModel(string key, string title, string? project)
    {
        Key = key;
        name = title;
        Project = project;
    }

    string name;

    public event PropertyChangedEventHandler? PropertyChanged;

    // The key the collapsed groups are saved under, such as "running project web".
    public string Key { get; }
    public string? Project { get; }
    public bool IsProject => Project is not null;
    public bool IsCollapsed { get; private set; }
    public int Count { get; private set; }

    // A project's heading shows whether it is open and how many containers it holds.
    public string Title => IsProject ? $"{(IsCollapsed ? "▸" : "▾")} {name} ({Count})" : name;

    public void Update(string title, bool isCollapsed, int count)
    {
        if (name == title && IsCollapsed == isCollapsed && Count == count) return;
        name = title;
        IsCollapsed = isCollapsed;
        Count = count;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    // Puts the rows under their headings in list order, with the ids of every listed container,
    // shown or collapsed, in ids.
    public static void Group(IEnumerable<ContainersStore.Container> all, List<string> collapsed, List<object> items, List<string> ids,
        Func<string, string, string?, bool, int, object> heading, Func<ContainersStore.Container, string?, object> row)
    {
        // Running ones first and separated, then what's stopped.
        foreach (var (key, title, containers) in new[]
        {
            ("running", Locale.Localized("ContainersHeadingRunning"), all.Where(container => container.IsRunning).ToList()),
            ("stopped", Locale.Localized("ContainersHeadingStopped"), all.Where(container => !container.IsRunning).ToList()),
        })
        {
            // Empty groups get no heading, so "Stopped" doesn't appear with nothing under it.
            if (containers.Count == 0) continue;

            items.Add(heading(key, title, null, false, 0));

            // Project members are gathered up front. The whole project is then placed where its
            // first member appears, keeping store order otherwise.
            var inProject = containers.Where(container => container.ComposeProject is not null)
                .GroupBy(container => container.ComposeProject).ToDictionary(group => group.Key, group => group.ToList());
            var openedProject = new HashSet<string>();
            foreach (var container in containers)
            {
                if (container.ComposeProject is { } project)
                {
                    // Later members of a project already emitted are skipped, because the group
                    // was added in full at its first member.
                    if (!openedProject.Add(project)) continue;
                    // The key includes running/stopped, so one project can be collapsed separately
                    // in each section.
                    var subkey = $"{key} project {project}";
                    var isCollapsed = collapsed.Contains(subkey);
                    items.Add(heading(subkey, project, project, isCollapsed, inProject[project].Count));
                    foreach (var member in inProject[project])
                    {
                        // Collapsed members still go into order, so a hidden selection isn't
                        // treated as gone in Update.
                        ids.Add(member.Id);
                        // Row is called even for hidden members, so their models stay cached and
                        // marked as listed.
                        var memberRow = row(member, subkey);
                        if (!isCollapsed) items.Add(memberRow);
                    }
                }
                else
                {
                    ids.Add(container.Id);
                    items.Add(row(container, null));
                }
            }
        }
    }
}
