namespace DrataFen.Source.Machines;

/// <summary>One VM, running: a compute system, a network endpoint, and a MAC.
/// Disposing this stops the VM and gives its network back.</summary>
internal sealed class RunningMachine(ComputeSystem system, Guid endpoint, string macAddress, Guid runtimeId) : IDisposable
{
    public ComputeSystem System { get; } = system;
    public Guid Endpoint { get; } = endpoint;
    public string MacAddress { get; } = macAddress;
    public Guid RuntimeId { get; } = runtimeId;

    /// <summary>
    /// The compute system is released before its endpoint, so the network is never taken from a VM
    /// that might still be running; if System.Dispose throws, the endpoint is not deleted.
    /// </summary>
    public void Dispose()
    {
        System.Dispose();
        HostNetwork.DeleteEndpoint(Endpoint);
    }
}
