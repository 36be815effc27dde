/*
 * Flattens a Docker inspect result and an optional list summary into one init-only record covering
 * a container's identity, state, command, environment, ports, mounts, networks, restart settings
 * and labels. The constructor fills missing source values with defaults such as empty strings,
 * empty lists, false or zero. IsMine compares a session label against ContainerActions.Session.
 */
using System.Text.Json;
using System.Globalization;

namespace DrataFen.Source.Containers;

internal sealed record ContainerDetails
{
	public ContainerDetails(DockerContainerDetails details, DockerContainerSummary summary)
	{
		var config = details.Config;
		Id = details.Id ?? "";
		Name = details.DisplayName;
		// The configured image name wins over the summary's; ImageID comes from the inspect
		// result's own image field instead.
		Image = config?.Image ?? summary?.Image ?? "";
		ImageID = details.Image ?? "";
		Created = details.CreatedDate;
		// A missing status is treated as "created".
		var statusName = details.State?.Status ?? "created";
		State = new(
			Status: statusName,
			Running: details.State?.Running == true,
			ExitCode: statusName is "exited" or "dead" ? details.State?.ExitCode : null,
			Error: details.State?.Error is { Length: > 0 } error ? error : null,
			StartedAt: details.State?.StartedDate,
			FinishedAt: details.State?.FinishedDate,
			Health: details.State?.Health?.Status
		);
		Command = config?.Cmd ?? [];
		Entrypoint = config?.Entrypoint ?? [];
		WorkingDir = config?.WorkingDir ?? "";
		User = config?.User ?? "";
		Environment = config?.Env ?? [];

		var variableNames = new List<string>();
		// Splitting with a limit of 2 keeps just the text before the first '=', so "A=b=c" gives
		// "A", and an entry with no '=' is kept whole.
		variableNames.AddRange(Environment.Select(entry => entry.Split('=', 2)[0]));
		EnvironmentNames = variableNames.AsReadOnly();

		// Port links need the summary, so Ports is empty when it is null.
		Ports = summary is null ? [] : DockerPorts.Links(summary, details);
		ExposedPorts = config?.ExposedPortNames ?? [];
		Mounts = details.Mounts ?? [];
		// Maps each network name to its IP address, using an empty string when none is set.
		Networks = (details.NetworkSettings?.Networks ?? new Dictionary<string, DockerContainerSummary.Network>()).ToDictionary(pair => pair.Key, pair => pair.Value.IpAddress ?? "");

		RestartCount = details.RestartCount ?? 0;
		var restartPolicy = details.HostConfig?.RestartPolicy;
		var maximumRetries = restartPolicy?.MaximumRetryCount ?? 0;
		// An empty or missing policy name becomes "no". Retries are appended only for on-failure
		// with a positive count, so on-failure with 3 gives "on-failure:3" and with 0 gives
		// "on-failure".
		RestartPolicy = (restartPolicy?.Name is { Length: > 0 } restartName ? restartName : "no")
			+ (restartPolicy?.Name == "on-failure" && maximumRetries > 0 ? ":" + maximumRetries.ToString(CultureInfo.InvariantCulture) : "");
		AutoRemove = details.HostConfig?.AutoRemove == true;
		Tty = config?.Tty == true;
		Labels = config?.Labels ?? new Dictionary<string, string>();
		// Null when the label is absent.
		MadeBy = Labels.GetValueOrDefault("com.melsavel.dratafen.made-by");
	}

	public string? Id { get; init; }
	public string? Name { get; init; }
	public string? Image { get; init; }
	public string? ImageID { get; init; }
	public DateTime? Created { get; init; }
	public StateInfo? State { get; init; }
	public IReadOnlyList<string>? Command { get; init; }
	public IReadOnlyList<string>? Entrypoint { get; init; }
	public string? WorkingDir { get; init; }
	public string? User { get; init; }
	public IReadOnlyList<string>? EnvironmentNames { get; init; }
	public IReadOnlyList<string>? Environment { get; init; }
	public IReadOnlyList<DockerPorts.PortLink>? Ports { get; init; }
	public IReadOnlyList<string>? ExposedPorts { get; init; }
	public IReadOnlyList<DockerContainerSummary.Mount>? Mounts { get; init; }
	public IReadOnlyDictionary<string, string>? Networks { get; init; }
	public int RestartCount { get; init; }
	public string? RestartPolicy { get; init; }
	public bool AutoRemove { get; init; }
	public bool Tty { get; init; }
	public IReadOnlyDictionary<string, string>? Labels { get; init; }
	public string? MadeBy { get; init; }

	/// <summary>
	/// True when the made-by-session label equals the current ContainerActions.Session value.
	/// </summary>
	public bool IsMine => Labels?.GetValueOrDefault("com.melsavel.dratafen.made-by-session") == ContainerActions.Session;

	public sealed record StateInfo(
		string? Status,
		bool Running,
		int? ExitCode,
		string? Error,
		DateTime? StartedAt,
		DateTime? FinishedAt,
		string? Health
	);
}
