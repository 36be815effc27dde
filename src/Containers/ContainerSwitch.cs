using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DrataFen.Source.Service;

namespace DrataFen.Source.Containers;

// every way DrataFen turns the container runtime on or off, or learns how a switch is going. the UI and
// the `containers on|off` command both land in `Set`, so they can't disagree
internal static class ContainerSwitch {
    public const string Argument = "--containers-switch";

    // flips the setting either way. a running instance hears it by receiving the command (1s budget).
    // when no instance answers, the app launches itself in the background with the switch argument.
    // failing to launch is an exception, so the caller sees the switch didn't happen.
    public static async Task Set(bool on) {
        // The setting is saved before any delivery, so a background launch finds the new choice
        // already stored.
        ContainerPaths.Current.SetTurnedOn(on);
        string command = on ? "containers on" : "containers off";
        try {
            // Returning here means a running instance accepted the command; it does the switch,
            // not this call.
            await SingleInstanceApplication.Send(command, 1000);
            return;
        } catch (Exception e) when (e is TimeoutException or IOException) {
            // no instance to hear: this launch performs the switch
        }
        try {
            // Only a launch failure is raised; a launched process that later fails to switch goes
            // unreported here.
            DetachedProcess.Start(ContainerProcess.Executable, $"--background {Argument}", true);
        } catch (System.ComponentModel.Win32Exception e) {
            throw new IOException("DrataFen didn't start, to turn Containers " + (on ? "on" : "off") + ": " + e.Message);
        }
    }

    // settled: the service finished arriving at a running, failed, or disabled-and-off phase
    public static async Task Settled(ContainerService service) {
        // After ten minutes the wait gives up silently, so callers must not assume a settled phase
        // on return.
        DateTime deadline = DateTime.UtcNow + TimeSpan.FromMinutes(10);
        while (DateTime.UtcNow < deadline) {
            // The delay comes before the first refresh, giving the switch time to reach the
            // service.
            await Task.Delay(500);
            await service.Refresh();
            if (service.Phase is ContainerPhase.Running or ContainerPhase.Failed
                || service.Phase is ContainerPhase.Off && !service.IsEnabled) return;
        }
    }

    // the service's last record, but only while a live DrataFen really owns it; a recycled pid or a missing
    // file both read as none. the process name is what's checked, so an unrelated process never counts
    public static ContainerServiceState? State(ContainerPaths paths) {
        try {
            ContainerServiceState? state = JsonSerializer.Deserialize<ContainerServiceState>(File.ReadAllBytes(paths.ServiceState));
            // A pid of zero or less is treated as no owner, so Process lookup never sees it.
            if (state == null || state.Pid <= 0) return null;
            using Process process = Process.GetProcessById(state.Pid);
            // Comparing names against the executable stops a reused pid from another program
            // passing as the service.
            return !process.HasExited && string.Equals(process.ProcessName, Path.GetFileNameWithoutExtension(ContainerProcess.Executable), StringComparison.OrdinalIgnoreCase)
                ? state : null;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception) {
            return null;
        }
    }

    public static void Write(ContainerPaths paths, ContainerServiceState state) {
        try {
            Directory.CreateDirectory(paths.Root);
            // Writing to .tmp then moving over keeps readers from ever seeing half-written JSON.
            File.WriteAllBytes(paths.ServiceState + ".tmp", JsonSerializer.SerializeToUtf8Bytes(state));
            File.Move(paths.ServiceState + ".tmp", paths.ServiceState, true);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {}
    }
}

// the service's live state, rewritten atomically through a temporary file. the window reads the file
// instead of spawning a status subprocess. `Phase` uses the service's raw vocabulary and starts as
// "off"; `Time` gates freshness. `Pid`: the process that owns it
internal sealed record ContainerServiceState {
    public ContainerServiceState() {
        Phase = "off";
    }

    [JsonPropertyName("pid")]
    public int Pid { get; init; }

    [JsonPropertyName("phase")]
    public string Phase { get; init; }

    // download progress: bytes received of total
    [JsonPropertyName("received")]
    public long Received { get; init; }

    [JsonPropertyName("total")]
    public long Total { get; init; }

    // the measured transfer rate
    [JsonPropertyName("bytesPerSecond")]
    public double BytesPerSecond { get; init; }

    // true while the download waits for the network
    [JsonPropertyName("waitsForNetwork")]
    public bool WaitsForNetwork { get; init; }

    // unpack progress
    [JsonPropertyName("unpacked")]
    public double Unpacked { get; init; }

    // the failure class when the service went down
    [JsonPropertyName("failure")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Failure { get; init; }

    [JsonPropertyName("message")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; init; }

    [JsonPropertyName("time")]
    public DateTime Time { get; init; }
}
