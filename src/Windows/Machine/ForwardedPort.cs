namespace DrataFen.Source.Windows.Machine;

/// <summary>A port of the PC forwarded to a port of the VM, for this PC alone or for <see cref="Everyone"/>, as <c>Machine.json</c>'s <c>ForwardedPorts</c> keeps it.</summary>
internal sealed record ForwardedPort(int PcPort, int VmPort, bool Everyone);
