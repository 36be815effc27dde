#nullable enable

#pragma warning disable

namespace DrataFen.Source.Containers;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

using Object = System.Object;

/// <remarks>
/// <br /><br />Use <c>docker container exec</c>
/// </remarks>
internal sealed record DockerExecDetails : IEquatable<DockerExecDetails> {
	[JsonPropertyName("ID")]
	public string? Id { get; init; }

	[JsonPropertyName("ContainerID")]
	public string? ContainerID { get; init; }

	[JsonPropertyName("Running")]
	public bool? Running { get; init; }

	[JsonPropertyName("ExitCode")]
	public int? ExitCode { get; init; }

	[JsonPropertyName("Pid")]
	public int? Pid { get; init; }
}

/// <remarks>
/// <br /><br />Use <c>docker container create</c>
/// </remarks>
internal sealed record DockerIDResponse : IEquatable<DockerIDResponse> {
	[JsonPropertyName("Id")]
	public string Id { get; init; } = default!;

	[JsonPropertyName("Warnings")]
	public IReadOnlyList<string?> Warnings { get; init; } = default!;

	/// <inheritdoc />
	public bool Equals(DockerIDResponse? other) => other is not null
		&& Id == other.Id
		&& DockerEquality.Same(Warnings, other.Warnings);

	/// <inheritdoc />
	public override int GetHashCode()
	{
		return HashCode.Combine(Id, Warnings?.Count);
	}
}

/// <remarks>
/// <br /><br />Use <c>docker container wait</c>
/// </remarks>
internal sealed record DockerWaitResponse : IEquatable<DockerWaitResponse> {
	[JsonPropertyName("StatusCode")]
	public int? StatusCode { get; init; }
}

/// <remarks>
/// <br /><br />Use <c>docker image remove</c>
/// </remarks>
internal sealed record DockerImageDeleteItem : IEquatable<DockerImageDeleteItem> {
	[JsonPropertyName("Untagged")]
	public string? Untagged { get; init; }

	[JsonPropertyName("Deleted")]
	public string? Deleted { get; init; }
}

/// <remarks>
/// <br /><br />Docker progress message.
/// <br /><br />Use <c>docker image pull</c>
/// </remarks>
internal sealed record DockerProgressMessage : IEquatable<DockerProgressMessage> {
	/// <summary>status of the current operation</summary>
	[JsonPropertyName("status")]
	public string? Status { get; init; }

	/// <summary>ID of the current operation, if applicable</summary>
	[JsonPropertyName("id")]
	public string? Id { get; init; }

	/// <summary>progress message</summary>
	[JsonPropertyName("progress")]
	public string? Progress { get; init; }

	[JsonPropertyName("progressDetail")]
	public ProgressDetailInfo? ProgressDetail { get; init; }

	/// <summary>error message, if applicable</summary>
	[JsonPropertyName("error")]
	public string? Error { get; init; }

	[JsonPropertyName("errorDetail")]
	public ErrorDetailInfo? ErrorDetail { get; init; }

	[JsonPropertyName("aux")]
	public AuxInfo? Aux { get; init; }

	/// <returns>error message or <see langword="null"/> if no error appeared</returns>
	[JsonIgnore]
	public string? Failure => ErrorDetail?.Message ?? Error;

	/// <returns><see langword="true"/> if the message shows download progress</returns>
	[JsonIgnore]
	public bool IsByteCount => (ProgressDetail?.Total ?? 0) > 0 || (ProgressDetail?.Current ?? 0) > 0;

	public sealed record ProgressDetailInfo : IEquatable<ProgressDetailInfo> {
		[JsonPropertyName("current")]
		public long? Current { get; init; }

		[JsonPropertyName("total")]
		public long? Total { get; init; }
	}

	public sealed record ErrorDetailInfo : IEquatable<ErrorDetailInfo> {
		[JsonPropertyName("message")]
		public string? Message { get; init; }
	}

	public sealed record AuxInfo : IEquatable<AuxInfo> {
		[JsonPropertyName("DrataFenDownloadBytes")]
		public long? DownloadBytes { get; init; }
	}
}

/// <remarks>
/// <br /><br />Response carries no useful content
/// </remarks>
[JsonConverter(typeof(DockerEmpty.Converter))]
internal readonly record struct DockerEmpty : IEquatable<DockerEmpty> {
	public sealed class Converter : JsonConverter<DockerEmpty>
	{
		/// <inheritdoc />
		public override DockerEmpty Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			reader.Skip();
			return default;
		}

		/// <inheritdoc />
		public override void Write(Utf8JsonWriter writer, DockerEmpty value, JsonSerializerOptions options)
		{
			writer.WriteStartObject();
			writer.WriteEndObject();
		}
	}
}
