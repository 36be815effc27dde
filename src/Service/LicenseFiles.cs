using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Service;

/// Where the license lives: with one user, or shared between the accounts of this Windows.
internal static class LicenseFiles
{
    public const string KeyFileName = ".vmpallicensekey";

    public const string SharedLicenseName = ".vmpallicense";

    /// The policy, kept in its own file beside the license.
    public const string PolicyFileName = ".vmpallicensepolicy";

    /// <summary>
    /// The largest file read, in bytes; larger files are refused as not belonging to this tool.
    /// </summary>
    const int MaxFileSize = 1 << 20;

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// Mixed into the protection, so other data protected in the same scope
    /// doesn't open as a license.
    static readonly byte[] LicenseEntropy = Encoding.UTF8.GetBytes("DrataFen License");

    /// Different entropy, so the license and policy files can't be swapped.
    static readonly byte[] PolicyEntropy = Encoding.UTF8.GetBytes("DrataFen License Policy");

    public static string SharedFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DrataFen");

    /// <summary>
    /// Serializes writes to the log file within this process.
    /// </summary>
    static readonly object LogGate = new();

    /// The assembly's revision as the build number, or 1 when it has none.
    public static int AppBuild { get; } =
        typeof(LicenseFiles).Assembly.GetName().Version?.Revision is > 0 and var revision ? revision : 1;

    public static string Folder(LicenseLocation location) =>
        location == LicenseLocation.Shared ? SharedFolder : FilePaths.AppData;

    public static string LicenseFile(LicenseLocation location) =>
        location == LicenseLocation.Shared ? Path.Combine(SharedFolder, SharedLicenseName) : FilePaths.License;

    private static string ExpiredFile => Path.Combine(FilePaths.AppData, "LicenseExpired.json");

    /// The license in force, and where it's kept. It must be for this device,
    /// and a shared license recorded as expired is skipped.
    public static (License, LicenseLocation)? LoadLicense()
    {
        var expired = ExpiredLicense;
        // The shared license is tried first, so it wins over the user's whenever it is valid for
        // this device and not recorded as expired.
        foreach (var location in new[] { LicenseLocation.Shared, LicenseLocation.User })
        {
            var license = ReadLicense(location);
            if (license == null
                || !LicenseDevice.Ids.Contains(license.DeviceID)
                || (location == LicenseLocation.Shared && expired is { } kept && kept.Matches(license, AppBuild)))
                continue;
            return (license, location);
        }
        return null;
    }

