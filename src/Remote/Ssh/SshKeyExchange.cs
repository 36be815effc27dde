/*
 * Runs the server half of an SSH key exchange. Names lists the methods this system can do, in
 * DrataFen's preference order, and Create builds one by its negotiated name. Respond turns the
 * client's public value into the reply value and the shared secret, encoded as the exchange hash
 * takes it. There are three methods: P-256 ECDH, X25519, and an ML-KEM-768 plus X25519 hybrid that
 * reuses X25519.Agree. Each call makes fresh ephemeral keys and turns bad client input into an
 * SshProtocolException with KeyExchangeFailed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// One of DrataFen's key exchange methods.
/// </summary>
internal abstract class SshKeyExchange
{
    // DrataFen's preference order, as its names.

    public static IReadOnlyList<string> Names { get; } = MakeNames();

    /// <summary>
    /// Each name MakeNames can produce has a case here; any other name gives null.
    /// </summary>
    public static SshKeyExchange? Create(string name) => name switch
    {
        "mlkem768x25519-sha256" => new MLKemX25519(),
        "curve25519-sha256" or "curve25519-sha256@libssh.org" => new X25519(),
        "ecdh-sha2-nistp256" => new NistP256(),
        _ => null
    };

    /// <summary>
    /// The hybrid is listed only when both ML-KEM and X25519 work, and X25519 only when it is
    /// supported; ecdh-sha2-nistp256 is always listed, last.
    /// </summary>
    private static List<string> MakeNames()
    {
        var names = new List<string>();
        if (MLKem.IsSupported && X25519.IsSupported)
            names.Add("mlkem768x25519-sha256");
        if (X25519.IsSupported)
            names.AddRange(["curve25519-sha256", "curve25519-sha256@libssh.org"]);
        names.Add("ecdh-sha2-nistp256");
        return names;
    }

    // The reply and the shared secret, from the client's value.

    public abstract (byte[] Reply, byte[] Secret) Respond(byte[] clientValue);

    /// <summary>
    /// Normal ECDH over NIST's curve.
    /// </summary>

    private sealed class NistP256 : SshKeyExchange
    {
        public override (byte[] Reply, byte[] Secret) Respond(byte[] clientValue)
        {
            // 65 bytes: the 0x04 uncompressed prefix, then a 32-byte X and a 32-byte Y.
            if (clientValue.Length != 65 || clientValue[0] != 0x04)
                throw new SshProtocolException(
                    "The client's P-256 point isn't one.",
                    SshDisconnectReason.KeyExchangeFailed);

            using var ours = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            using var theirs = ECDiffieHellman.Create();
            try
            {
                // The import throws for a point that is not on the curve, and that becomes a
                // protocol error.
                theirs.ImportParameters(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint
                    {
                        X = clientValue[1..33],
                        Y = clientValue[33..]
                    }
                });
            }
            catch (CryptographicException)
            {
                throw new SshProtocolException(
                    "The client's P-256 point isn't on the curve.",
                    SshDisconnectReason.KeyExchangeFailed);
            }

            // The secret as an mpint.

            byte[] secret = ours.DeriveRawSecretAgreement(theirs.PublicKey);
            ECPoint point = ours.ExportParameters(false).Q;

            // The reply is our own uncompressed point in the same 65-byte form as the client's.
            return ([0x04, .. point.X!, .. point.Y!], SshWriter.EncodeMPInt(secret));
        }
    }

    /// <summary>
    /// ECDH over Curve25519, as RFC 8731.
    /// </summary>

    private sealed class X25519 : SshKeyExchange
    {
        private static readonly ECCurve Curve = ECCurve.CreateFromFriendlyName("curve25519");

        // Whether the system can do X25519.

        private static readonly Lazy<bool> Supported = new(() =>
        {
            try
            {
                using var probe = ECDiffieHellman.Create(Curve);
                return true;
            }
            catch (Exception error) when (error is CryptographicException or PlatformNotSupportedException)
            {
                return false;
            }
        });

        public static bool IsSupported => Supported.Value;

        public override (byte[] Reply, byte[] Secret) Respond(byte[] clientValue)
        {
            // The plain method sends the raw secret as an mpint, as the other non-hybrid method
            // does.
            var (serverValue, secret) = Agree(clientValue);
            return (serverValue, SshWriter.EncodeMPInt(secret));
        }

        // The raw shared secret, also the hybrid's half.

        public static (byte[] ServerValue, byte[] Secret) Agree(byte[] clientValue)
        {
            if (clientValue.Length != 32)
                throw new SshProtocolException(
                    "The client's X25519 key isn't 32 bytes.",
                    SshDisconnectReason.KeyExchangeFailed);

            using var ours = ECDiffieHellman.Create(Curve);
            using var theirs = ECDiffieHellman.Create();

            byte[] secret;
            try
            {
                theirs.ImportParameters(new ECParameters
                {
                    Curve = Curve,
                    Q = new ECPoint { X = clientValue, Y = new byte[32] }
                });

                // Import and derivation are in one try, because either can reject the client's
                // key.
                secret = ours.DeriveRawSecretAgreement(theirs.PublicKey);
            }
            catch (CryptographicException)
            {
                throw new SshProtocolException(
                    "The client's X25519 key isn't usable.",
                    SshDisconnectReason.KeyExchangeFailed);
            }

            // An all-zero secret means a bad client key.

            if (secret.All(value => value == 0))
                throw new SshProtocolException(
                    "The X25519 secret is all zeros.",
                    SshDisconnectReason.KeyExchangeFailed);

            // Our reply is only our own 32-byte X value.
            return (ours.ExportParameters(false).Q.X!, secret);
        }
    }

    /// <summary>
    /// The hybrid: ML-KEM-768 and X25519, the shared secret the hash of both.
    /// </summary>

    private sealed class MLKemX25519 : SshKeyExchange
    {
        private const int KemPublicKeyLength = 1184;

        public override (byte[] Reply, byte[] Secret) Respond(byte[] clientValue)
        {
            // 1184 bytes of ML-KEM-768 encapsulation key, then 32 bytes of X25519 key, 1216 in
            // all.
            if (clientValue.Length != KemPublicKeyLength + 32)
                throw new SshProtocolException(
                    "The client's ML-KEM and X25519 keys aren't 1216 bytes.",
                    SshDisconnectReason.KeyExchangeFailed);

            // Encapsulate to the client's ML-KEM key.

            byte[] ciphertext, kemSecret;
            try
            {
                using var kem = MLKem.ImportEncapsulationKey(MLKemAlgorithm.MLKem768,
                                                              clientValue.AsSpan()[..KemPublicKeyLength]);
                kem.Encapsulate(out ciphertext, out kemSecret);
            }
            catch (CryptographicException)
            {
                throw new SshProtocolException(
                    "The client's ML-KEM key isn't usable.",
                    SshDisconnectReason.KeyExchangeFailed);
            }

            // The X25519 half gives its raw secret here, not an mpint, since it goes into the
            // combined hash.
            var (x25519Reply, x25519Secret) = X25519.Agree(clientValue[KemPublicKeyLength..]);

            // The two secrets, ML-KEM's first.

            byte[] combined = [.. kemSecret, .. x25519Secret];

            // The reply is the ML-KEM ciphertext, then our X25519 key. The secret is the SHA-256
            // of both secrets, encoded as a length-prefixed string and not as an mpint.
            return ([.. ciphertext, .. x25519Reply],
                     new SshWriter().String(SHA256.HashData(combined)).ToArray());
        }
    }
}
