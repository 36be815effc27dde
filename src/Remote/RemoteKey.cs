using System.IO;
using System.Security.Cryptography;
using System.Text;
using DrataFen.Source.Remote.Ssh;
using DrataFen.Source.Service;

namespace DrataFen.Source.Remote;

/// <summary>
/// The key a computer signs in to this PC with, made here: an Ed25519 key whose private half the user
/// copies to the other computer (in OpenSSH's own format, which SshClientKey.Load reads) and whose
/// public half is a line of RemoteControl's own authorized_keys, told apart by its comment.
/// </summary>
internal static class RemoteKey
{
    private const string Comment = "DrataFen-Remote-key-";

    private static string PrivateFile => Path.Combine(FilePaths.AppData, "Remote", "id_ed25519");

    /// <summary>When the key was made.</summary>
    internal sealed record Key(DateTimeOffset Created);

    /// <summary>The key there is, or null when there is none.</summary>
    public static Key? Current() =>
        File.Exists(PrivateFile) ? new Key(new DateTimeOffset(File.GetCreationTimeUtc(PrivateFile))) : null;

    /// <summary>The private half as the other computer takes it, or null when there is no key.</summary>
    public static string? PrivateKeyText()
    {
        try { return File.ReadAllText(PrivateFile); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    /// <summary>Makes a new key, in place of any older one.</summary>
    public static Key Create()
    {
        Delete();
        var seed = RandomNumberGenerator.GetBytes(32);
        var publicKey = SshPublicKey.Ed25519.PublicKeyOf(seed);
        var blob = new SshWriter().String("ssh-ed25519").String(publicKey).ToArray();
        var comment = Comment + Environment.MachineName;

        // openssh-key-v1: no cipher, one key; the private part is padded to whole blocks of 8.
        var check = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
        var secret = new SshWriter().UInt32(check).UInt32(check).String("ssh-ed25519").String(publicKey)
            .String([.. seed, .. publicKey]).String(comment).ToArray();
        var padded = secret.Concat(Enumerable.Range(1, (8 - secret.Length % 8) % 8).Select(i => (byte)i)).ToArray();
        var body = new SshWriter().Raw("openssh-key-v1\0"u8).String("none").String("none").String("")
            .UInt32(1).String(blob).String(padded).ToArray();
        var text = new StringBuilder("-----BEGIN OPENSSH PRIVATE KEY-----\n");
        var base64 = Convert.ToBase64String(body);
        for (var at = 0; at < base64.Length; at += 70)
            text.Append(base64, at, Math.Min(70, base64.Length - at)).Append('\n');
        text.Append("-----END OPENSSH PRIVATE KEY-----\n");

        Directory.CreateDirectory(Path.GetDirectoryName(PrivateFile)!);
        File.WriteAllText(PrivateFile, text.ToString());
        var keys = RemoteControl.KeyFiles[0];
        Directory.CreateDirectory(Path.GetDirectoryName(keys)!);
        File.AppendAllText(keys, $"ssh-ed25519 {Convert.ToBase64String(blob)} {comment}\n");
        return Current()!;
    }

    /// <summary>Forgets the key: its private half, and its line among the keys that may sign in.</summary>
    public static void Delete()
    {
        if (File.Exists(PrivateFile)) File.Delete(PrivateFile);
        var keys = RemoteControl.KeyFiles[0];
        if (!File.Exists(keys)) return;
        File.WriteAllLines(keys, File.ReadAllLines(keys)
            .Where(line => !(line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [_, _, var comment] && comment.StartsWith(Comment, StringComparison.Ordinal))));
    }
}
