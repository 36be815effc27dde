using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace DrataFen.Source.Windows.Layout;

/// <summary>Asks the person at this PC to prove they are its signed-in user, by Windows' own
/// credential prompt, before something that lets another computer in.</summary>
public static class OwnerCheck
{
    const uint EnumerateCurrentUser = 0x200;
    const uint PackProtectedCredentials = 0x1;
    const int LogonInteractive = 2;
    const int LogonProviderDefault = 0;

    /// <summary>True once the user has entered the signed-in account's credentials; false when
    /// they cancel or the credentials are wrong or another account's.</summary>
    public static Task<bool> Ask(Window? owner, string reason)
    {
        var handle = owner is null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
        // The prompt is modal to the owner and blocks its thread until answered, so it runs on
        // another one and the window keeps drawing.
        return Task.Run(() => Prompt(handle, reason));
    }

    static bool Prompt(IntPtr owner, string reason)
    {
        var info = new CredUiInfo
        {
            Size = Marshal.SizeOf<CredUiInfo>(),
            Parent = owner,
            Message = reason,
            Caption = "DrataFen"
        };
        uint package = 0;
        bool save = false;
        if (CredUIPromptForWindowsCredentials(ref info, 0, ref package, IntPtr.Zero, 0, out IntPtr buffer, out uint size, ref save, EnumerateCurrentUser) != 0)
            return false;
        try
        {
            int userLength = 514, domainLength = 256, passwordLength = 256;
            var user = new StringBuilder(userLength);
            var domain = new StringBuilder(domainLength);
            var password = new StringBuilder(passwordLength);
            if (!CredUnPackAuthenticationBuffer(PackProtectedCredentials, buffer, size, user, ref userLength, domain, ref domainLength, password, ref passwordLength))
                return false;
            // The user comes as DOMAIN\name, or bare with the domain apart.
            string name = user.ToString(), realm = domain.ToString();
            int slash = name.IndexOf('\\');
            if (slash >= 0) (realm, name) = (name[..slash], name[(slash + 1)..]);
            if (!LogonUser(name, realm.Length > 0 ? realm : null, password.ToString(), LogonInteractive, LogonProviderDefault, out IntPtr token))
                return false;
            // Right credentials of another account on this PC don't make its owner.
            try
            {
                using var signedIn = new WindowsIdentity(token);
                using var current = WindowsIdentity.GetCurrent();
                return signedIn.User is { } sid && sid == current.User;
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            // The buffer holds the credentials, so it is wiped before it is freed.
            for (int i = 0; i < size; i++) Marshal.WriteByte(buffer, i, 0);
            CoTaskMemFree(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CredUiInfo
    {
        public int Size;
        public IntPtr Parent;
        public string Message;
        public string Caption;
        public IntPtr Banner;
    }

    [DllImport("credui.dll", CharSet = CharSet.Unicode)]
    static extern int CredUIPromptForWindowsCredentials(ref CredUiInfo info, int authError, ref uint authPackage,
        IntPtr inBuffer, uint inBufferSize, out IntPtr outBuffer, out uint outBufferSize, ref bool save, uint flags);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredUnPackAuthenticationBuffer(uint flags, IntPtr buffer, uint size, StringBuilder user, ref int userLength,
        StringBuilder domain, ref int domainLength, StringBuilder password, ref int passwordLength);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LogonUser(string user, string? domain, string password, int logonType, int logonProvider, out IntPtr token);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("ole32.dll")]
    static extern void CoTaskMemFree(IntPtr memory);
}
