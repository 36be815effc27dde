using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace DrataFen.Source.Service;

/// <summary>
/// Secrets kept in the Windows Credential Manager, one generic credential per target, for this user
/// only.
/// </summary>
public static class Credentials
{
    private const int Generic = 1;
    /// <summary>
    /// Kept for later sessions on this computer only, not carried to other computers with a roaming
    /// profile.
    /// </summary>
    private const int LocalMachine = 2;
    /// <summary>
    /// CredRead and CredDelete fail with this error when no credential exists under the target.
    /// </summary>
    private const int NotFound = 1168;

    /// <summary>The user and secret kept under the target, or null when there is none.</summary>
    public static (string User, string Password)? Load(string target)
    {
        if (!CredRead(target, Generic, 0, out var found))
        {
            // The error is read straight after the failed call; only a missing credential answers
            // null, anything else throws.
            if (Marshal.GetLastWin32Error() == NotFound) return null;
            throw new Win32Exception();
        }
        try
        {
            // The struct is copied out of the memory CredRead allocated before CredFree releases
            // it.
            var credential = Marshal.PtrToStructure<Credential>(found);
            // Save writes the secret as UTF-16, so the byte count halves to characters: 10 bytes
            // are 5 characters.
            var secret = credential.CredentialBlobSize == 0 ? ""
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            return (credential.UserName ?? "", secret);
        }
        finally { CredFree(found); }
    }

    /// <summary>Keeps the user and secret under the target, replacing what was there.</summary>
    public static void Save(string target, string user, string secret, string comment)
    {
        var blob = Encoding.Unicode.GetBytes(secret);
        // At least one byte, so an empty secret still has memory to point at.
        var memory = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, memory, blob.Length);
            var credential = new Credential
            {
                Type = Generic,
                TargetName = target,
                Comment = comment,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = memory,
                Persist = LocalMachine,
                UserName = user,
            };
            // CredWrite replaces any credential of the same target and type.
            if (!CredWrite(ref credential, 0)) throw new Win32Exception();
        }
        finally
        {
            // The copy of the secret is zeroed before the memory is freed, after a failed write as
            // after a good one.
            Marshal.Copy(new byte[blob.Length], 0, memory, blob.Length);
            Marshal.FreeHGlobal(memory);
        }
    }

    /// <summary>Forgets what is kept under the target; nothing there is no failure.</summary>
    public static void Delete(string target)
    {
        if (!CredDelete(target, Generic, 0) && Marshal.GetLastWin32Error() != NotFound) throw new Win32Exception();
    }

    /// <summary>
    /// Fields follow the native credential structure in order and size; the marshaller lays them
    /// out as listed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public int Type;
        public string TargetName;
        public string Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
