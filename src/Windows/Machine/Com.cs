using System;
using System.Runtime.InteropServices;

namespace DrataFen.Source.Windows.Machine;

/// <summary>
/// The GUID is this interface's identity in COM, and the native side asks for it by this value.
/// </summary>
[ComVisible(true)]
[Guid("D923EFE9-0A6D-4344-92B3-164229DB8D2D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPipeConnectorEvents
{
    /// <summary>
    /// PreserveSig keeps the native signatures, so no result is turned into an exception.
    /// </summary>
    [PreserveSig] void OnConnectionCompleted(IntPtr stream);
    [PreserveSig] void OnConnectorError(int result);
}

[ComVisible(true)]
[Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IRemoteDesktopEvents
{
    /// <summary>
    /// These four members are IDispatch's methods in vtable order, so their order must not change.
    /// </summary>
    [PreserveSig] int GetTypeInfoCount(IntPtr count);
    [PreserveSig] int GetTypeInfo(uint index, uint locale, IntPtr info);
    [PreserveSig] int GetIDsOfNames(IntPtr iid, IntPtr names, uint count, uint locale, IntPtr ids);
    [PreserveSig] int Invoke(int id, IntPtr iid, uint locale, ushort flags,
        IntPtr parameters, IntPtr result, IntPtr exception, IntPtr argument);
}

internal enum MaskState { Off, On, Stopped, Sharing }

/// <summary>A VARIANT via its native layout; only for the few values Invoke takes.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Variant
{
    public const ushort UnsignedInt = 19;   // VT_UI4
    public const ushort Int = 3;            // VT_I4
    public const ushort Unknown = 13;       // VT_UNKNOWN
    public const ushort Bool = 11;          // VT_BOOL
    public const ushort ByReference = 0x4000; // VT_BYREF, OR'd with a base type
    /// <summary>
    /// Sequential layout gives the native VARIANT's shape: a 2-byte type, three reserved words,
    /// then two pointer-sized slots.
    /// </summary>
    public ushort Type;
    public ushort Reserved1, Reserved2, Reserved3;
    public IntPtr Value;
    public IntPtr Record;
}
