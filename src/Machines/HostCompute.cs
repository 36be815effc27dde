using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

/// <summary>
/// An error Hyper-V reported, with whatever it said about it.
///
/// Every layer here reports by HRESULT and can write a JSON description of the
/// trouble to an out string. That string is worth more than the number, so it
/// travels with the number, and a caller wanting a quiet answer asks <see cref="IsNotFound"/>
/// rather than parsing.
/// </summary>
internal sealed partial class HostComputeException : Exception
{
    /// <summary>The HRESULT Hyper-V returned.</summary>
    public int Result { get; }

    /// <summary>What was being done, the HRESULT, and what Hyper-V wrote about it, if anything.</summary>
    public HostComputeException(int result, string action, string? detail)
        : base($"{action}: Hyper-V said 0x{result:X8}" + (string.IsNullOrWhiteSpace(detail) ? "." : $" ({detail.Trim()})."))
    {
        Result = result;
        HResult = result;
    }

    /// <summary>
    /// Two HRESULTs count as not found, one with the warning severity and one with the error
    /// severity; any other code is a real failure.
    /// </summary>
    public bool IsNotFound
        => Result is (unchecked((int)0x8037010E)) or (unchecked((int)0xC037010E));
    //            the same code, as a warning and as an error
}

/// <summary>
/// A compute system: a Hyper-V virtual machine, driven through <c>computecore.dll</c>.
///
/// The calls are asynchronous: one returns at once and the result comes later.
/// This turns that back into a call that returns, by waiting on the operation.
/// </summary>
internal sealed class ComputeSystem : IDisposable
{
    private const uint Infinite = 0xFFFFFFFF;

    private nint handle;

    // Kept alive for the callback Hyper-V registered. The runtime can move or free
    // the delegate the instant it sees nothing referencing it — from here, that's
    // the same tick the method returns — and Hyper-V still calls it later.
    private EventCallback? callback;

    /// <summary>What this VM is called, which is how the service tells them apart.</summary>
    public string Id { get; }

    /// <summary>Raised if the VM goes away while DrataFen is watching, with its final state.</summary>
    public event Action<string?>? Exited;

    /// <summary>
    /// The handle comes in already open, and the instance owns it from here on; Dispose closes it
    /// once.
    /// </summary>
    private ComputeSystem(string id, nint handle)
    {
        Id = id;
        this.handle = handle;

        // This is how the app learns the VM has exited.
        callback = Event;
        // The delegate is stored in a field before it is handed to Hyper-V. Otherwise the
        // collector could free it while Hyper-V still holds the pointer, and a later event would
        // call into freed memory.
        Check(HcsSetComputeSystemCallback(handle, 0, nint.Zero, callback), "Watch the VM");
    }

    /// <summary>
    /// Makes a VM from its configuration JSON. Blocks until Hyper-V has finished.
    /// </summary>
    public static ComputeSystem Create(string id, string document)
    {
        // The handle is only written by the lambda. If Run throws, the constructor never runs, so
        // a failed create never wraps a zero handle.
        nint made = nint.Zero;
        Run(operation => HcsCreateComputeSystem(id, document, operation, nint.Zero, out made), "Create the VM");
        return new ComputeSystem(id, made);
    }

    /// <summary>Gets a handle on a VM that already exists, or null if there is not one by that name.</summary>
    public static ComputeSystem? Open(string id)
    {
        // This asks for all access, as the API expects. A not-found result maps to null; every
        // other failure is thrown.
        int result = HcsOpenComputeSystem(id, 0x10000000 /* GENERIC_ALL */, out nint found);
        if (result >= 0) return new ComputeSystem(id, found);

        // There is no JSON error text on this path, so the exception carries only the number.
        var error = new HostComputeException(result, "Open the VM", null);
        if (error.IsNotFound) return null;
        throw error;
    }

    public void Start() => Run(operation => HcsStartComputeSystem(handle, operation, null), "Start the VM");

    /// <summary>
    /// Asks the guest to shut down through the integration service.
    /// </summary>
    public void ShutDown()
        => Run(operation => HcsShutDownComputeSystem(
            handle, operation, "{\"Mechanism\":\"IntegrationService\",\"Type\":\"Shutdown\"}"), "Shut the VM down");

    /// <summary>Pulls the power. For when the guest will not, or cannot, stop itself.</summary>
    public void Terminate() => Run(operation => HcsTerminateComputeSystem(handle, operation, null), "Turn the VM off");

    /// <summary>Suspends the VM's execution.</summary>
    public void Pause(string? options = null) => Run(operation => HcsPauseComputeSystem(handle, operation, options), "Pause the VM");

    /// <summary>Resumes a paused VM.</summary>
    public void Resume() => Run(operation => HcsResumeComputeSystem(handle, operation, null), "Resume the VM");

    /// <summary>Saves the VM, as the options say.</summary>
    public void Save(string options) => Run(operation => HcsSaveComputeSystem(handle, operation, options), "Save the VM");

    /// <summary>Changes a running VM, as the request document says.</summary>
    public void Modify(string request)
        => Run(operation => HcsModifyComputeSystem(handle, operation, request, nint.Zero), "Change the VM");

    /// <summary>
    /// The VM's property tree, or an empty object if Hyper-V returned nothing.
    /// </summary>
    public string Properties(string? query = null)
        => Run(operation => HcsGetComputeSystemProperties(handle, operation, query), "Read the VM's properties") ?? "{}";

