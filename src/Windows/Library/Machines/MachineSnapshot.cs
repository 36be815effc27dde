namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>
/// A snapshot: what a VM was like when the snapshot was taken (its disk plus, when it was suspended, the guest's memory),
/// for going back to later.
/// </summary>
internal sealed record MachineSnapshot {
    /// <summary>
    /// Stays the same across renames and reverts; it names the snapshot's own files in the
    /// Snapshots folder and is what Parent and the list's Current point at.
    /// </summary>
    public Guid Id { get; init; }
    /// <summary>The snapshot's name.</summary>
    public string Name { get; init; } = "";

    /// <summary>When the snapshot was taken.</summary>
    public DateTime Created { get; init; }

    /// <summary>The snapshot this one was taken on, or nothing if it was the first</summary>
    public Guid? Parent { get; init; }

    /// <summary>Whether the VM was suspended when the snapshot was taken; put back that way when going back to it</summary>
    public bool Suspended { get; init; }

    /// <summary>Whether it's deleted, though still needed by the snapshots taken on it</summary>
    public bool Deleted { get; init; }
}
