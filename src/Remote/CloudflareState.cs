/*
 * Immutable tunnel status: only Phase is required, and the other fields default to null or zero.
 */
namespace DrataFen.Source.Remote;

public sealed record CloudflareState(
  TunnelPhase Phase,
  string Address = null,
  int Connections = 0,
  string Version = null,
  string Problem = null);
