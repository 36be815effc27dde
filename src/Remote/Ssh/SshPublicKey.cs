using System.Numerics;
using System.Security.Cryptography;

namespace DrataFen.Source.Remote.Ssh;

// Public keys that signatures are verified against, read from SSH public-key blobs. An Ed25519 key is the 32 bytes
// of its point. An RSA key is its e and n, taken from SSH mpints. A P-256 ECDSA key is the uncompressed point.
//
// A signature names its own algorithm, and each key accepts only the algorithms it can verify.
internal abstract class SshPublicKey
{
	// What these can verify, strongest first. "ssh-rsa" (SHA-1) is not offered.
	public static readonly string[] SignatureAlgorithms = ["ssh-ed25519", "ecdsa-sha2-nistp256", "rsa-sha2-512", "rsa-sha2-256"];

	// The key in an SSH public-key blob, or null if it isn't one we can read.
	public static SshPublicKey Parse(byte[] blob)
	{
		try
		{
			SshReader r = new(blob);

			switch (r.Utf8())
			{
				case "ssh-ed25519":
				{
					byte[] key = r.String();
					// Any bytes left after the key mean a blob that isn't one key, so it is
					// refused rather than read in part.
					return key.Length == 32 && r.AtEnd ? new Ed25519(key) : null;
				}

				// The curve name is read a second time inside the blob and has to be nistp256 as
				// well, or the default case returns null.
				case "ecdsa-sha2-nistp256" when r.Utf8() == "nistp256":
				{
					// Q in its X9.62 form (RFC 5656 section 3.1.1): 0x04, then X and Y.
					byte[] q = r.String();
					return q.Length == 65 && q[0] == 4 && r.AtEnd ? new EcdsaP256(q) : null;
				}

				case "ssh-rsa":
				{
					byte[] e = r.String();
					byte[] n = Unsigned(r.String());
					// An RSA modulus under 256 bytes (2048 bits) is refused. The exponent keeps
					// its own bytes, with only an mpint's sign byte stripped.
					return n.Length >= 256 && r.AtEnd ? new Rsa(Unsigned(e), n) : null;
				}

				default:
					return null;
			}
		}
		catch (SshProtocolException)
		{
			return null;
		}
	}

	// The signature verifies over these bytes.
	public bool Verify(byte[] data, byte[] signature)
	{
		try
		{
			SshReader reader = new(signature);
			string algorithm = reader.Utf8();
			byte[] blob = reader.String();

			// The blob is the signature inside the SSH signature encoding. Trailing bytes after it
			// fail the check, as does an algorithm this key doesn't accept.
			return reader.AtEnd && Verify(algorithm, data, blob) is true;
		}
		catch (Exception ex) when (ex is SshProtocolException or CryptographicException)
		{
			return false;
		}
	}

	// An mpint's leading zero byte (RFC 4251 section 5), which a value with its top bit set carries.
	private static byte[] Unsigned(byte[] value) => value.Length > 1 && value[0] == 0 ? value[1..] : value;

	// The OpenSSH key fingerprint of its public-key blob, "SHA256:" plus the unpadded base64 of its SHA-256.
	public static string Fingerprint(byte[] blob) => "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');

	protected abstract bool Verify(string algorithm, byte[] data, byte[] signature);

	// ECDSA over P-256 with SHA-256; RFC 5656 section 3.1.2's r || s, each left-padded to the 32-byte curve order.
	private sealed class EcdsaP256 : SshPublicKey
	{
		private readonly byte[] point;

		public EcdsaP256(byte[] q) => point = q;

		protected override bool Verify(string algorithm, byte[] data, byte[] signature)
		{
			if (algorithm != "ecdsa-sha2-nistp256")
			{
				return false;
			}

			SshReader reader = new(signature);
			// r and s are separate mpints. A value of 0x00 followed by 32 bytes loses its sign
			// byte first, and a short one is zero-padded to 32.
			byte[] r = Fixed(Unsigned(reader.String()));
			byte[] s = Fixed(Unsigned(reader.String()));

			if (r is null || s is null || !reader.AtEnd)
			{
				return false;
			}

			using ECDsa ecdsa = ECDsa.Create(new ECParameters
			{
				Curve = ECCurve.NamedCurves.nistP256,
				Q = new() { X = point[1..33], Y = point[33..] },
			});

			return ecdsa.VerifyData(data.AsSpan(), [.. r, .. s], HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
		}

		// A big-endian value in exactly 32 bytes (an mpint with a sign-forcing zero stripped, or an unpadded one).
		// 33 or more is not a valid P-256 signature half.
		private static byte[] Fixed(byte[] value) =>
			value.Length > 32 ? null : [.. new byte[32 - value.Length], .. value];
	}

