namespace DrataFen.Source.Containers;

/// <summary>A container's ID and its name.</summary>
internal sealed record ContainerRef(string Id, string Name);
