using System;
using System.Linq;
using System.Security.Cryptography;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// DrataFen's own host key: an ECDSA P-256 key kept by Windows' software key
/// storage provider under a fixed name.
/// </summary>
internal sealed class SshHostKey : IDisposable
{
    public const string Algorithm = "ecdsa-sha2-nistp256";
    private const string KeyName = "DrataFen Remote Control host key";

    private readonly ECDsa key;

    internal SshHostKey(ECDsa key)
    {
        this.key = key;

        // The key's public blob, as RFC 5656 writes it.

        ECPoint q = key.ExportParameters(false).Q;
        this.Blob = new SshWriter()
            .String(Algorithm)
            .String("nistp256")
            .String([0x04, .. q.X!, .. q.Y!])
            .ToArray();
    }

    public byte[] Blob { get; }

    public string Fingerprint =>
        "SHA256:" + Convert.ToBase64String(SHA256.HashData(this.Blob)).TrimEnd('=');

    public static SshHostKey Load()
    {
        // Every run uses the same named key, so its fingerprint stays the same from one run to the
        // next. The key can't be exported and is only used to sign.
        CngKey cng = CngKey.Exists(KeyName)
                   ? CngKey.Open(KeyName)
                   : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
                   {
                       Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                       ExportPolicy = CngExportPolicies.None,
                       KeyUsage = CngKeyUsages.Signing
                   });

        return new SshHostKey(new ECDsaCng(cng));
    }

    // The signature the key exchange sends: "ecdsa-sha2-nistp256", with r
    // and s as mpints, in the order RFC 5656 has them.

    public byte[] Sign(byte[] exchangeHash)
    {
        // IEEE P1363 gives r and s as two fixed 32-byte halves, 64 bytes in all. The mpints drop
        // leading zeros and add a sign byte where it is needed.
        byte[] raw = this.key.SignData(exchangeHash,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        byte[] signature = new SshWriter()
            .MPInt(raw.AsSpan()[..32])
            .MPInt(raw.AsSpan()[32..])
            .ToArray();

        return new SshWriter()
            .String(Algorithm)
            .String(signature)
            .ToArray();
    }

    public void Dispose() => this.key.Dispose();
}