	private sealed class Rsa : SshPublicKey
	{
		private readonly byte[] exponent, modulus;

		public Rsa(byte[] exponent, byte[] modulus) => (this.exponent, this.modulus) = (exponent, modulus);

		protected override bool Verify(string algorithm, byte[] data, byte[] signature)
		{
			HashAlgorithmName hash = algorithm switch
			{
				"rsa-sha2-256" => HashAlgorithmName.SHA256,
				"rsa-sha2-512" => HashAlgorithmName.SHA512,
				_ => default,
			};

			// An unlisted name, including "ssh-rsa" with SHA-1, falls to default and is refused.
			if (hash == default)
			{
				return false;
			}

			using RSA rsa = RSA.Create(new RSAParameters { Exponent = exponent, Modulus = modulus });
			return rsa.VerifyData(data, signature, hash, RSASignaturePadding.Pkcs1);
		}
	}

	// RFC 8032's Ed25519 as ssh-ed25519 uses it, with points in extended coordinates over BigInteger.
	internal sealed class Ed25519 : SshPublicKey
	{
		// 2^252 + 27742317777372353535851937790883648493, the order of the group the point below generates
		private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
		private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
		private static readonly BigInteger D = Mod(-121665 * Inverse(121666));
		/// <summary>
		/// 2^((p-1)/4) squares to -1 mod p, because 2 is not a square mod p. RecoverX uses it to
		/// turn a root of -x2 into a root of x2.
		/// </summary>
		private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - 1) / 4, P);

		private static readonly (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) Base = BasePoint();

		private byte[] key;

		public Ed25519(byte[] publicKey) => key = publicKey;

		public static byte[] PublicKeyOf(byte[] seed) => Encode(Multiply(Base, Scalar(seed).Scalar));

		// RFC 8032 section 5.1.6: r from the prefix and the message, then S = r + H(R || A || M) * a mod L.
		public static byte[] Sign(byte[] seed, byte[] data)
		{
			(BigInteger a, byte[] prefix) = Scalar(seed);
			byte[] A = Encode(Multiply(Base, a));
			BigInteger r = Mod(new BigInteger(SHA512.HashData([.. prefix, .. data]), isUnsigned: true, isBigEndian: false), L);
			byte[] R = Encode(Multiply(Base, r));
			BigInteger k = Mod(new BigInteger(SHA512.HashData([.. R, .. A, .. data]), isUnsigned: true, isBigEndian: false), L);
			BigInteger s = Mod(r + (k * a), L);

			Span<byte> bytes = stackalloc byte[32];
			// s < L < 2^253, so it always fits in the 32 little-endian bytes and the rest stay
			// zero.
			_ = s.TryWriteBytes(bytes, out _, isUnsigned: true);
			return [.. R, .. bytes];
		}

		// RFC 8032 section 5.1.5's clamped scalar and nonce prefix, from the 64-byte hash of the seed
		private static (BigInteger Scalar, byte[] Prefix) Scalar(byte[] seed)
		{
			byte[] h = SHA512.HashData(seed);
			// Clearing the low 3 bits makes the scalar a multiple of the cofactor 8. Setting bit
			// 254 and clearing bit 255 fixes its top bit.
			h[0] &= 248;
			h[31] &= 127;
			h[31] |= 64;

			return (new(h.AsSpan()[..32], isUnsigned: true, isBigEndian: false), h[32..]);
		}

		protected override bool Verify(string algorithm, byte[] data, byte[] signature)
		{
			if (algorithm != "ssh-ed25519" || signature.Length != 64 ||
				Decode(key) is not { } A ||
				Decode(signature[..32]) is not { } R)
			{
				return false;
			}

			BigInteger s = new(signature.AsSpan()[32..], isUnsigned: true, isBigEndian: false);

			// Not canonical (s >= the group order) - RFC 8032 section 5.1.7 step 1: a reject, not a decode
			if (s >= L)
			{
				return false;
			}

			// k = SHA-512(R || A || M) mod L, with R and A hashed as the encoded bytes exactly as
			// received.
			BigInteger k = Mod(new BigInteger(SHA512.HashData([.. signature.AsSpan()[..32], .. key, .. data]), isUnsigned: true, isBigEndian: false), L);

			// Checks [s]B = R + [k]A by comparing encodings, because projective coordinates of the
			// same point differ by Z.
			return Encode(Multiply(Base, s)).SequenceEqual(Encode(Add(R, Multiply(A, k))));
		}

