namespace DrataFen.Source.Machines;

/// <summary>
/// The states a VM is shown in, by the names the compute service reports (Running, Paused) and
/// DrataFen's own while it starts one.
/// </summary>
internal enum VirtualMachineState
{
    Starting,
    Running,
    Paused,
}
