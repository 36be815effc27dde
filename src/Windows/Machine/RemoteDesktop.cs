/*
 * Wraps a COM remote desktop client control so a caller can configure it, connect it over a named
 * pipe, and receive its events on the creating thread. Connect creates a pipe connector from
 * rdpbase.dll. The connector reports back through RemoteDesktopEvents: PipeOpened hands the opened
 * stream to the control and starts the connection, and PipeFailed reports the error. Control
 * events (connected, signed in, disconnected, resized) travel through the same sink, which
 * forwards them to the owner's dispatcher. ComCall calls interface methods by vtable slot index,
 * so each slot constant must match its interface's method order.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using static DrataFen.Source.Windows.Machine.ComCall;

namespace DrataFen.Source.Windows.Machine;

internal sealed class RemoteDesktop : IDisposable
{
    /// <summary>
    /// Width and Height go to the client; Scale becomes DesktopScaleFactor; Layout, User and
    /// Password are written as BSTRs, and User and Password are skipped when null.
    /// </summary>
    internal sealed record Session(int Width, int Height, int Scale, string User, string Password, string Layout);

    public event Action? Connected;
    public event Action? SignedIn;
    public event Action<string?>? Disconnected;
    public event Action<int, int>? DesktopSizeChanged;

    /// <summary>
    /// Interface and class identifiers passed to CoCreateInstance, QueryInterface,
    /// FindConnectionPoint and RDPBASE_CreateInstance.
    /// </summary>
    private static readonly Guid ClientClass = new("a0c63c30-f08d-4ab4-907c-34905d770c7d");
    private static readonly Guid ClientInterface = new("7ed92c39-eb38-4927-a70a-708ac5a59321");
    private static readonly Guid SettingsInterface = new("89acb528-2557-4d16-8625-226a30e97e9a");
    private static readonly Guid NonScriptableInterface = new("4f6996d5-d7b1-412c-b0ff-063718566907");
    private static readonly Guid ExtendedInterface = new("302d8188-0052-4807-806a-362b628f9ac5");
    private static readonly Guid ConnectionPointsInterface = new("b196b284-bab4-101a-b69c-00aa00341d07");
    private static readonly Guid RuntimeContextClass = new("fb332ae7-0055-4208-92b7-20410ca8382b");
    private static readonly Guid PlatformContextInterface = new("fb332ae7-000e-4208-92b7-20410ca8382b");
    private static readonly Guid PipeConnectorClass = new("fb332ae7-0088-4208-92b7-20410ca8382b");
    private static readonly Guid PipeConnectorInterface = new("4acf942d-eadc-45bf-8ea8-793fe3ce31e8");

    private const uint ClsctxInprocServer = 1;

    /// <summary>
    /// Vtable slot indexes on the client interface, used through ComCall.Invoke; a wrong index
    /// calls a different method.
    /// </summary>
    private const int PutUserName = 11, GetConnected = 17, PutDesktopWidth = 18, PutDesktopHeight = 20;
    private const int GetAdvancedSettings = 31, ConnectSlot = 33, DisconnectSlot = 34;
    private const int GetSecuredSettings2 = 40, GetExtendedDisconnectReason = 41;
    private const int GetErrorDescription = 54, UpdateSessionDisplaySettings = 69;

    // IMsTscSettingsSecured
    private const int PutKeyboardHookMode = 13;

    /// <summary>
    /// Slot indexes on the advanced settings interface obtained in the constructor.
    /// </summary>
    private const int PutKeyboardLayout = 13;
    private const int PutContainerHandledFullScreen = 17, PutMinInputSendInterval = 76;
    private const int PutSmartSizing = 104, PutClearTextPassword = 112, PutGrabFocusOnConnect = 117;
    private const int PutConnectWithEndpoint = 135, PutEnableAutoReconnect = 139, PutAuthenticationLevel = 147;
    private const int PutRedirectClipboard = 149, PutAudioRedirectionMode = 151, PutAudioCaptureRedirectionMode = 178;

    /// <summary>
    /// Slot indexes on the non-scriptable interface.
    /// </summary>
    private const int PutPromptForCredentials = 19, PutNegotiateSecurityLayer = 21;
    private const int PutEnableCredSspSupport = 23, PutMarkRdpSettingsSecure = 39;
    private const int PutAllowPromptingForCredentials = 63;

    private const int PutProperty = 3;

    // IConnectionPointContainer / IConnectionPoint
    private const int FindConnectionPoint = 4, Advise = 5, Unadvise = 6;

    /// <summary>
    /// Slots on the platform context and the pipe connector; Initialize must precede StartConnect,
    /// and Terminate precedes Release.
    /// </summary>
    private const int ContextInitialize = 12, ConnectorInitialize = 3, ConnectorTerminate = 4;

    /// <summary>
    /// A disconnect reason equal to this produces a null message instead of a description.
    /// </summary>
    private const int DisconnectedByDrataFen = 1;
    private const int StartConnect = 5;

    /// <summary>
    /// Interface pointers owned by this instance, each holding one reference that Release gives
    /// back.
    /// </summary>
    private readonly nint control, client, settings, nonScriptable;
    private readonly RemoteDesktopEvents events;
    /// <summary>
    /// Held until Release, which unadvises it with cookie before releasing it.
    /// </summary>
    private nint connectionPoint;
    private nint connector;
    private int cookie;
    private bool disposed;

    /// <summary>
    /// Shared by every instance and created lazily by Platform.
    /// </summary>
    private static nint platform;

    [DllImport("ole32.dll", EntryPoint = "CoCreateInstance")]
    private static extern int CoCreateInstance(in Guid type, nint outer, uint context, in Guid iid, out nint instance);

    [DllImport("rdpbase.dll", EntryPoint = "RDPBASE_CreateInstance")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CreateRdpBase(nint platformContext, in Guid type, in Guid iid, out nint instance);

    /// <summary>
    /// Each acquired pointer is stored in a field as soon as it exists, so the catch block's
    /// Release can free whatever was obtained before a failure; fields still zero are skipped.
    /// </summary>
    public unsafe RemoteDesktop()
    {
        Check(CoCreateInstance(in ClientClass, nint.Zero, ClsctxInprocServer, ComCall.Unknown, out control));
        try
        {
            client = ComCall.Query(control, ClientInterface);

            // The advanced settings object is only used to query for SettingsInterface, so its own
            // reference is dropped immediately.
            var advanced = ComCall.GetPointer(client, GetAdvancedSettings);
            try { settings = ComCall.Query(advanced, SettingsInterface); }
            finally { Marshal.Release(advanced); }
            nonScriptable = ComCall.Query(control, NonScriptableInterface);

            // The sink must exist before Advise, and it is created here so its dispatcher is this
            // constructor's thread.
            events = new RemoteDesktopEvents(this);
            var points = ComCall.Query(control, ConnectionPointsInterface);
            try
            {
                var source = RemoteDesktopEvents.Interface;
                nint point;
                Check(ComCall.Invoke(points, FindConnectionPoint, (nint)(&source), (nint)(&point)));
                connectionPoint = point;
            }
            finally { Marshal.Release(points); }

            // Advise takes its own reference to the sink, so the local one is released right
            // after.
            var sink = Marshal.GetComInterfaceForObject(events, typeof(IRemoteDesktopEvents));
            try
            {
                int token;
                Check(ComCall.Invoke(connectionPoint, Advise, sink, (nint)(&token)));
                cookie = token;
            }
            finally { Marshal.Release(sink); }
        }
        catch
        {
            Release();
            throw;
        }
    }

    // Before a connection, where a failed scriptable property is unrecoverable.
    public void Configure(MachineSound sound)
    {
        Check(ComCall.Invoke(settings, PutEnableAutoReconnect, ComCall.False));
        Check(ComCall.Invoke(settings, PutAuthenticationLevel, 0));

        Check(ComCall.Invoke(nonScriptable, PutEnableCredSspSupport, ComCall.False));
        Check(ComCall.Invoke(nonScriptable, PutNegotiateSecurityLayer, ComCall.True));
        Check(ComCall.Invoke(nonScriptable, PutPromptForCredentials, ComCall.False));
        Check(ComCall.Invoke(nonScriptable, PutAllowPromptingForCredentials, ComCall.False));

        Check(ComCall.Invoke(settings, PutContainerHandledFullScreen, 1));
        Check(ComCall.Invoke(settings, PutGrabFocusOnConnect, ComCall.False));
        Check(ComCall.Invoke(settings, PutMinInputSendInterval, 20));
        Check(ComCall.Invoke(settings, PutSmartSizing, ComCall.True));
        // The VM's sound plays here (0) or nowhere (2); the PC's microphone is the VM's or not.
        Check(ComCall.Invoke(settings, PutAudioRedirectionMode, sound.Speakers ? 0 : 2));
        Check(ComCall.Invoke(settings, PutAudioCaptureRedirectionMode, sound.Microphone ? ComCall.True : ComCall.False));

        var secured = ComCall.GetPointer(client, GetSecuredSettings2);
        try { Check(ComCall.Invoke(secured, PutKeyboardHookMode, 1)); }
        finally { Marshal.Release(secured); }

        SetProperty("EnableHardwareMode", true);
        SetProperty("EnableFrameBufferRedirection", true);
    }

    /// <summary>
    /// Does nothing once disposed. The pipe result arrives asynchronously, through PipeOpened or
    /// PipeFailed.
    /// </summary>
    public unsafe void Connect(string pipe, Session? session = null)
    {
        if (disposed) return;

        if (session is { } desktop)
        {
            Check(ComCall.Invoke(client, PutDesktopWidth, desktop.Width));
            Check(ComCall.Invoke(client, PutDesktopHeight, desktop.Height));
            // Scale is passed as a percentage-style factor, with the device factor held at 100.
            SetProperty("DesktopScaleFactor", (uint)desktop.Scale);
            SetProperty("DeviceScaleFactor", 100u);
            // The clipboard is redirected unless the license policy switches the Clipboard feature
            // off.
            ComCall.Check(ComCall.Invoke(settings, PutRedirectClipboard,
                Source.Service.LicensePolicy.IsOff(Source.Service.LicenseFeature.Clipboard) ? ComCall.False : ComCall.True));

            SetText(settings, PutKeyboardLayout, desktop.Layout);

            if (desktop.User is { } user) SetText(client, PutUserName, user);
            if (desktop.Password is { } password) SetText(settings, PutClearTextPassword, password);
        }

        // Set after the credentials and session values are written.
        Check(ComCall.Invoke(nonScriptable, PutMarkRdpSettingsSecure, ComCall.True));

        // Terminates a connector left by an earlier Connect, so at most one exists at a time.
        EndConnector();
        Check(CreateRdpBase(Platform(), in PipeConnectorClass, in PipeConnectorInterface, out connector));

        var callback = Marshal.GetComInterfaceForObject(events, typeof(IPipeConnectorEvents));
        try { Check(ComCall.Invoke(connector, ConnectorInitialize, callback)); }
        finally { Marshal.Release(callback); }

        // fixed pins the string and yields its null-terminated UTF-16 characters for the duration
        // of the call.
        fixed (char* name = pipe)
            Check(ComCall.Invoke(connector, StartConnect, (nint)name));
    }

    public void Disconnect()
    {
        // Skipped when not connected; the result of the disconnect call is not checked.
        if (!disposed && IsConnected) ComCall.Invoke(client, DisconnectSlot);
    }

    /// <summary>
    /// GetShort throws if the property read fails, so this can raise a COMException.
    /// </summary>
    public bool IsConnected => !disposed && ComCall.GetShort(client, GetConnected) != ComCall.False;

    public nint Control => control;

    /// <summary>
    /// Clears the Connected, Disconnected and DesktopSizeChanged subscribers; SignedIn keeps its
    /// handlers.
    /// </summary>
    public void ForgetHandlers()
    {
        Connected = null;
        Disconnected = null;
        DesktopSizeChanged = null;
    }

    public void Resize(int width, int height, int scale)
    {
        // Ignored unless connected, and the returned HRESULT is not checked.
        if (IsConnected)
            ComCall.Invoke(client, UpdateSessionDisplaySettings,
                (uint)width, (uint)height, (uint)width, (uint)height, 0u, (uint)scale, 100u);
    }

    /// <summary>
    /// Runs on the dispatcher thread. The stream is wrapped in a Variant of type Unknown for the
    /// endpoint property.
    /// </summary>
    internal unsafe void PipeOpened(nint stream)
    {
        if (disposed) return;
        try
        {
            var pipe = new Variant { Type = Variant.Unknown, Value = stream };
            ComCall.Check(ComCall.Invoke(settings, PutConnectWithEndpoint, (nint)(&pipe)));
            ComCall.Check(ComCall.Invoke(client, ConnectSlot));
        }
        catch (Exception error) when (error is COMException or InvalidCastException)
        {
            // On failure the connector is torn down and the message is raised as a disconnect, so
            // callers see one failure path.
            EndConnector();
            Disconnected?.Invoke(error.Message);
        }
    }

    // A missing pipe gets its own message; anything else is whatever the pipe reported.
    internal void PipeFailed(int result)
    {
        if (disposed) return;
        EndConnector();

        if (Disconnected is not { } handler) return;

        // The HRESULT form of the Win32 file-not-found error.
        const int FileNotFound = unchecked((int)0x80070002);
        string detail = result == FileNotFound
            ? Locale.Localized("ConsoleMissing")
            : Marshal.GetExceptionForHR(result)?.Message ?? $"0x{result:X8}";
        handler(detail);
    }

    internal void ControlConnected()
    {
        if (!disposed) Connected?.Invoke();
    }

    internal void ControlSignedIn()
    {
        if (!disposed) SignedIn?.Invoke();
    }

    internal void ControlDisconnected(int reason)
    {
        // Callbacks queued with BeginInvoke can arrive after Dispose, so they are dropped here.
        if (disposed) return;

        EndConnector();
        Disconnected?.Invoke(reason == DisconnectedByDrataFen ? null : Description(reason));
    }

    internal void ControlResized(int width, int height)
    {
        if (!disposed) DesktopSizeChanged?.Invoke(width, height);
    }

    /// <summary>
    /// Asks the client for a localized text for the reason and its extended code, and uses it only
    /// if the call succeeds and the trimmed text is non-empty; otherwise, for reason 3 with
    /// extended 0, it yields "Remote Desktop's reason 3 (0)." The BSTR is freed in every case.
    /// </summary>
    private unsafe string Description(int reason)
    {
        int extended = ComCall.GetInt(client, GetExtendedDisconnectReason);
        nint text = 0;
        try
        {
            if (ComCall.Invoke(client, GetErrorDescription, reason, extended, (nint)(&text)) is { } hr and >= 0
                && text != 0
                && Marshal.PtrToStringBSTR(text).Trim() is { Length: > 0 } message)
                return message;
        }
        finally
        {
            if (text != 0) Marshal.FreeBSTR(text);
        }

        return $"Remote Desktop's reason {reason} ({extended}).";
    }

    /// <summary>
    /// 0xFFFF is the 16-bit all-ones VARIANT_BOOL true; false is 0.
    /// </summary>
    private void SetProperty(string name, bool value)
        => SetProperty(name, new Variant { Type = Variant.Bool, Value = value ? 0xFFFF : 0 });

    private void SetProperty(string name, uint value)
        => SetProperty(name, new Variant { Type = Variant.UnsignedInt, Value = (nint)value });

    // A control without the interface or the property just keeps its default.
    private unsafe void SetProperty(string name, Variant variant)
    {
        if (ComCall.TryQuery(control, ExtendedInterface) is not { } preferences) return;

        nint bstr = Marshal.StringToBSTR(name);
        try
        {
            // The result is ignored, so an unsupported property leaves the default in place.
            ComCall.Invoke(preferences, PutProperty, bstr, (nint)(&variant));
        }
        finally
        {
            Marshal.FreeBSTR(bstr);
            Marshal.Release(preferences);
        }
    }

    /// <summary>
    /// ZeroFreeBSTR clears the string's memory before freeing it, which matters for the password.
    /// </summary>
    private static void SetText(nint target, int slot, string value)
    {
        nint bstr = Marshal.StringToBSTR(value);
        try { Check(ComCall.Invoke(target, slot, bstr)); }
        finally { Marshal.ZeroFreeBSTR(bstr); }
    }

    /// <summary>
    /// Creates and initializes the platform context once and caches it for all later connectors. If
    /// Initialize fails, the context is released and the field stays zero, so the next call tries
    /// again.
    /// </summary>
    private static nint Platform()
    {
        if (platform != 0) return platform;

        Check(CreateRdpBase(0, in RuntimeContextClass, in PlatformContextInterface, out nint context));
        int result = ComCall.Invoke(context, ContextInitialize);
        if (result < 0)
        {
            Marshal.Release(context);
            Check(result);
        }
        return platform = context;
    }

    /// <summary>
    /// Safe to call repeatedly: zeroing connector makes later calls return at once.
    /// </summary>
    private void EndConnector()
    {
        if (connector == 0) return;
        ComCall.Invoke(connector, ConnectorTerminate);
        Marshal.Release(connector);
        connector = 0;
    }

    /// <summary>
    /// A failing disconnect is swallowed so teardown still happens. disposed is set before the
    /// connector and interfaces go, so late callbacks see it and stop.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;

        try { Disconnect(); }
        catch (COMException) { }

        disposed = true;
        EndConnector();
        Release();
    }

    private void Release()
    {
        if (connectionPoint != 0)
        {
            // The sink is unadvised before its connection point is released; a zero cookie means
            // Advise never succeeded.
            if (cookie != 0) ComCall.Invoke(connectionPoint, Unadvise, cookie);
            Marshal.Release(connectionPoint);
            connectionPoint = 0;
        }

        // Releases in reverse order of acquisition, with control, the creating reference, last.
        foreach (nint @interface in new[] { nonScriptable, settings, client, control })
        {
            if (@interface != 0) Marshal.Release(@interface);
        }
    }
}

internal static partial class ComCall
{
    /// <summary>
    /// The well-known IID of IUnknown.
    /// </summary>
    public static readonly Guid Unknown = new("00000000-0000-0000-c000-000000000046");

    /// <summary>
    /// VARIANT_BOOL values: true is all bits set.
    /// </summary>
    public const short True = -1, False = 0;

    /// <summary>
    /// Throws on a failed HRESULT, unlike GetInt.
    /// </summary>
    public static unsafe short GetShort(nint self, int slot)
    {
        short value;
        Check(Invoke(self, slot, (nint)(&value)));
        return value;
    }

    /// <summary>
    /// A failed call yields 0 instead of an exception.
    /// </summary>
    public static unsafe int GetInt(nint self, int slot)
    {
        int value;
        return Invoke(self, slot, (nint)(&value)) < 0 ? 0 : value;
    }

    public static unsafe nint GetPointer(nint self, int slot)
    {
        nint value;
        Check(Invoke(self, slot, (nint)(&value)));
        return value;
    }

    public static nint Query(nint self, Guid iid)
    {
        Check(TryQuery(self, iid, out var @interface));
        return @interface;
    }

    public static nint? TryQuery(nint self, Guid iid)
        => TryQuery(self, iid, out var @interface) < 0 ? null : @interface;

    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at the slot index; slots 0 to 2
    /// are the IUnknown methods.
    /// </summary>
    private static unsafe void* Method(nint self, int slot)
        => *(void**)((void**)(*(nint*)self) + slot);

    public static void Check(int result)
    {
        if (result < 0) Marshal.ThrowExceptionForHR(result);
    }
}

/// <summary>
/// Implements the control's event dispatch interface and the pipe connector callback, and turns
/// each call into a method on the owning RemoteDesktop on the dispatcher captured at construction.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class RemoteDesktopEvents : IRemoteDesktopEvents, IPipeConnectorEvents
{
    internal static readonly Guid Interface = typeof(IRemoteDesktopEvents).GUID;
    private const int OnConnected = 2, OnLoginComplete = 3, OnDisconnected = 4;
    private const int OnRemoteDesktopSizeChange = 12;
    private const int NotImplemented = unchecked((int)0x80004001);

    /// <summary>
    /// A weak reference, so the control's reference to this sink does not keep the owner reachable;
    /// once the owner is collected, events are dropped.
    /// </summary>
    private readonly WeakReference<RemoteDesktop> owner;
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

    internal RemoteDesktopEvents(RemoteDesktop owner) => this.owner = new WeakReference<RemoteDesktop>(owner);

    /// <summary>
    /// Reports zero type infos, which leaves callers to use Invoke with known DISPIDs.
    /// </summary>
    unsafe int IRemoteDesktopEvents.GetTypeInfoCount(nint count)
    {
        if (count != 0) *(int*)count = 0;
        return 0;
    }

    int IRemoteDesktopEvents.GetTypeInfo(uint index, uint locale, nint info) => NotImplemented;

    int IRemoteDesktopEvents.GetIDsOfNames(nint iid, nint names, uint count, uint locale, nint ids) => NotImplemented;

    /// <summary>
    /// Returns success for every DISPID, including unhandled ones.
    /// </summary>
    int IRemoteDesktopEvents.Invoke(int id, nint iid, uint locale, ushort flags, nint parameters, nint result, nint exception, nint argument)
    {
        switch (id)
        {
            case OnConnected:
                Send(static desktop => desktop.ControlConnected());
                break;
            case OnLoginComplete:
                Send(static desktop => desktop.ControlSignedIn());
                break;
            case OnDisconnected:
                // Arguments are read now, because the parameters block is only valid during this
                // call and Send may defer delivery.
                int reason = Argument(parameters, 0);
                Send(d => d.ControlDisconnected(reason));
                break;
            case OnRemoteDesktopSizeChange:
                int width = Argument(parameters, 0), height = Argument(parameters, 1);
                Send(d => d.ControlResized(width, height));
                break;
        }
        return 0;
    }

    void IPipeConnectorEvents.OnConnectionCompleted(nint stream)
    {
        // On the dispatcher thread, Send delivers synchronously, so the caller's reference to
        // stream is enough.
        if (dispatcher.CheckAccess())
        {
            Send(d => d.PipeOpened(stream));
            return;
        }

        // The deferred call outlives this callback, so it takes its own reference and releases it
        // after PipeOpened has run.
        Marshal.AddRef(stream);
        dispatcher.BeginInvoke(() =>
        {
            try { Send(d => d.PipeOpened(stream)); }
            finally { Marshal.Release(stream); }
        });
    }

    void IPipeConnectorEvents.OnConnectorError(int result)
        => Send(d => d.PipeFailed(result));

    /// <summary>
    /// Runs the action immediately on the dispatcher thread or queues it there. COM and
    /// invalid-operation errors from the owner are swallowed so they don't reach the COM caller.
    /// </summary>
    private void Send(Action<RemoteDesktop> action)
    {
        void deliver()
        {
            try
            {
                if (owner.TryGetTarget(out var desktop)) action(desktop);
            }
            catch (Exception error) when (error is COMException or InvalidOperationException)
            {
            }
        }

        if (dispatcher.CheckAccess()) deliver();
        else dispatcher.BeginInvoke(deliver);
    }

    /// <summary>
    /// Reads from a DISPPARAMS block: the argument array pointer comes first and the count sits two
    /// pointers in. Arguments are stored in reverse, so with a count of 2, index 0 reads element 1
    /// and index 1 reads element 0. Anything missing or of another type gives 0.
    /// </summary>
    private static unsafe int Argument(nint parameters, int index)
    {
        if (parameters == 0) return 0;
        var ptr = *(Variant**)parameters;
        uint count = *(uint*)(parameters + 2 * nint.Size);
        if (index >= count) return 0;

        var variant = ptr + count - 1L - index;
        return variant->Type switch
        {
            Variant.Int => (int)variant->Value,
            Variant.RefInt => *(int*)variant->Value,
            _ => 0
        };
    }
}
