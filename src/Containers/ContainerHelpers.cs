/*
 * Shared utilities for container handling: known architecture names, patterns for failed RUN
 * reports and heredoc markers, small JSON and string helpers, forward-slash path splitting, hard
 * linking with a copy fallback, key-sorted JSON copies, and reading one text member out of a plain
 * or gzip-compressed tar file. The members don't depend on one another and keep no state.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

internal static class ContainerHelpers
{
    public static readonly string[] Architectures = ["arm64", "amd64", "arm", "386", "riscv64", "ppc64le", "s390x"];


    /// <summary>
    /// Captures the command text and the numeric exit code from a failed RUN report.
    /// </summary>
    public static readonly Regex FailedRun =
        new Regex(@"process ""(.*)"" did not complete successfully: exit code: (\d+)");

    /// <summary>
    /// Captures the delimiter word of a heredoc such as &lt;&lt;EOF, &lt;&lt;-EOF or &lt;&lt;'EOF'.
    /// </summary>
    public static readonly Regex Heredoc = new Regex(@"<<-?[""']?([A-Za-z0-9_]+)[""']?");

    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateHardLink(string link, string existing, nint security);


    public static string NonEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;


    public static string Text(JsonNode node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;


    public static JsonArray Strings(IEnumerable<string> items) =>
        new JsonArray(items.Select(item => (JsonNode)JsonValue.Create(item)).ToArray());


    /// <summary>
    /// Drops a 7-character prefix such as "sha256:" and keeps the next 12 characters, or fewer if
    /// the id is shorter.
    /// </summary>
    public static string ShortId(string id) => string.Concat(id.Skip(7).Take(12));


    /// <summary>
    /// Returns what follows the first 7 characters, or an empty string when nothing follows.
    /// </summary>
    public static string Hex(string digest) => digest.Length > 7 ? digest.Substring(7) : "";


    /// <summary>
    /// Only ContainerError counts as invalid; any other exception from ImageName.Check propagates.
    /// </summary>
    public static bool IsReference(string reference)
    {
        try
        {
            ImageName.Check(reference);
            return true;
        }
        catch (ContainerError)
        {
            return false;
        }
    }


    /// <summary>
    /// Trailing slashes are ignored: "/a/b/" gives "b", "/" and "///" give "/", and "" gives "".
    /// </summary>
    public static string LastPathComponent(string path)
    {
        string trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
        if (trimmed.Length == 0) return path.Length > 0 ? "/" : "";
        int slash = trimmed.LastIndexOf('/');
        return slash >= 0 && trimmed != "/" ? trimmed.Substring(slash + 1) : trimmed;
    }


    /// <summary>
    /// Parent path with trailing slashes ignored: "/a/b" gives "/a", "/a" gives "/", "a" gives "",
    /// and "a//b" gives "a".
    /// </summary>
    public static string DeletingLastPathComponent(string path)
    {
        string trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
        int slash = trimmed.LastIndexOf('/');
        if (slash < 0) return "";
        if (slash == 0) return "/";
        string result = trimmed.Substring(0, slash).TrimEnd('/');
        return string.IsNullOrEmpty(result) ? "/" : result;
    }


    /// <summary>
    /// Falls back to copying when the hard link can't be made; the copy throws if link already
    /// exists.
    /// </summary>
    public static void Link(string existing, string link)
    {
        if (!CreateHardLink(link, existing, nint.Zero)) File.Copy(existing, link);
    }


    /// <summary>
    /// Returns a copy with object keys in ordinal order at every depth; leaves are deep-cloned, so
    /// the result can be attached elsewhere without detaching nodes from value.
    /// </summary>
    public static JsonNode Sorted(JsonNode value)
    {
        JsonNode result;
        if (value is JsonObject obj)
            result = new JsonObject(obj
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => KeyValuePair.Create(pair.Key, Sorted(pair.Value))));
        else if (value is JsonArray arr)
            result = new JsonArray(arr.Select(Sorted).ToArray());
        else result = value?.DeepClone();
        return result;
    }


    /// <summary>
    /// Returns the text of regular file name in a tar archive, or null when it is absent, empty or
    /// unreadable.
    /// </summary>
    public static string Member(string context, string name)
    {
        try
        {
            using FileStream stream = new FileStream(context, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            // Bytes 31 and 139 are the gzip magic number; the stream is then rewound so either
            // reader starts at offset zero.
            bool gzipped = stream.ReadByte() == 31 && stream.ReadByte() == 139;
            stream.Position = 0;
            using Stream tar = gzipped
                ? new GZipStream(stream, CompressionMode.Decompress, true)
                : (Stream)stream;
            using var reader = new TarReader(tar, true);

            string fallback = null;
            while (true)
            {
                TarEntry entry = reader.GetNextEntry();
                if (entry == null) break;
                if ((entry.EntryType == TarEntryType.V7RegularFile ||
                     entry.EntryType == TarEntryType.RegularFile ||
                     entry.EntryType == TarEntryType.ContiguousFile) && entry.DataStream != null)
                {
                    // An exact name match returns at once; the first non-empty "./"-prefixed match
                    // is kept as a fallback while scanning continues for an exact one.
                    bool exact = entry.Name == name;
                    if (!exact && fallback != null) continue;
                    if (!exact && entry.Name != "./" + name) continue;
                    using var output = new MemoryStream();
                    entry.DataStream.CopyTo(output);
                    // Empty members are skipped, so an empty entry never hides a later non-empty
                    // one.
                    if (output.Length == 0) continue;
                    string text = Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
                    if (exact) return text;
                    fallback = text;
                }
            }

            return fallback;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }
}
