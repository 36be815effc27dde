/*
 * Declares two COM event interfaces, a VARIANT struct laid out as native code expects, and helpers
 * that call COM methods through an object's vtable. Each ComCall helper casts what Method returns
 * for a slot to an unmanaged stdcall function pointer. It then calls that pointer with the object
 * pointer first, as every COM method takes it, and returns the HRESULT unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace DrataFen.Source.Windows.Machine;

/// <summary>
/// The IUnknown interface type means native callers reach these methods by vtable slot, in
/// declaration order, after IUnknown's three.
/// </summary>
[ComVisible(true)]
[Guid("D923EFE9-0A6D-4344-92B3-164229DB8D2D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPipeConnectorEvents
{
    /// <summary>
    /// PreserveSig keeps these signatures as written: no HRESULT return is added and no failure
    /// becomes an exception.
    /// </summary>
    [PreserveSig] void OnConnectionCompleted(IntPtr stream);
    [PreserveSig] void OnConnectorError(int result);
}

/// <summary>
/// Declared as IUnknown-based, but its four methods are IDispatch's, in IDispatch's order, so its
/// vtable matches an IDispatch event sink.
/// </summary>
[ComVisible(true)]
[Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IRemoteDesktopEvents
{
    [PreserveSig] int GetTypeInfoCount(IntPtr count);
    [PreserveSig] int GetTypeInfo(uint index, uint locale, IntPtr info);
    [PreserveSig] int GetIDsOfNames(IntPtr iid, IntPtr names, uint count, uint locale, IntPtr ids);
    /// <summary>
    /// Each method returns its HRESULT directly; Invoke gets the dispatch id, call flags and raw
    /// pointers to the arguments and result.
    /// </summary>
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
    /// <summary>
    /// ByReference is a flag bit, so RefInt is 3 | 0x4000 = 0x4003, a pointer to a 32-bit int held
    /// in Value.
    /// </summary>
    public const ushort ByReference = 0x4000; // VT_BYREF, OR'd with a base type
    public const ushort RefInt = Int | ByReference; // VT_I4 | VT_BYREF
    /// <summary>
    /// The layout follows VARIANT: a 2-byte type, three reserved words, then two pointer-sized
    /// fields. That makes 16 bytes on 32-bit and 24 on 64-bit, VARIANT's own sizes.
    /// </summary>
    public ushort Type;
    public ushort Reserved1, Reserved2, Reserved3;
    public IntPtr Value;
    public IntPtr Record;
}

/// <summary>Calls into a COM object's vtable by slot, with the argument shapes RemoteDesktop passes; each returns the HRESULT.</summary>
internal static unsafe partial class ComCall
{
    /// <summary>IUnknown's QueryInterface, slot 0: the interface, or a failed HRESULT and 0.</summary>
    public static int TryQuery(nint self, Guid iid, out nint @interface)
    {
        nint found = 0;
        int result = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Method(self, 0))(self, &iid, &found);
        // Any non-negative HRESULT counts as success, including S_FALSE; on failure the out value
        // is forced to 0 whatever the callee wrote.
        @interface = result < 0 ? 0 : found;
        return result;
    }

    /// <summary>
    /// The overloads differ only in their argument lists, and the one chosen must match the slot's
    /// real signature, or the stdcall call passes the wrong arguments.
    /// </summary>
    public static int Invoke(nint self, int slot)
        => ((delegate* unmanaged[Stdcall]<nint, int>)Method(self, slot))(self);

    public static int Invoke(nint self, int slot, short value)
        => ((delegate* unmanaged[Stdcall]<nint, short, int>)Method(self, slot))(self, value);

    public static int Invoke(nint self, int slot, int value)
        => ((delegate* unmanaged[Stdcall]<nint, int, int>)Method(self, slot))(self, value);

    public static int Invoke(nint self, int slot, nint value)
        => ((delegate* unmanaged[Stdcall]<nint, nint, int>)Method(self, slot))(self, value);

    public static int Invoke(nint self, int slot, nint first, nint second)
        => ((delegate* unmanaged[Stdcall]<nint, nint, nint, int>)Method(self, slot))(self, first, second);

    public static int Invoke(nint self, int slot, int first, int second, nint third)
        => ((delegate* unmanaged[Stdcall]<nint, int, int, nint, int>)Method(self, slot))(self, first, second, third);

    /// <summary>
    /// Seven unsigned 32-bit values follow the object pointer, all passed as the slot's method
    /// expects them in order.
    /// </summary>
    public static int Invoke(nint self, int slot, uint a, uint b, uint c, uint d, uint e, uint f, uint g)
        => ((delegate* unmanaged[Stdcall]<nint, uint, uint, uint, uint, uint, uint, uint, int>)Method(self, slot))(self, a, b, c, d, e, f, g);
}