    /// <summary>
    /// Null for a missing, empty, unreadable or undecodable file; none of these throw.
    /// </summary>
    public static License? ReadLicense(LicenseLocation location)
    {
        var path = LicenseFile(location);
        byte[]? cipher;
        try { cipher = Read(path, location); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        if (cipher is not { Length: > 0 }) return null;

        // Data that doesn't unprotect, isn't a JSON object, or decodes without a sign counts as no
        // license at all.
        if (Open(cipher, location, LicenseEntropy) is JsonObject json && Decode(json) is { Sign.Length: > 0 } license)
            return license;

        // Only the user's copy is deleted when it doesn't open; a shared file that fails may be
        // sealed for another machine or still be written, so it is left in place.
        if (location == LicenseLocation.User) DeleteUserFile(path);
        return null;
    }

    /// The license body as a typed record, with its policy read from the raw node.
    static License? Decode(JsonObject json)
    {
        try
        {
            var license = json.Deserialize<License>(Json);
            if (license != null) license = license with { };
            if (license != null) license = license with { Policy = LicensePolicy.From(json["policy"]) };
            return license;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            // A body that doesn't match the record is treated like an unreadable license.
            return null;
        }
    }

    public static void WriteLicense(License license, LicenseLocation location)
    {
        // The policy is written as its own node.
        var json = JsonSerializer.SerializeToNode(license, Json)!.AsObject();
        // The policy node replaces whatever the serializer produced for it, and is null when the
        // license has none.
        json["policy"] = license.Policy?.ToNode();

        Write(Seal(json, location, LicenseEntropy), LicenseFile(location), location);
    }

    public static bool RemoveLicense(LicenseLocation location) =>
        Remove(LicenseFile(location), location);

    /// The shared license still holds while it is this one, or isn't there any more.
    public static bool SharedLicenseHolds(string sign)
    {
        var shared = ReadSharedSign();

        // A missing or unreadable shared license counts as holding, so only a different shared
        // sign ends it.
        return shared == null || shared == sign;
    }

    /// Whether the shared license is exactly `sign`.
    public static bool SharedLicenseIs(string sign) => ReadSharedSign() == sign;

    static string? ReadSharedSign()
    {
        try
        {
            var cipher = Read(LicenseFile(LicenseLocation.Shared), LicenseLocation.Shared);
            return cipher is { Length: > 0 } && Open(cipher, LicenseLocation.Shared, LicenseEntropy) is JsonObject o
                ? Decode(o)?.Sign : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// Whether the shared license can be written: the shared folder exists,
    /// neither it nor the file is a link, and the file or a probe beside it
    /// opens for writing.
    public static bool CanSaveSharedLicense()
    {
        if (!Directory.Exists(SharedFolder) || IsLink(SharedFolder)) return false;
        var path = LicenseFile(LicenseLocation.Shared);
        try
        {
            if (File.Exists(path))
            {
                if (IsLink(path)) return false;
                // Opening an existing file for writing, without truncating it, is enough to prove
                // it can be written; its content stays untouched.
                using var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                return true;
            }
            var probe = Path.Combine(SharedFolder, ".vmpalwrite-" + Guid.NewGuid().ToString("N"));
            // The probe is created with CreateNew and a random name, so it never overwrites an
            // existing file, and DeleteOnClose removes it again.
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// The shared license recorded as expired: the hash of its sign, and the
    /// build that recorded it.
    public static ExpiredShared? ExpiredLicense
    {
        get
        {
            try
            {
                // Any missing or wrongly typed field means no record, just like a missing file.
                if (JsonNode.Parse(File.ReadAllText(ExpiredFile)) is JsonObject json
                    && json["sign"] is JsonValue signValue && signValue.TryGetValue<string>(out var sign)
                    && json["build"] is JsonValue buildValue && buildValue.TryGetValue<int>(out var build))
                    return new(sign, build);
                return null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
        }
    }

    /// Records the license as expired, by the hash of its sign and this build.
    public static void KeepExpired(License license)
    {
        try
        {
            Directory.CreateDirectory(FilePaths.AppData);
            // Only the hash of the sign is stored, so this file never holds the sign itself.
            File.WriteAllText(ExpiredFile, new JsonObject { ["sign"] = HashOf(license.Sign), ["build"] = AppBuild }.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Failing to record is only logged, so expiry handling goes on without the record.
            Log("the expired license wasn't kept: " + e.Message);
        }
    }

    public static void ForgetExpired()
    {
        try { File.Delete(ExpiredFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// A different shared license than the one rated as expired means the
    /// rating refers to a license that's gone.
    public static void ForgetExpiredIfReplaced()
    {
        if (ExpiredLicense is not { } kept) return;
        // An unreadable or missing shared license keeps the record; only a readable, different
        // sign clears it.
        if (ReadSharedSign() is { } current && HashOf(current) != kept.SignHash) ForgetExpired();
    }

    static string HashOf(string sign) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sign)));

    public sealed record ExpiredShared(string SignHash, int Build)
    {
        /// <summary>
        /// The expired record holds only for the build that wrote it and later ones, so running an
        /// older build ignores it. For example, a record with build 40 matches when the app is
        /// build 40 or 41, but not when it is build 39.
        /// </summary>
        public bool Matches(License license, int build) => SignHash == HashOf(license.Sign) && build >= Build;
    }

    public static LicenseKeyFileState KeyFileState(LicenseLocation location, Action<string>? log = null)
    {
        var path = Path.Combine(Folder(location), KeyFileName);
        // No file at all is removed; a directory of that name is unreadable.
        if (!File.Exists(path)) return Directory.Exists(path) ? LicenseKeyFileState.Unreadable : LicenseKeyFileState.Removed;

        byte[]? bytes;
        try { bytes = Read(path, location); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return LicenseKeyFileState.Unreadable;
        }
        // Read returns null when the file vanished between the check and the read, which also
        // counts as removed.
        if (bytes == null) return LicenseKeyFileState.Removed;

        var text = DecodeText(bytes);
        if (text == null) return LicenseKeyFileState.Unreadable;
        // Key files in the shared folder are parsed as managed; a null log falls back to this
        // class's log.
        return LicenseKeyFile.Parse(text, isManaged: location == LicenseLocation.Shared, log ?? Log);
    }

    /// The key file's text: UTF-16 by its byte order mark, else strict UTF-8;
    /// null when it doesn't decode.
    static string? DecodeText(byte[] bytes)
    {
        try
        {
            // Only a byte order mark selects UTF-16; anything else must be valid UTF-8, and the
            // mark itself is dropped before decoding.
            if (bytes is [0xFF, 0xFE, .. var after])
                return new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true).GetString(after);
            if (bytes is [0xFE, 0xFF, .. var afterBig])
                return new UnicodeEncoding(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true).GetString(afterBig);
            // UTF-8 text with a byte order mark keeps the mark as a leading character in the
            // result.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public static LicenseKeyFile? ManagedKeyFile(Action<string>? log = null) =>
        KeyFileState(LicenseLocation.Shared, log).File is { IsManaged: true } file ? file : null;

    /// Whether there is no license for this device, it's unsigned, or it was
    /// activated with a key other than the managed one.
    public static bool LacksManagedLicense(LicenseKeyFile managed, License? license) =>
        license == null || !LicenseDevice.Ids.Contains(license.DeviceID) || license.Sign.Length == 0
            || !LicenseKeyFile.IsSameKey(managed.Key, license.LicenseKey);

    /// The preinstalled keys from the shared and the user key files, by the
    /// rules in LicenseKeyRules.
    public static List<PreinstalledLicenseKey> PreinstalledKeys(Action<string>? log = null) =>
        LicenseKeyRules.PreinstalledKeys(KeyFileState(LicenseLocation.Shared, log), KeyFileState(LicenseLocation.User, log));

    /// The managed key file, when it blocks use until the license in force
    /// satisfies it.
    public static LicenseKeyFile? BlockingKeyFile(Action<string>? log = null)
    {
        if (ManagedKeyFile(log) is not { } managed) return null;

        var loaded = LoadLicense();
        // With no license in force, both license and location are null, and Blocks decides from
        // the managed key file alone.
        return Blocks(managed, loaded?.Item1, loaded?.Item2) ? managed : null;
    }

    /// BlockingKeyFile's check on a key file and license already read. A signed
    /// shared license for this device, activated by the key file, doesn't block.
    public static bool Blocks(LicenseKeyFile managed, License? license, LicenseLocation? location) =>
        managed.IsRequired
        && !(license is { ActivatedByKeyFile: true, Sign.Length: > 0 } && location == LicenseLocation.Shared
             && LicenseDevice.Ids.Contains(license.DeviceID))
        && LacksManagedLicense(managed, license);

    public static string BlockedMessage(LicenseKeyFile managed) =>
        "DrataFen can't be used until it's activated with your organization's license key "
        + LicenseKeyFile.Masked(managed.Key) + ", as device management requires. "
        + "Open DrataFen to activate it.";

    /// The policy kept beside the license, the shared one first, then the user's.
    public static LicensePolicy? KeptPolicy()
    {
        // A policy is only read where its key file hasn't been removed.
        foreach (var location in new[] { LicenseLocation.Shared, LicenseLocation.User })
        {
            // Quiet keeps this check from writing to the log each time a policy is looked up.
            if (KeyFileState(location, Quiet).Kind == LicenseKeyFileKind.Removed) continue;
            try
            {
                var cipher = Read(Path.Combine(Folder(location), PolicyFileName), location);
                if (cipher is { Length: > 0 } && Open(cipher, location, PolicyEntropy) is JsonObject json
                    && LicensePolicy.From(json) is { } policy)
                    return policy;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// Keeps the policy beside the license. Null removes the kept copy.
    public static void KeepPolicy(LicensePolicy? policy, LicenseLocation location)
    {
        var path = Path.Combine(Folder(location), PolicyFileName);
        if (policy == null)
        {
            // Removing a policy that isn't there is a no-op.
            if (File.Exists(path)) Remove(path, location);
            return;
        }
        try { Write(Seal(policy.ToNode(), location, PolicyEntropy), path, location); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Log("the policy wasn't kept (" + e.Message + ")");
        }
    }

    /// The policy of the license in force, else the kept one.
    public static LicensePolicy? PolicyInForce() => LoadLicense() is { } loaded ? loaded.Item1.Policy : KeptPolicy();

    /// Protected with DPAPI: machine-wide for the shared files, for the
    /// current user otherwise.
    static byte[] Seal(JsonNode json, LicenseLocation location, byte[] entropy) =>
        ProtectedData.Protect(Encoding.UTF8.GetBytes(json.ToJsonString()), entropy, Scope(location));

    static JsonNode? Open(byte[] data, LicenseLocation location, byte[] entropy)
    {
        try { return JsonNode.Parse(ProtectedData.Unprotect(data, entropy, Scope(location))); }
        catch (Exception e) when (e is CryptographicException or JsonException) { return null; }
    }

    /// <summary>
    /// The shared files are sealed for the machine so every account can open them; user files open
    /// only for the user who wrote them.
    /// </summary>
    static DataProtectionScope Scope(LicenseLocation location) => location == LicenseLocation.Shared
        ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

    static byte[]? Read(string path, LicenseLocation location)
    {
        if (!File.Exists(path)) return null;
        // Only shared files are checked for links, since the shared folder is writable by every
        // user.
        if (location == LicenseLocation.Shared) RefuseLink(path);

        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Anything over 1 MiB (1 << 20 = 1,048,576 bytes) is refused instead of being read into
        // memory.
        if (file.Length > MaxFileSize) throw new IOException("Not a file of DrataFen's: " + path);
        var data = new byte[file.Length];
        var read = 0;
        while (read < data.Length)
        {
            var n = file.Read(data, read, data.Length - read);
            if (n <= 0) break;
            read += n;
        }
        // A file that shrank while being read returns only the bytes actually read, so the caller
        // sees the shorter content rather than trailing zeros.
        return read == data.Length ? data : data[..read];
    }

    static void Write(byte[] data, string path, LicenseLocation location)
    {
        if (location == LicenseLocation.User)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The user file is written to a side file and moved over the old one, so a failed
            // write leaves the previous file whole.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path, overwrite: true);
            return;
        }

        RefuseLink(path);
        var created = !File.Exists(path);
        // The shared file is truncated in place rather than replaced, so its access rules and
        // hidden attribute stay as they are.
        using (var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
        {
            file.SetLength(0);
            file.Write(data);
            // Flushing to disk before returning means another account reading right after sees the
            // whole file.
            file.Flush(flushToDisk: true);
        }
        // Only a file this call created gets the extra access rule and the hidden attribute.
        if (!created) return;

        // A newly created shared file is made writable by every user, and hidden.
        try
        {
            var info = new FileInfo(path);
            var rules = info.GetAccessControl();
            rules.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Modify, AccessControlType.Allow));
            info.SetAccessControl(rules);
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log("can't share " + path + ": " + e.Message);
        }
    }

    static bool Remove(string path, LicenseLocation location)
    {
        if (!File.Exists(path)) return true;
        if (location == LicenseLocation.User) return DeleteUserFile(path);

        // A link in place of a shared file is reported as removed without touching it or its
        // target.
        if (IsLink(path)) return true;
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Can't delete it: empty it instead.
        }
        // An emptied file reads as no license, since zero-length data is rejected on reading.
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            file.SetLength(0);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log("can't remove " + path + ": " + e.Message);
            return false;
        }
    }

    static bool DeleteUserFile(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log("can't remove " + path + ": " + e.Message);
            return false;
        }
    }

    static void RefuseLink(string path)
    {
        if (IsLink(SharedFolder) || IsLink(path))
            throw new UnauthorizedAccessException("A link in place of a file of DrataFen's: " + path);
    }

    static bool IsLink(string path)
    {
        try
        {
            // A path whose attributes can't be read is treated as a link, so callers refuse it.
            return (File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    /// The log is rotated past this, the old one kept as a second file.
    const long MaxLogBytes = 256 << 10;

    /// A log that drops every line.
    public static void Quiet(string line)
    {
    }

    public static void Log(string line)
    {
        // The lock keeps concurrent callers in this process from interleaving lines or rotating
        // the file twice.
        lock (LogGate)
        try
        {
            var folder = Path.Combine(FilePaths.AppData, "Logs");
            Directory.CreateDirectory(folder);
            var active = Path.Combine(folder, "License.log");

            // Past 256 KiB (256 << 10 = 262,144 bytes) the log moves to License.1.log, replacing
            // any older second file, so at most two logs are kept.
            if (new FileInfo(active) is { Exists: true, Length: > MaxLogBytes })
                File.Move(active, Path.Combine(folder, "License.1.log"), overwrite: true);

            File.AppendAllText(active, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} License: {line}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
