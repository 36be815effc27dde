using System.IO;
using System.Security.Cryptography;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// An Ed25519, ECDSA P-256 or RSA private key, for proving who the
/// user is. It can be the file on disk, or an `ssh-agent` holding
/// a copy of one - which never gives the key itself away.
/// </summary>
/// <remarks>
/// ##### RSA
///
/// What `%USERPROFILE%\.ssh\id_rsa` holds (the "RSA PRIVATE KEY"
/// PEM), and an `ssh-rsa` entry in an agent.
///
/// The key signs with `rsa-sha2-512` or `rsa-sha2-256`; `Algorithm`
/// picks one of them and the client passes it to `Sign`.
/// </remarks>
/// <remarks>
/// ##### Keys on disk: what this reads
///
/// OpenSSH's own "BEGIN OPENSSH PRIVATE KEY" format. It's read by
/// hand because `System.Security.Cryptography` doesn't read it. An
/// `ssh-ed25519` key's 64-byte "private" field is `seed || publicKey`
/// and gets kept here as the seed, because that's what
/// `SshPublicKey.Ed25519` takes.
/// </remarks>
internal abstract class SshClientKey
{
    /// <value>The public half, in the SSH binary form.</value>
    public abstract byte[] Blob { get; }

    /// <value>Where it came from - a path, or "ssh-agent (comment)" - for the error message.</value>
    public abstract string Source { get; }

    /// <summary>
    /// The signature, as the SSH "string" the answer is built from.
    /// <paramref name="algorithm"/> is one of `Algorithm`'s own, when
    /// the key can make more than one kind.
    /// </summary>
    public abstract byte[] Sign(byte[] data, string algorithm);

    /// <summary>
    /// What the key signs with, for putting down in the answer. Only
    /// an `ssh-rsa` one makes a choice: `rsa-sha2-256` when the server
    /// takes that and not `rsa-sha2-512`, else `rsa-sha2-512`.
    /// </summary>
    public string Algorithm(IReadOnlyCollection<string> serverTakes) {
        // KindOf returns an empty string for a blob it can't parse, so a malformed blob falls
        // through as its own kind rather than as `ssh-rsa`.
        string kind = KindOf(Blob);
        // The default is `rsa-sha2-512`, whether the server lists nothing, both, or neither.
        // `rsa-sha2-256` is chosen only when the server lists it and not 512.
        return kind != "ssh-rsa"
            ? kind
            : serverTakes == null || serverTakes.Count == 0 || serverTakes.Contains("rsa-sha2-512") || !serverTakes.Contains("rsa-sha2-256")
                ? "rsa-sha2-512"
                : "rsa-sha2-256";
    }

    private static string KindOf(byte[] blob) {
        try {
            // The first SSH string of a public key blob is its key type name.
            return new SshReader(blob, 0).Utf8();
        } catch (SshProtocolException) {
            return "";
        }
    }

    /// <summary>
    /// The files OpenSSH looks in that are there.
    /// </summary>
    public static IEnumerable<string> DefaultFiles {
        get {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
            // The order is ed25519, then ecdsa, then rsa. `File.Exists` runs each time the
            // sequence is enumerated, not once when the property is read.
            return new[] { "id_ed25519", "id_ecdsa", "id_rsa" }.Select(name => Path.Combine(folder, name)).Where(File.Exists);
        }
    }

