using System.Security.Cryptography;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// One key-exchange method's client end.
///
/// Hybrid post-quantum key exchange,
/// https://datatracker.ietf.org/doc/html/draft-ietf-sshm-mlkem-hybrid-kex
/// </summary>
/// <remarks>
/// Each side has a key pair for the method, and the two derive the
/// same shared key `K` from their own half and the other's.
/// </remarks>
internal abstract class SshClientKeyExchange : IDisposable {
    /// <value>The client's message: the `method`'s share, after its name.</value>
    public abstract byte[] ClientValue { get; }

    /// <summary>The server's message after its own name, to `K`'s encoding.</summary>
    /// <exception cref="SshProtocolException">The server's share is none this method would have sent.</exception>
    public abstract byte[] Finish(byte[] serverValue);

    public abstract void Dispose();

    /// <summary>The methods this builds, as `SshKeyExchange` names them.</summary>
    public static IReadOnlyList<string> Names => SshKeyExchange.Names;

    /// <summary>
    /// The exchange a `name` is, or `null` when there isn't one.
    /// </summary>
    public static SshClientKeyExchange? Create(string name) => name switch {
        "mlkem768x25519-sha256" => new MLKemX25519(),
        "curve25519-sha256" or "curve25519-sha256@libssh.org" => new X25519(),
        "ecdh-sha2-nistp256" => new NistP256(),
        _ => null,
    };

    /*
     * An answer that isn't of the form the method names - a key of
     * the wrong length, a point not on the curve - ends the session
     * with SSH_DISCONNECT_KEY_EXCHANGE_FAILED, 3, RFC 4253 §11.1.
     */
    private static SshProtocolException Problem(string message)
        => new(message, SshDisconnectReason.KeyExchangeFailed);

    /// <summary>
    /// `ecdh-sha2-nistp256`: the values are uncompressed point
    /// encodings, as RFC 5656 §4 sends them - 4 followed by the
    /// affine coordinates.
    /// </summary>
    private sealed class NistP256 : SshClientKeyExchange {
        public override byte[] ClientValue {
            get {
                ECPoint point = own.ExportParameters(false).Q;
                return [4 /* uncompressed */, .. point.X!, .. point.Y!];
            }
        }

        public override byte[] Finish(byte[] serverValue) {
            // A P-256 value is 65 bytes: the 04 prefix plus 32-byte X and Y. A compressed point is
            // rejected here.
            if (serverValue.Length != 65 || serverValue[0] != 4) {
                throw Problem("The server's P-256 point isn't one.");
            }
            using ECDiffieHellman peer = ECDiffieHellman.Create();
            try {
                peer.ImportParameters(new ECParameters {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = serverValue[1..33], Y = serverValue[33..] },
                });
            } catch (CryptographicException) {
                // The import refuses a point that isn't on P-256, which is the RFC 5656 public-key
                // check.
                throw Problem("The server's P-256 point isn't on the curve.");
            }
            /* The shared point's X coordinate, which RFC 5656 calls K. */
            return SshWriter.EncodeMPInt(own.DeriveRawSecretAgreement(peer.PublicKey));
        }

        public override void Dispose() => own.Dispose();
        /// <summary>
        /// One key pair is made per instance, so every read of ClientValue gives the same point
        /// that Finish agrees with.
        /// </summary>
        private readonly ECDiffieHellman own = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    }

    /*
     * One X25519 key pair, the client's own.
     */
    private sealed class X25519 : SshClientKeyExchange {
        private static readonly ECCurve Curve = ECCurve.CreateFromFriendlyName("curve25519");
        private readonly ECDiffieHellman own = ECDiffieHellman.Create(Curve);

        /// <summary>32 bytes.</summary>
        public byte[] PublicKey => own.ExportParameters(false).Q.X!;

        public override byte[] ClientValue => PublicKey;

        public override byte[] Finish(byte[] serverValue) => SshWriter.EncodeMPInt(Agree(serverValue));

        /// <summary>
        /// The raw shared secret with the server's 32-byte key.
        /// </summary>
        public byte[] Agree(byte[] serverKey) {
            if (serverKey.Length != 32) {
                throw Problem("The server's X25519 key isn't 32 bytes.");
            }
            using ECDiffieHellman peer = ECDiffieHellman.Create();
            byte[] secret;
            try {
                // X25519 public keys are only the u coordinate. Y is filled with zeros just to
                // complete the ECPoint.
                peer.ImportParameters(new ECParameters { Curve = Curve, Q = new ECPoint { X = serverKey, Y = new byte[32] } });
                secret = own.DeriveRawSecretAgreement(peer.PublicKey);
            } catch (CryptographicException) {
                throw Problem("The server's X25519 key isn't usable.");
            }
            /* RFC 7748 §6.1: an all-zero secret is the small-subgroup check X25519 has no other way of doing. */
            if (secret.All(value => value == 0)) {
                throw Problem("The X25519 secret is all zeros.");
            }
            return secret;
        }

        public override void Dispose() => own.Dispose();
    }

    /// <remarks>
    /// ##### mlkem768x25519-sha256 (Hybrid PQ/T KEX)
    ///
    /// ML-KEM-768's encapsulation key is 1184 bytes, its ciphertext
    /// 1088. `K` is the SHA-256 of its shared secret followed by the
    /// X25519 one, as an SSH string.
    /// </remarks>
    private sealed class MLKemX25519 : SshClientKeyExchange {
        private const int CiphertextLength = 1088;        /* ML-KEM-768's ciphertext */

        private readonly System.Security.Cryptography.MLKem kem = System.Security.Cryptography.MLKem.GenerateKey(MLKemAlgorithm.MLKem768);
        private readonly X25519 curve = new();

        public override byte[] ClientValue {
            get {
                byte[] encapsulationKey = kem.ExportEncapsulationKey();
                byte[] curveKey = curve.PublicKey;
                // The client value is 1216 bytes: the 1184-byte encapsulation key followed by the
                // 32-byte X25519 key.
                return [.. encapsulationKey, .. curveKey];
            }
        }

        public override byte[] Finish(byte[] serverValue) {
            // 1088 bytes of ciphertext plus 32 bytes of X25519 key make 1120.
            if (serverValue.Length != CiphertextLength + 32) {
                throw Problem("The server's ML-KEM and X25519 answer isn't 1120 bytes.");
            }
            byte[] secret;
            try {
                secret = kem.Decapsulate(serverValue[..CiphertextLength]);
            } catch (CryptographicException) {
                throw Problem("The server's ML-KEM ciphertext isn't usable.");
            }
            // Agree does the length and all-zero checks again on the X25519 part.
            byte[] curveSecret = curve.Agree(serverValue[CiphertextLength..]);
            // Here `K` is the 32-byte hash as an SSH string, not an mpint as in the other two
            // methods.
            return new SshWriter().String(SHA256.HashData([.. secret, .. curveSecret])).ToArray();
        }

        public override void Dispose() {
            kem.Dispose();
            curve.Dispose();
        }
    }
}
