using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

sealed partial class GuestTools
{

    /// <summary>Hyper-V sockets' address family, which .NET doesn't name, and their raw protocol.</summary>
    private const AddressFamily HyperV = (AddressFamily)34;
    /// <summary>
    /// Hyper-V sockets take protocol number 1, which .NET only names as ICMP.
    /// </summary>
    private const ProtocolType Raw = ProtocolType.Icmp;

    /// <summary>The cap on a line's length, a command's output, and a copied file's chunk, all well past anything honest.</summary>
    private const int LineLimit = 64 * 1024 * 1024;
    /// <summary>
    /// Each command's standard output and error is capped at 1 MiB apiece; anything past that marks
    /// the result truncated.
    /// </summary>
    private const int OutputLimit = 1024 * 1024;
    /// <summary>
    /// Each put-data line carries up to 1 MiB, which is about 1.4 MiB once in Base64, well under
    /// LineLimit.
    /// </summary>
    private const int ChunkBytes = 1024 * 1024;

    /// <summary>A command's result, exactly what DrataFen Tools printed; empty output for a command that printed nothing.</summary>
    internal sealed record CommandResult(
        int? ExitCode, string Output, string Errors, string? Error, bool TimedOut, bool Truncated,
        string? User, bool Elevated);

    /// <summary>What the VM's screen looked like, as a JPEG and how big it was in pixels; Width and Height are the screenshot, ScreenWidth and ScreenHeight the screen's own logical size they were scaled down from.</summary>
    internal sealed record ScreenImage(byte[] Jpeg, int Width, int Height, int ScreenWidth, int ScreenHeight);

    /// <summary>What's being dragged in the VM, by the items' own paths and whether each is a folder.</summary>
    internal sealed record DragOffer(string Id, long Bytes, IReadOnlyList<(string Path, bool IsFolder)> Items);

    /// <summary>A copy out of the VM on offer: its id, the items' number, and the bytes they add up to.</summary>
    internal readonly record struct FileOffer(string Id, int Items, long Bytes);

    /// <summary>A file or folder about to be copied: its full path on the host, its path in the copy, its size and last write as Unix seconds.</summary>
    private sealed record Entry(string Full, string Path, bool IsFolder, long Size, long Modified);

    /// <summary>A screen tree's answer, collected from the parts it arrives in.</summary>
    private sealed class TreeParts
    {
        /// <summary>
        /// The answer completes once every part is in, or with null when the agent was busy with
        /// another tree.
        /// </summary>
        public TreeParts(TaskCompletionSource<JsonObject> answer) => Answer = answer;
        public TaskCompletionSource<JsonObject> Answer { get; }

        /// <summary>Each part by its number, kept until the last one arrives.</summary>
        public readonly Dictionary<int, string> Parts = [];
    }
}