    /// <summary>
    /// The key in <paramref name="file"/>.
    /// </summary>
    /// <exception cref="SshKeyFileException">
    /// Unreadable, encrypted, or not a key this app reads at all.
    /// </exception>
    public static SshClientKey Load(string file) {
        string text;
        try {
            // Only I/O and permission failures are turned into the user-facing message here.
            // Anything else propagates.
            text = File.ReadAllText(file);
        } catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException) {
            throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyUnreadable"), file, caught.Message));
        }
        try {
            // This is tested before "ENCRYPTED" because the OpenSSH format records its passphrase
            // in the cipher field, not in the armor text.
            if (text.Contains("BEGIN OPENSSH PRIVATE KEY", StringComparison.Ordinal)) {
                return FromOpenSsh(file, text);
            }
            /*
             * A key with a passphrase in the older PEM formats says
             * "ENCRYPTED". Checking for it first makes that an answer
             * rather than a failed import.
             */
            if (text.Contains("ENCRYPTED", StringComparison.Ordinal)) {
                throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyPassphrase"), file));
            }
            // "BEGIN PRIVATE KEY" is PKCS#8, which can hold either RSA or EC. A trial RSA import
            // decides which.
            if (text.Contains("BEGIN RSA PRIVATE KEY", StringComparison.Ordinal)
                || (text.Contains("BEGIN PRIVATE KEY", StringComparison.Ordinal) && IsRsa(text))) {
                RSA rsa = RSA.Create();
                rsa.ImportFromPem(text);
                return new RsaKey(file, rsa);
            }
            // A PKCS#8 block reaching this point failed the RSA import, so it is tried as EC.
            if (text.Contains("BEGIN EC PRIVATE KEY", StringComparison.Ordinal)
                || text.Contains("BEGIN PRIVATE KEY", StringComparison.Ordinal)) {
                ECDsa ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(text);
                // Only P-256 is accepted, to match `ecdsa-sha2-nistp256`. A P-384 key, for
                // example, is reported as an unsupported kind.
                if (ecdsa.KeySize != 256) {
                    throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyKind"), file));
                }
                return new EcdsaKey(file, ecdsa);
            }
        } catch (Exception caught) when (caught is CryptographicException or SshProtocolException or FormatException or ArgumentException) {
            throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyNotKey"), file));
        }
        // This is reached when the text has none of the headers above.
        throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyNotKey"), file));
    }

    /// <summary>
    /// Whether a "BEGIN PRIVATE KEY" block is an RSA one - it covers
    /// ECDSA and RSA alike.
    /// </summary>
    private static bool IsRsa(string pem) {
        try {
            using RSA rsa = RSA.Create();
            // The trial key is disposed. Load imports the text again into a key it keeps.
            rsa.ImportFromPem(pem);
            return true;
        } catch (Exception caught) when (caught is CryptographicException or ArgumentException) {
            return false;
        }
    }

    #region OpenSSH's own format

    private static SshClientKey FromOpenSsh(string file, string text) {
        // Armor lines start with "-----". Trim removes the '\r' left on CRLF files before the
        // base64 body is joined.
        byte[] fileBytes = Convert.FromBase64String(string.Concat(
            text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("-----", StringComparison.Ordinal))));
        byte[] magic = System.Text.Encoding.ASCII.GetBytes("openssh-key-v1\0");
        // The file must begin with the 15-byte magic "openssh-key-v1" plus its NUL.
        if (fileBytes.Length < magic.Length || !fileBytes.AsSpan(0, magic.Length).SequenceEqual(magic)) {
            throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyNotKey"), file));
        }

        SshReader reader = new(fileBytes, magic.Length);
        string cipher = reader.Utf8(), kdf = reader.Utf8();
        _ = reader.String();                              // the KDF's options
        // Only the cipher decides whether the key is encrypted. The KDF name and its options are
        // read just to move past them.
        if (cipher != "none") {
            throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyPassphrase"), file));
        }
        // A file with several keys is rejected, not read in part.
        if (reader.UInt32() != 1) {                       // how many keys - always one
            throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyNotKey"), file));
        }
        _ = reader.String();                              // the public half, which the private half carries anyway

        SshReader privateReader = new(reader.String(), 0);
        // The two check integers are equal when the section decodes correctly. A mismatch means a
        // corrupt file here.
        if (privateReader.UInt32() != privateReader.UInt32()) {
            throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyNotKey"), file));
        }

        string keyType = privateReader.Utf8();
        switch (keyType) {
            case "ssh-ed25519":
                byte[] publicKey = privateReader.String();                       // 32
                byte[] privateKey = privateReader.String();                      // 64: the seed, then the same public key again
                if (publicKey.Length != 32 || privateKey.Length != 64) {
                    throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyNotKey"), file));
                }
                // The first 32 bytes of the 64-byte private field are the seed.
                return new Ed25519Key(file, privateKey[..32], publicKey);     // the signing side takes the seed
            case "ecdsa-sha2-nistp256": {
                privateReader.Utf8();                                            // the curve's name again
                byte[] point = privateReader.String();                           // 65
                // An mpint gets a leading zero byte when the top bit is set, so a 32-byte scalar
                // can arrive as 33 bytes. A shorter one is left-padded with zeros to 32 below.
                byte[] d = Unsigned(privateReader.String());                     // an mpint, so possibly one byte over
                if (point.Length != 65 || d.Length > 32) {
                    throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyNotKey"), file));
                }
                ECParameters parameters = new() {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = point[1..33], Y = point[33..] },
                    D = [.. new byte[32 - d.Length], .. d],
                };
                return new EcdsaKey(file, ECDsa.Create(parameters));
            }
            case "ssh-rsa": {
                // OpenSSH stores these as n, e, d, iqmp, p, q, with iqmp ahead of the primes. The
                // reads must keep that order.
                byte[] n = Unsigned(privateReader.String()), e = Unsigned(privateReader.String()), d = Unsigned(privateReader.String());
                byte[] iqmp = Unsigned(privateReader.String()), p = Unsigned(privateReader.String()), q = Unsigned(privateReader.String());
                RSA rsa = RSA.Create();
                rsa.ImportParameters(RsaParameters(n, e, d, p, q, iqmp));
                return new RsaKey(file, rsa);
            }
            default:
                throw new SshKeyFileException(string.Format(Locale.Localized("SshKeyKind"), file));
        }
    }

    #region RSAParameters

    private static RSAParameters RsaParameters(byte[] n, byte[] e, byte[] d, byte[] p, byte[] q, byte[] inverseQ) {
        System.Numerics.BigInteger Number(byte[] value) => new(value, isUnsigned: true, isBigEndian: true);
        byte[] Fixed(System.Numerics.BigInteger value, int length) {
            byte[] bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
            // Short values are left-padded with zeros. Longer ones keep their low-order bytes.
            return bytes.Length < length ? [.. new byte[length - bytes.Length], .. bytes] : bytes[^length..];   /* RSAParameters wants fixed-length values */
        }

        // Primes and CRT values are half the modulus length, rounded up. A 256-byte n gives 128, a
        // 3-byte n gives 2.
        int half = (n.Length + 1) / 2;
        // The CRT exponents are derived, since the file doesn't store them: DP = d mod (p-1), DQ =
        // d mod (q-1).
        System.Numerics.BigInteger dp = Number(d), dQ = Number(d);
        return new RSAParameters {
            Modulus = n, Exponent = e,
            D = Fixed(dp, n.Length),
            P = Fixed(Number(p), half), Q = Fixed(Number(q), half),
            DP = Fixed(dp % (Number(p) - 1), half), DQ = Fixed(dQ % (Number(q) - 1), half),
            InverseQ = Fixed(Number(inverseQ), half),
        };
    }

    private static byte[] Unsigned(byte[] value)
        => value.Length > 1 && value[0] == 0 ? value[1..] : value;   /* an mpint's leading zero byte taken off */

    #endregion
    private sealed class Ed25519Key : SshClientKey {
        private readonly byte[] seed;

        public Ed25519Key(string file, byte[] seed, byte[] publicKey) {
            Source = file;
            this.seed = seed;
            Blob = new SshWriter().String("ssh-ed25519").String(publicKey).ToArray();
        }

        public override byte[] Blob { get; }
        public override string Source { get; }

        /// <summary>
        /// The raw 64-byte Ed25519 signature is wrapped with its type name as SSH's signature blob.
        /// </summary>
        public override byte[] Sign(byte[] data, string algorithm) => new SshWriter().String("ssh-ed25519").String(SshPublicKey.Ed25519.Sign(seed, data)).ToArray();
    }

    private sealed class EcdsaKey : SshClientKey {
        private readonly ECDsa key;

        public EcdsaKey(string file, ECDsa key) {
            Source = file;
            this.key = key;
            Blob = MakeBlob(this.key);
        }

        public override byte[] Blob { get; }
        public override string Source { get; }

        private static byte[] MakeBlob(ECDsa key) {
            ECPoint point = key.ExportParameters(false).Q;
            /* RFC 5656's point: `04`, then the two coordinates. */
            return new SshWriter().String("ecdsa-sha2-nistp256").String("nistp256")
                .String([4, .. point.X!, .. point.Y!]).ToArray();
        }

        public override byte[] Sign(byte[] data, string algorithm) {
            /* IEEE P1363 gives r and s as two fixed 32-byte halves. */
            byte[] value = key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // The fixed-width halves are split at 32 bytes: the first is r, the second s.
            byte[] mpints = new SshWriter().MPInt(value.AsSpan(0, 32)).MPInt(value.AsSpan(32, 32)).ToArray();   /* RFC 5656 wants r and s as mpints */
            return new SshWriter().String("ecdsa-sha2-nistp256").String(mpints).ToArray();
        }
    }

    private sealed class RsaKey : SshClientKey {
        private readonly RSA key;

        public RsaKey(string file, RSA key) {
            Source = file;
            this.key = key;
            Blob = MakeBlob(this.key);
        }

        public override byte[] Blob { get; }
        public override string Source { get; }

        private static byte[] MakeBlob(RSA key) {
            RSAParameters parameters = key.ExportParameters(false);
            // The blob needs only the public parameters, so the export takes false.
            return new SshWriter().String("ssh-rsa").MPInt(parameters.Exponent!).MPInt(parameters.Modulus!).ToArray();   /* e before n, as RFC 4253 §6.6 puts them */
        }

        public override byte[] Sign(byte[] data, string algorithm) {
            /*
             * The hash is the one the passed algorithm names -
             * `Algorithm` only ever hands in one the server takes.
             */
            HashAlgorithmName hash = algorithm == "rsa-sha2-256" ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA512;
            return new SshWriter().String(algorithm)
                .String(key.SignData(data, hash, RSASignaturePadding.Pkcs1)).ToArray();
        }
    }

    private sealed class AgentKey : SshClientKey {
        private readonly string comment;

        public AgentKey(byte[] blob, string comment) {
            Blob = blob;
            this.comment = comment;
        }

        public override byte[] Blob { get; }
        public override string Source => $"ssh-agent ({comment})";

        public override byte[] Sign(byte[] data, string algorithm) {
            /* The agent protocol's flags for the RSA hash. */
            uint flags = algorithm switch {
                "rsa-sha2-256" => 2,                       /* SSH_AGENT_RSA_SHA2_256 */
                "rsa-sha2-512" => 4,                       /* SSH_AGENT_RSA_SHA2_512 */
                _ => 0,                                    /* ssh-ed25519 and ecdsa-sha2-nistp256, which take no flags */
            };
            try {
                using System.IO.Pipes.NamedPipeClientStream pipe = new(".", AgentPipe, System.IO.Pipes.PipeDirection.InOut);
                // The connection attempt waits at most 1000 ms, and the TimeoutException is mapped
                // to the refusal message below.
                pipe.Connect(1000);
                byte[] answer = AgentAsk(pipe, new SshWriter((byte)13 /* SSH2_AGENTC_SIGN_REQUEST */).String(Blob).String(data).UInt32(flags).ToArray());
                // An empty reply or any other message type, such as an agent failure, is reported
                // as the agent refusing.
                if (answer.Length == 0 || answer[0] != 14 /* SSH2_AGENT_SIGN_RESPONSE */) {
                    throw new SshKeyFileException(string.Format(Locale.Localized("SshAgentRefused"), comment));
                }
                // After the type byte, the agent's answer is a string that already holds the
                // complete SSH signature blob, type name included.
                return new SshReader(answer, 1).String();
            } catch (Exception caught) when (caught is IOException or TimeoutException or UnauthorizedAccessException) {
                throw new SshKeyFileException(string.Format(Locale.Localized("SshAgentRefused"), comment));
            }
        }
    }

    /// <summary>
    /// The keys the agent holds, in its order; none when there's no agent or it won't answer.
    /// </summary>
    public static IEnumerable<SshClientKey> FromAgent() {
        byte[] answer;
        try {
            using System.IO.Pipes.NamedPipeClientStream pipe = new(".", AgentPipe, System.IO.Pipes.PipeDirection.InOut);
            pipe.Connect(1000);
            answer = AgentAsk(pipe, [11 /* SSH2_AGENTC_REQUEST_IDENTITIES */]);
        } catch (Exception caught) when (caught is IOException or TimeoutException or UnauthorizedAccessException) {
            return [];
        }
        if (answer.Length == 0 || answer[0] != 12 /* SSH2_AGENT_IDENTITIES_ANSWER */) {
            return [];
        }
        try {
            // After the count, each key is its public blob and its comment.
            SshReader read = new(answer, 1);
            List<SshClientKey> keys = [];
            for (uint left = read.UInt32(); left > 0; left--) {
                keys.Add(new AgentKey(read.String(), read.Utf8()));
            }
            return keys;
        } catch (SshProtocolException) {
            return [];
        }
    }

    /// <summary>
    /// The named pipe of OpenSSH for Windows' agent.
    /// </summary>
    private const string AgentPipe = "openssh-ssh-agent";

    /// <summary>One request, one answer, a framed body each way.</summary>
    private static byte[] AgentAsk(System.IO.Stream pipe, byte[] message) {
        byte[] framed = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(framed, (uint)message.Length);
        // Each message is prefixed by its body length as a 4-byte big-endian count.
        pipe.Write(framed);
        pipe.Write(message);
        pipe.Flush();
        // The 4-byte buffer is reused to read the answer's length.
        pipe.ReadExactly(framed);
        uint count = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(framed);
        // The 256 KiB cap stops a bad length from causing a huge allocation and a long blocking
        // read.
        if (count > 256 * 1024) {
            throw new IOException("The agent's answer is too long.");
        }
        byte[] answer = new byte[(int)count];
        pipe.ReadExactly(answer);
        return answer;
    }

    #endregion
}

/// <summary>
/// The key file couldn't be read, or isn't one it can be used from
/// here - both of them things the user sees the words of.
/// </summary>
internal sealed class SshKeyFileException(string message) : Exception(message) {
}