		// Mod is a mathematical modulo, taking a negative value to its non-negative residue, where % keeps the
		// dividend's sign.
		private static BigInteger Mod(BigInteger value, BigInteger? modulus = null)
		{
			BigInteger m = modulus ?? P;
			BigInteger result = value % m;
			return result < 0 ? result + m : result;
		}

		// Fermat's little theorem: value^(P-2) ≡ value^-1 (mod P)
		private static BigInteger Inverse(BigInteger value) => BigInteger.ModPow(Mod(value), P - 2, P);

		// The base point: y = 4/5, with the even x.
		private static (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) BasePoint()
		{
			BigInteger y = Mod(4 * Inverse(5));
			BigInteger x = RecoverX(y, odd: false).Value;
			return (x, y, 1, Mod(x * y));
		}

		// x2 = (y2 - 1) / (dy2 + 1), taken from the root of the squared equation back to x itself, and to the one
		// of its two roots that's signalled: odd is the top bit of the encoded point's final byte. Null is when
		// this y is off the curve.
		private static BigInteger? RecoverX(BigInteger y, bool odd)
		{
			if (y >= P)
			{
				return null;
			}

			BigInteger squared = Mod((Mod(y * y - 1) * Inverse((D * y * y) + 1)));

			if (squared == 0)
			{
				// x = 0 has no odd form, so an encoding asking for odd x here names no point.
				return odd ? null : 0;
			}

			// p ≡ 5 (mod 8), so squared^((p+3)/8) is a square root either of squared or of
			// -squared. The next test tells which.
			BigInteger x = BigInteger.ModPow(squared, (P + 3) / 8, P);
			if (Mod((x * x) - squared) != 0)
			{
				x = Mod(x * SqrtMinusOne);
			}

			if (Mod((x * x) - squared) != 0)
			{
				return null;
			}

			// An x whose parity differs from the one asked for is swapped for its negative, p - x,
			// which has the other parity because p is odd.
			if (x.IsEven == odd)
			{
				x = P - x;
			}

			return x;
		}

		private static (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T)? Decode(byte[] bytes)
		{
			if (bytes.Length != 32)
			{
				return null;
			}

			bool odd = (bytes[31] & 128) is not 0;
			byte[] copy = (byte[])bytes.Clone();
			copy[31] &= 127; // The top bit is x's parity, and isn't part of y
			BigInteger y = new(copy, isUnsigned: true, isBigEndian: false);

			if (RecoverX(y, odd) is not { } x)
			{
				return null;
			}

			return (x, y, 1, Mod(x * y));
		}

		private static byte[] Encode((BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) point)
		{
			// Returns to affine x = X/Z and y = Y/Z, so that equal points always encode the same.
			BigInteger z = Inverse(point.Z);
			BigInteger x = Mod(point.X * z);
			BigInteger y = Mod(point.Y * z);

			Span<byte> bytes = stackalloc byte[32];
			_ = y.TryWriteBytes(bytes, out _, isUnsigned: true);

			if (!x.IsEven)
			{
				bytes[31] |= 128;
			}

			return bytes.ToArray();
		}

		private static (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) Add((BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) p, (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) q)
		{
			BigInteger a = Mod((p.Y - p.X) * (q.Y - q.X));
			BigInteger b = Mod((p.Y + p.X) * (q.Y + q.X));
			// With the curve constant a = -1, this is RFC 8032's addition in extended coordinates.
			// It also doubles a point added to itself.
			BigInteger c = Mod(2 * p.T * q.T * D);
			BigInteger d = Mod(2 * p.Z * q.Z);
			BigInteger e = b - a;
			BigInteger f = d - c;
			BigInteger g = d + c;
			BigInteger h = b + a;
			return (Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h));
		}

		// Double and add, from the low bit of the scalar up.
		private static (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) Multiply((BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) point, BigInteger scalar)
		{
			(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) result = (0, 1, 1, 0);

			while (scalar > 0)
			{
				if (!scalar.IsEven)
				{
					result = Add(result, point);
				}

				point = Add(point, point);
				scalar >>= 1;
			}

			return result;
		}
	}
}
