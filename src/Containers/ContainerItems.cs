/*
 * Defines the immutable records that hold container, image, volume and network data. ContainerItem
 * is built from a DockerContainerSummary, turning missing strings into empty text and missing
 * mounts and labels into empty collections, so its non-nullable members are set even when the
 * summary lacks them. Ports come from DockerPorts.Links. Containers and networks read ownership
 * from labels, comparing a session label with ContainerActions.Session.
 */
using System;
using System.Collections.Generic;

namespace DrataFen.Source.Containers
{
  internal sealed record ContainerItem
  {
    public ContainerItem(DockerContainerSummary summary)
    {
      Id = summary.Id ?? "";
      Name = summary.Name;
      Image = summary.Image ?? "";
      ImageID = summary.ImageID ?? "";
      Command = summary.Command ?? "";
      // A null state becomes "created", so IsRunning reports false for it.
      State = summary.State ?? "created";
      Status = summary.Status ?? "";
      Created = summary.CreatedDate;
      Ports = DockerPorts.Links(summary);
      Mounts = summary.Mounts ?? Array.Empty<DockerContainerSummary.Mount>();
      Networks = summary.NetworkNames;
      ComposeProject = summary.ComposeProject;
      Labels = summary.Labels ?? new Dictionary<string, string>();
      // Reads the defaulted Labels rather than summary.Labels, so a summary without labels gives a
      // null MadeBy instead of failing.
      MadeBy = Labels.GetValueOrDefault("com.melsavel.dratafen.made-by");
    }

    /// Refers to the 64 char hexidecimal istance of container
    public string Id { get; init; }
    public string? Name { get; init; }
    public string Image { get; init; }
    public string ImageID { get; init; }
    public string Command { get; init; }
    public string State { get; init; }
    public string Status { get; init; }
    public DateTime? Created { get; init; }
    public IReadOnlyList<DockerPorts.PortLink> Ports { get; init; }
    public IReadOnlyList<DockerContainerSummary.Mount> Mounts { get; init; }
    public IReadOnlyList<string> Networks { get; init; }
    public string? ComposeProject { get; init; }
    public IReadOnlyDictionary<string, string> Labels { get; init; }
    public string? MadeBy { get; init; }
    
    /// <summary>
    /// Paused and restarting count as running; "exited", "created" and any other state give false.
    /// </summary>
    public bool IsRunning =>
        State switch {
          "running" or "paused" or "restarting" => true,
          _                                     => false,
        };

    public bool IsMine => Labels.GetValueOrDefault("com.melsavel.dratafen.made-by-session") == ContainerActions.Session;
  }

  internal sealed record ImageItem(
      string Id,
      IReadOnlyList<string> Tags,
      long Size,          // bytes
      DateTime? Created,
      IReadOnlyList<string> Users);

  internal sealed record VolumeItem(
      string Name,
      string? Driver,
      DateTime? Created,
      bool IsAnonymous,
      IReadOnlyList<string> Users);

  internal sealed record NetworkItem(
      string Id,
      string Name,
      string Driver,
      IReadOnlyDictionary<string, string> Labels,
      DateTime? Created,
      IReadOnlyList<string> Users)
  {
    /// <summary>
    /// Uses the same label keys as ContainerItem, but reads them on each access instead of storing
    /// them.
    /// </summary>
    public string? MadeBy => Labels.GetValueOrDefault("com.melsavel.dratafen.made-by");
    public bool IsMine => Labels.GetValueOrDefault("com.melsavel.dratafen.made-by-session") == ContainerActions.Session;
  }
}
