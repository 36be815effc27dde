namespace DrataFen.Source.Windows.Library.Containers;

// What the rows, the pane and the popover do to a container, set once by ContainersContentView so
// that all three behave the same.
internal sealed class ContainersActions
{
    public required Action<string> Start { get; init; }
    public required Action<string> Stop { get; init; }
    public required Action<string> Restart { get; init; }
    public required Action<string> Terminal { get; init; }
    public required Action<string> Settings { get; init; }
    public required Action<string> Remove { get; init; }
    public required Action<Uri> OpenPort { get; init; }
}
