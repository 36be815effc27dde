using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace DrataFen.Source.Machines;

/// <summary>Keeps the certificate Hyper-V's secure virtual machine console is protected with.</summary>
/// <remarks>
/// A certificate counts when it carries Hyper-V's console mark (`1.3.6.1.4.1.311.62.1.1.1`), has its private
/// key and is valid now. When there is none, a new one is made for server authentication
/// (`1.3.6.1.5.5.7.3.1`), with its key kept in the machine key store and readable by the virtual machines group.
/// </remarks>
internal static class ConsoleCertificate
{
    /// <summary>
    /// A certificate counts only when it carries this extension; the lookup is by its OID.
    /// </summary>
    private const string HyperVMark = "1.3.6.1.4.1.311.62.1.1.1";
    private const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";

    // The key is made with the Schannel cryptographic provider rather than .NET's default one.
    private const int SchannelProviderType = 12;
    private const string SchannelProvider = "Microsoft RSA SChannel Cryptographic Provider";

    private static readonly SecurityIdentifier VirtualMachines = new("S-1-5-83-0");

    /// Looks for a certificate to use, and makes one if there isn't one. <paramref name="log"/> reports what was made.
    public static void Ensure(Action<string> log)
    {
        // LocalMachine's personal store needs write access here, so opening it fails without the
        // rights to change it.
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        var now = DateTime.Now;
        foreach (var found in store.Certificates)
        {
            // Each enumerated certificate is disposed whether or not it is the one that counts.
            using (found)
            {
                // Valid now means NotBefore up to and including now, and strictly before NotAfter.
                if (found.Extensions[HyperVMark] != null && found.HasPrivateKey && found.NotBefore <= now && now < found.NotAfter) return;
            }
        }

        // A new random container name for each key, so a second certificate never reuses or
        // overwrites an existing key.
        var cryptography = new CspParameters(SchannelProviderType, SchannelProvider, Guid.NewGuid().ToString("B"))
        {
            Flags = CspProviderFlags.UseMachineKeyStore,
            KeyNumber = (int) KeyNumber.Exchange
        };
        // The key is kept in the machine store from the start so the file its rights are set on
        // exists; the catch turns this off so a failed run does not leave it behind.
        using var key = new RSACryptoServiceProvider(2048, cryptography) { PersistKeyInCsp = true };
        try
        {
            using var certificate = Made(key);
            // The container's file lies under the machine keys folder by its unique name; its
            // rights are changed directly.
            var keyFile = new FileInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Microsoft\Crypto\RSA\MachineKeys", key.CspKeyContainerInfo.UniqueKeyContainerName));
            var permits = keyFile.GetAccessControl();
            permits.AddAccessRule(new FileSystemAccessRule(VirtualMachines,
                FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadAttributes |
                FileSystemRights.ReadPermissions | FileSystemRights.Synchronize, AccessControlType.Allow));
            // Rights go on before the certificate is added, so a certificate never appears in the
            // store with a key the virtual machines cannot read.
            keyFile.SetAccessControl(permits);
            store.Add(certificate);
            log($"Made the certificate Hyper-V secures VMs' consoles with ({certificate.Thumbprint}).");
        }
        catch
        {
            key.PersistKeyInCsp = false;
            throw;
        }
    }

    private static X509Certificate2 Made(RSACryptoServiceProvider key)
    {
        var request = new CertificateRequest(
            subjectName: $"CN={Environment.MachineName}",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new(ServerAuthentication) }, critical: false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment, critical: false));
        // Hyper-V's console mark.
        request.CertificateExtensions.Add(new X509Extension(new Oid(HyperVMark),
            new byte[] { 0x02, 0x01, 0x04 }, critical: false));
        // The certificate is signed by a separate throwaway key, so it is not self-signed by the
        // console key; only the console key is attached below.
        using var signing = RSA.Create(2048);
        var serial = new byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(serial);
        // Clearing the top bit keeps the 16-byte serial a positive number.
        serial[0] &= 0x7F;
        // Backdated one day so it is valid at once despite clock skew, and valid for a thousand
        // years.
        using var signed = request.Create(request.SubjectName,
            X509SignatureGenerator.CreateForRSA(signing, RSASignaturePadding.Pkcs1),
            DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1000), serial);
        return signed.CopyWithPrivateKey(key);
    }
}
