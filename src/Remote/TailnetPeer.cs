/*
 * Immutable peer record compared by value, with all six fields required and no defaults.
 */
namespace DrataFen.Source.Remote;

public sealed record TailnetPeer(
  string Name,
  string DnsName,
  string System,
  bool Online,
  string Account,
  bool Mine);
