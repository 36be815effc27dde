using System.Collections.Generic;

namespace DrataFen.Source.Containers;

sealed partial class DockerContainer {
	/// <summary>
	/// Each case maps to a raw state name in RawValue; any value added here falls through to "dead"
	/// unless RawValue gets its own arm.
	/// </summary>
	public enum State {
		Created,
		Running,
		Paused,
		Restarting,
		Removing,
		Exited,
		Dead
	}

	/// <summary>
	/// How this container sits in the network namespaces
	/// </summary>
	public sealed record NetworkSetup(NetworkSetup.NamespaceMode Mode, string Run, List<Endpoint> Endpoints, bool UsesDNS) {
		/// <summary>
		/// How this container sits in the network namespaces.
		/// </summary>
		public abstract record NamespaceMode {
			/// <summary>
			/// Needs a namespace of its own. Fresh.
			/// </summary>
			public sealed record Own : NamespaceMode;

			/// <summary>
			/// Needs the host namespace. Nothing fresh.
			/// </summary>
			public sealed record Host : NamespaceMode;

			/// <summary>
			/// Shares another containers namespace. Nothing fresh.
			/// </summary>
			public sealed record Joined(DockerContainer Owner) : NamespaceMode;
		}
	}
	
	/// <summary>
	/// Source already includes Subpath when one is set, so Base strips it back off.
	/// </summary>
	public sealed record Mount {
		public required string Kind { get; init; }
		public required string Source { get; init; }
		public required string Target { get; init; }
		public bool ReadOnly { get; init; }
		public string Name { get; init; }
		/// <summary>
		/// Starts empty rather than null, so callers can enumerate Options without a check.
		/// </summary>
		public List<string> Options { get; init; } = new();
		public string Given { get; init; }
		public string Subpath { get; init; }
		
		/// <summary>
		/// The source without its subpath.
		/// </summary>
		public string Base => Subpath switch {
			null => this.Source,
			var path when this.Source.Length > path.Length => this.Source[..^(path.Length + 1)],
			_ => this.Source
		};
	}

	/// <summary>
	/// A --link resolved to its target container and address.
	/// </summary>
	public sealed partial record LegacyLink;
}

/// <summary>
/// The raw State string of a <see cref="DockerContainer.State"/>
/// </summary>
static class DockerContainerStateNames {
	/// <summary>
	/// The switch has no Dead arm; Dead and any value outside the listed ones both give "dead".
	/// </summary>
	public static string RawValue(this DockerContainer.State state) {
		return state switch {
			DockerContainer.State.Created => ("created"),
			DockerContainer.State.Running => ("running"),
			DockerContainer.State.Paused => ("paused"),
			DockerContainer.State.Restarting => ("restarting"),
			DockerContainer.State.Removing => ("removing"),
			DockerContainer.State.Exited => ("exited"),
			
			_ => ("dead")
		};
	}
}
