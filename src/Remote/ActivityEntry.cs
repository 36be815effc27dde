namespace DrataFen.Source.Remote;

/// <summary>
/// One line of the activity log: when, what kind, which computer ("" for this PC's own doing) and what
/// happened.
/// </summary>
public sealed record ActivityEntry(
  DateTimeOffset Date,
  ActivityKind Kind,
  string Computer,
  string Text);