    /// <summary>Gives a VM the right to use a file.</summary>
    public static void GrantAccess(string id, string path) => Check(HcsGrantVmAccess(id, path), $"Give the VM its file {path}");

    /// <summary>Takes that right back.</summary>
    public static void RevokeAccess(string id, string path) => Check(HcsRevokeVmAccess(id, path), $"Take a file from the VM: {path}");

    /// <summary>Creates an empty guest state file.</summary>
    public static void CreateGuestStateFile(string path) => Check(HcsCreateEmptyGuestStateFile(path), "Make the VM's guest state file");

    /// <summary>Creates an empty runtime state file.</summary>
    public static void CreateRuntimeStateFile(string path) => Check(HcsCreateEmptyRuntimeStateFile(path), "Make the VM's runtime state file");

    /// <summary>
    /// Lists every VM Hyper-V knows of, or an empty array if Hyper-V returned nothing.
    /// </summary>
    public static string List(string? query = null)
        => Run(operation => HcsEnumerateComputeSystems(query, operation), "List Hyper-V's VMs") ?? "[]";

    public void Dispose()
    {
        // Repeated Dispose calls do nothing, because the handle is zeroed after the first close.
        if (handle == nint.Zero) return;

        HcsCloseComputeSystem(handle);
        handle = nint.Zero;
        // Dropping the delegate after the close means Hyper-V no longer has a registered callback
        // that could reach it.
        callback = null;
    }

    private void Event(nint data, nint context)
    {
        // The first 32 bits of the event record are its type. Every event except SystemExited is
        // ignored.
        if (Marshal.ReadInt32(data) != 1 /* SystemExited */) return;

        // The pointer to the event's detail text comes after the type, at pointer alignment:
        // offset 8 on a 64-bit process.
        nint eventData = Marshal.ReadIntPtr(data, nint.Size);
        string? state = eventData == nint.Zero ? null : Marshal.PtrToStringUni(eventData);
        // This runs on whatever thread Hyper-V calls back on, so handlers must not assume the UI
        // thread.
        Exited?.Invoke(state);
    }

    /// <summary>
    /// Runs asynchronous work started by <paramref name="call"/> and waits for it
    /// to finish, returning whatever it returned.
    /// </summary>
    private static string? Run(Func<nint, int> call, string action, uint timeout = Infinite)
    {
        // SetLastError on the import is what makes GetLastWin32Error meaningful when the create
        // returns zero.
        nint operation = HcsCreateOperation(nint.Zero, nint.Zero);
        if (operation == nint.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), action);

        try
        {
            int started = call(operation);
            // A call that fails to start has no result document to wait for, so the error is
            // thrown straight away.
            if (started < 0) throw new HostComputeException(started, action, null);

            int result = HcsWaitForOperationResult(operation, timeout, out nint value);
            // The result string is taken and freed before the HRESULT is checked, so the error
            // text is never leaked. On failure that text becomes the exception's detail.
            string? returned = Take(value);

            if (result < 0) throw new HostComputeException(result, action, returned);
            return returned;
        }
        finally
        {
            // The operation is closed on every path, including a failed start and a thrown
            // exception.
            HcsCloseOperation(operation);
        }
    }

    private static void Check(int result, string action)
    {
        // Negative HRESULTs are failures. Zero and positive warnings pass.
        if (result < 0) throw new HostComputeException(result, action, null);
    }

    private static string? Take(nint text)
    {
        if (text == nint.Zero) return null;
        // The string Hyper-V returns is owned by the caller and must be released with LocalFree,
        // even if the copy throws.
        try { return Marshal.PtrToStringUni(text); }
        finally { LocalFree(text); }
    }

    [DllImport("computecore.dll", SetLastError = true)] private static extern nint HcsCreateOperation(nint context, nint callback);
    [DllImport("computecore.dll")] private static extern void HcsCloseOperation(nint operation);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsWaitForOperationResult(nint operation, uint timeout, out nint result);

    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsCreateComputeSystem(string id, string configuration, nint operation, nint security, out nint system);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsOpenComputeSystem(string id, uint access, out nint system);
    [DllImport("computecore.dll")] private static extern void HcsCloseComputeSystem(nint system);

    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsStartComputeSystem(nint system, nint operation, string? options);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsShutDownComputeSystem(nint system, nint operation, string? options);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsTerminateComputeSystem(nint system, nint operation, string? options);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsPauseComputeSystem(nint system, nint operation, string? options);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsResumeComputeSystem(nint system, nint operation, string? options);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsSaveComputeSystem(nint system, nint operation, string? options);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsModifyComputeSystem(nint system, nint operation, string? configuration, nint identity);

    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsGetComputeSystemProperties(nint system, nint operation, string? query);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsEnumerateComputeSystems(string? query, nint operation);

    /// <summary>
    /// The delegate is marshalled as a function pointer, which stays valid only while the delegate
    /// is reachable.
    /// </summary>
    [DllImport("computecore.dll", SetLastError = false)]
    private static extern int HcsSetComputeSystemCallback(nint system, int options, nint context, EventCallback callback);

    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsGrantVmAccess(string id, string path);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsRevokeVmAccess(string id, string path);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsCreateEmptyGuestStateFile(string path);
    [DllImport("computecore.dll", CharSet = CharSet.Unicode)]
    private static extern int HcsCreateEmptyRuntimeStateFile(string path);

    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);

    private delegate void EventCallback(nint data, nint context);
}
