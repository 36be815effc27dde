using System.Globalization;
using System.Text.Json;

namespace DrataFen.Source.Containers;

/// <summary>
/// Where DrataFen's container engine is in its life: off, on, or failing.
/// Strings say which pipe and why, ready to tell a person.
/// </summary>
internal abstract record ContainerEngineState
{
    public sealed record Running(ContainerEngineStatus Status) : ContainerEngineState; // on, proven by the handshake

    public sealed record Off : ContainerEngineState;                                   // toggle off on purpose

    public sealed record Downloading : ContainerEngineState;                           // on, first start, fetching its ~52 MB

    public sealed record Failed(ContainerEngineFailure Failure) : ContainerEngineState; // a start that never answered, kept on disk

    public sealed record NotAnswering : ContainerEngineState;                          // on, with its VM files, and still silent

    public sealed record Unreachable(string Reason) : ContainerEngineState;            // the pipe failed badly

    // A pipe that isn't DrataFen's engine, with nothing answering on it.
    public sealed record NothingListening(string Pipe) : ContainerEngineState;
}

/// <summary>
/// The container engine, discovered or turned away at the door.
/// </summary>
internal static class ContainerEngine
{
    /// <summary>
    /// Asks the pipe first; any status answer means Running. An exception from the call becomes
    /// Unreachable with its message. No answer falls through to the offline reasons.
    /// </summary>
    public static ContainerEngineState State(string pipe = null, ContainerPaths paths = null, Func<bool> isTurnedOn = null)
    {
        paths ??= ContainerPaths.Current;
        pipe ??= paths.PipeName;

        try
        {
            if (ContainerEngineClient.Status(pipe, 2.0) is { } status)
            {
                return new ContainerEngineState.Running(status);
            }
        }
        catch (Exception ex)
        {
            return new ContainerEngineState.Unreachable(ex.Message);
        }

        return NotListening(pipe, paths, isTurnedOn);
    }

    // Offline reasons, for when there's no pipe to ask.
    public static ContainerEngineState NotListening(string pipe = null, ContainerPaths paths = null, Func<bool> isTurnedOn = null)
    {
        paths ??= ContainerPaths.Current;
        pipe ??= paths.PipeName;

        // Checked before the toggle, so a pipe that isn't DrataFen's never reports Off, Failed or
        // Downloading.
        if (!IsLibraryEngine(pipe, paths))
        {
            return new ContainerEngineState.NothingListening(pipe);
        }

        // A supplied isTurnedOn takes the place of the value stored in paths.
        if (!(isTurnedOn?.Invoke() ?? paths.IsTurnedOn))
        {
            return new ContainerEngineState.Off();
        }

        try
        {
            // The failure record is checked before the VM files, so a recorded failed start wins
            // over Downloading. A missing or null record falls through.
            if (File.Exists(paths.EngineFailure) && JsonSerializer.Deserialize<ContainerEngineFailure>(File.ReadAllBytes(paths.EngineFailure)) is { } failure)
            {
                return new ContainerEngineState.Failed(failure);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // A record we can't read is treated as none.
        }

        // Turned on but with no VM files yet is read as a first start still fetching.
        if (!ContainerPaths.HasVmFiles(paths.Vm))
        {
            return new ContainerEngineState.Downloading();
        }

        return new ContainerEngineState.NotAnswering();
    }

    public static bool IsLibraryEngine(string pipe, ContainerPaths paths)
    {
        // Only the normalized pipe name is compared, ignoring case.
        return string.Equals(DockerConnection.PipeName(pipe), paths.PipeName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsTurnedOn() => ContainerPaths.Current.IsTurnedOn;

    // ~52 MB, rounded to whole megabytes for first-run progress text.
    public static string DownloadSize
    {
        get
        {
            // 52,993,998 / 1,000,000 = 52.99, which rounds to 53 MB. Max keeps the text at least 1
            // MB.
            var megabytes = Math.Max(1L, (long)Math.Round(ContainerFiles.VmBytes / 1_000_000.0, MidpointRounding.AwayFromZero));
            return megabytes.ToString(CultureInfo.InvariantCulture) + " MB";
        }
    }
}
