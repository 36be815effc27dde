namespace DrataFen.Source.Remote;

/// <summary>
/// Sealed records compare by value; optional fields are null when Tailscale has not reported them.
/// </summary>
public sealed record TailscaleState(
  TunnelPhase Phase,
  string? AuthUrl,
  string? Name,
  string? DnsName,
  string? Account,
  string? Problem);
