namespace DrataFen.Source.Containers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

sealed partial class DockerContainer
{
	// The address a host reaches this container's published ports on, or null when there is none.
	// Where a container shares another's network stack, the port target is that container's own
	// (recursively); `host` is 127.0.0.1.
	public string PortTarget()
	{
		string networkMode = this.NetworkMode ?? "";
		if (networkMode == "host")
		{
			return "127.0.0.1";
		}
		if (networkMode.StartsWith("container:", StringComparison.Ordinal))
		{
			DockerContainer owner = this.NetworkOwner();
			// A container whose network owner resolves to itself publishes nothing, which stops
			// the recursion from looping.
			return ReferenceEquals(owner, this) ? null : owner.PortTarget();
		}
		List<Endpoint> endpoints;
		// Endpoints is read under Condition and the engine's Lock is taken afterwards, never both
		// at once here.
		lock (this.Condition)
		{
			endpoints = this.Endpoints;
		}
		Endpoint gateway = Endpoint.GatewayOf(endpoints);
		if (gateway != null)
		{
			return gateway.Address.ToString();
		}
		// Otherwise the first attachment, unless it's on a LAN driver; a container with no
		// attachment publishes on nothing.
		if (endpoints.Count == 0)
		{
			return null;
		}
		string driver;
		lock (this.Engine.Lock)
		{
			driver = this.Engine.NetworkByID(endpoints[0].NetworkID)?.Driver;
		}
		// A first attachment on macvlan or ipvlan yields null since its address isn't reached from
		// the host; an unknown network has a null driver and counts as not LAN.
		return IsLAN(driver) ? null : endpoints[0].Address.ToString();
	}

	public static bool IsLAN(string driver) => driver == "macvlan" || driver == "ipvlan";

	// True when the container is on networks and every one of them is a LAN (macvlan/ipvlan) one.
	bool PublishesNothing
	{
		get
		{
			string networkMode = this.NetworkMode ?? "";
			if (networkMode == "host" || networkMode == "none" || networkMode.StartsWith("container:", StringComparison.Ordinal))
			{
				return false;
			}
			List<string> networkNames;
			lock (this.Condition)
			{
				networkNames = this.Networks.Keys.ToList();
			}
			// With no networks at all this reports false, not true.
			if (networkNames.Count == 0)
			{
				return false;
			}
			lock (this.Engine.Lock)
			{
				return networkNames.All(name => IsLAN(this.Engine.FindNetwork(name)?.Driver));
			}
		}
	}

	// The container's mounts in apply order -- binds, then mount entries, then tmpfs, then
	// volumes-from, then declared volumes nothing else mounts. Derived fresh each time; the
	// anonymous-volume names live in the host config so they stay stable.
	//
	// Sources are in the container VM's namespace, except image-backed ones, whose path is
	// the image's rootfs.
	public List<Mount> Mounts(bool volumesFrom = true)
	{
		var mounts = new List<Mount>();
		// Targets are claimed first come first served, so the apply order decides which source
		// wins when two entries name the same target.
		var targets = new HashSet<string>();
		void Append(Mount mount)
		{
			if (!targets.Add(mount.Target))
			{
				return;  // A mount already owns this target.
			}
			mounts.Add(mount);
		}
		string VolumePath(string name) => $"/data/volumes/{name}/_data";

		JsonObject host = this.HostConfig;
		foreach (string bind in Texts(host["Binds"]) ?? new List<string>())
		{
			var parts = ParseBind(bind);
			if (parts != null)
			{
				var (source, target, options) = parts.Value;
				// Only an exact "ro" among comma-separated options makes the bind read-only; "rw"
				// or no options leave it writable.
				bool readOnly = options.Split(',').Contains("ro");
				if (IsBindSource(source))
				{
					// Given keeps the source as written, while Source holds the path in the
					// container VM.
					Append(new Mount { Kind = "bind", Source = BindSource(source), Target = target, ReadOnly = readOnly, Given = source });
				}
				else
				{
					Append(new Mount { Kind = "volume", Source = VolumePath(source), Target = target, ReadOnly = readOnly, Name = source });
				}
			}
		}
		var entries = Objects(host["Mounts"]) ?? new List<JsonObject>();
		for (int index = 0; index < entries.Count; index++)
		{
			JsonObject mount = entries[index];
			string target = Text(mount["Target"]);
			if (target == null)
			{
				continue;
			}
			bool readOnly = Flag(mount["ReadOnly"]);
			string kind = Text(mount["Type"]);
			string name, path, given, subpath;
			switch (kind)
			{
				case "bind":
					Append(new Mount { Kind = "bind", Source = BindSource(Text(mount["Source"]) ?? ""), Target = target, ReadOnly = readOnly, Given = Text(mount["Source"]) });
					break;
				case "volume":
					// The key "mount{index}:{target}" must match the one NameAnonymousVolumes
					// stores; reordering the Mounts entries changes the key and so the volume a
					// source-less mount gets.
					name = NonEmpty(Text(mount["Source"])) ?? AnonymousVolumeName(host, $"mount{index}:{target}");
					string subpathValue = NonEmpty(Text((mount["VolumeOptions"] as JsonObject)?["Subpath"]));
					// The subpath is appended verbatim under the volume's _data folder.
					path = VolumePath(name) + (subpathValue == null ? "" : $"/{subpathValue}");
					Append(new Mount { Kind = "volume", Source = path, Target = target, ReadOnly = readOnly, Name = name, Subpath = subpathValue });
					break;
				case "image":
					given = Text(mount["Source"]);
					if (given == null)
					{
						continue;
					}
					DockerImage image = this.Engine.Images.Lookup(given);
					if (image == null)
					{
						// An image mount always gets ReadOnly true whatever the entry says.
						continue;  // Image never loaded or was deleted: no rootfs to mount.
					}
					var imageOptions = mount["ImageOptions"] as JsonObject;
					subpath = NonEmpty(Text(imageOptions is not null ? imageOptions["Subpath"] : null));
					path = $"/data/images/{image.Key}/rootfs" + (subpath == null ? "" : $"/{subpath}");
					Append(new Mount { Kind = "image", Source = path, Target = target, ReadOnly = true, Given = given, Subpath = subpath });
					break;
				case "tmpfs":
					var tmpfsOptions = mount["TmpfsOptions"] as JsonObject;
					JsonNode sizeNode = tmpfsOptions is not null ? tmpfsOptions["SizeBytes"] : null;
					// A SizeBytes that is missing or not an integer leaves the tmpfs unbounded.
					var options = new List<string> { "nosuid", "nodev", "mode=1777" };
					var size = Integer(sizeNode);
					if (size != null)
					{
						options.Add($"size={size.Value}");
					}
					Append(new Mount { Kind = "tmpfs", Source = "tmpfs", Target = target, ReadOnly = readOnly, Options = options });
					break;
				default:
					continue;  // Not supported -- ignore!
			}
		}
		foreach (var (destination, raw) in TextMap(host["Tmpfs"]) ?? new Dictionary<string, string>())
		{
			// "rw" is dropped from the option list since the mount is writable by default; the
			// remaining options follow the fixed ones in their given order.
			Append(new Mount { Kind = "tmpfs", Source = "tmpfs", Target = destination, Options = new List<string> { "nosuid", "nodev", "tmpcopyup" }.Concat(
				raw.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(option => option != "rw")
			).ToList() });
		}
		var volumeFrom = volumesFrom ? (Texts(host["VolumesFrom"]) ?? new List<string>()) : new List<string>();
		foreach (string raw in volumeFrom)
		{
			string[] volumeFromParts = raw.Split(':', StringSplitOptions.RemoveEmptyEntries);
			if (volumeFromParts.Length == 0)
			{
				continue;
			}
			DockerContainer source = this.Engine.FindContainer(volumeFromParts[0]);
			if (source == null || ReferenceEquals(source, this))
			{
				continue;
			}
			// ro applies per use; volumes-from doesn't chain transitively.
			bool readOnly = volumeFromParts.Length > 1 && volumeFromParts[1] == "ro";
			// A source's tmpfs and image mounts are skipped; its binds and volumes carry over,
			// made read-only when either this use asks for ro or the source mount already was.
			foreach (Mount mount in from mount in source.Mounts(volumesFrom: false)
									where mount.Kind == "volume" || mount.Kind == "bind"
									select mount with { ReadOnly = readOnly || mount.ReadOnly })
			{
				Append(mount);
			}
		}
		// Declared volumes (the container's and the image's) that nothing else mounts get anonymous volumes.
		foreach (string target in (Keys(this.config["Volumes"]) ?? new List<string>()).Concat(Keys(this.Engine.Images.Lookup(this.ImageID)?.Config["Volumes"]) ?? new List<string>()).Order(StringComparer.Ordinal).ToList())
		{
			if (targets.Contains(target))
			{
				continue;
			}
			string name = AnonymousVolumeName(host, target);
			Append(new Mount { Kind = "volume", Source = VolumePath(name), Target = target, Name = name });
		}
		return mounts;
	}

	// Splits a "SRC:TARGET[:OPTIONS]" bind into its parts, or null if it isn't one.
	public static (string SOURCE, string TARGET, string OPTIONS)? ParseBind(string bind)
	{
		Match match = BindPattern.Match(bind);
		if (!match.Success)
		{
			return null;
		}
		return (match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Success ? match.Groups[3].Value : "");
	}

	// Whether a bind source is a path (rooted, or starting with a drive letter) rather than a volume name.
	public static bool IsBindSource(string source)
	{
		// "C:" or "c:\x" counts as a path; a name such as "data" is treated as a volume.
		return source.StartsWith('/') || source.StartsWith('\\') || source.Length >= 2 && source[1] == ':' && char.IsAsciiLetter(source[0]);
	}

	// The bind source as the container VM sees it: the Docker socket is the engine's socket at its fixed path; a host path in
	// a shared folder maps to its VM path; anything else passes through.
	public static string BindSource(string path)
	{
		if (DockerEngine.IsDockerSocket(path))
		{
			return "/run/docker.sock";
		}
		try
		{
			string shared = ContainerFolders.PcPath(path);
			// A path outside any shared folder passes through unchanged; errors from mapping it
			// also leave it unchanged.
			return shared != null ? ContainerFolders.VmPath(shared) : path;
		}
		catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or ContainerError)
		{
			return path;
		}
	}

	// The shared-folder path for a host path, refusing paths that aren't in a shared folder.
	public static string SharedBindSource(string path)
	{
		string shared;
		try
		{
			shared = ContainerFolders.PcPath(path);
		}
		catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
		{
			shared = null;
		}
		// A path that maps but isn't in a shared folder is refused with the same 400 error as one
		// that can't be mapped.
		if (shared != null && ContainerFolders.IsShared(shared))
		{
			return shared;
		}
		throw new ContainerError($"Mounts denied: the path {path} isn't shared with DrataFen's container VM. Containers can use folders in your user folder " +
			$"({string.Join(", ", ContainerFolders.Shared)}): move the files there, or bind a folder there.", 400);
	}

	// The minted name of an anonymous volume, or a fresh id when none was minted for the key. See NameAnonymousVolumes.
	static string AnonymousVolumeName(JsonObject host, string key)
	{
		// With no minted name for the key, each call makes a new id, so Mounts and Uses can
		// disagree between calls until NameAnonymousVolumes has run.
		Dictionary<string, string> available = TextMap(host["DrataFenAnonymousVolumes"]);
		return available?.GetValueOrDefault(key) ?? DockerID.Make();
	}

	// Mints names for the declared volumes no bind or mount entry covers and for source-less volume mounts, and keeps
	// them in the host config so the ids stay stable across restarts.
	public void NameAnonymousVolumes()
	{
		List<string> declared = Keys(this.config["Volumes"]).Concat(Keys(this.Engine.Images.Lookup(this.ImageID)?.Config["Volumes"])).ToList();
		this.ChangeHostConfig(host =>
		{
			Dictionary<string, string> names = TextMap(host["DrataFenAnonymousVolumes"]) ?? new Dictionary<string, string>();
			foreach (string target in declared)
			{
				if (names.ContainsKey(target))
				{
					continue;
				}
				// A declared target that a bind or mount entry already covers gets no name, so no
				// anonymous volume is created for it.
				if (!(Texts(host["Binds"]) ?? new List<string>()).Any(bind => ParseBind(bind)?.TARGET == target)
					&& !(Objects(host["Mounts"]) ?? new List<JsonObject>()).Any(entry => Text(entry["Target"]) == target))
				{
					names[target] = DockerID.Make();
				}
			}
			List<JsonObject> entries = Objects(host["Mounts"]) ?? new List<JsonObject>();
			for (int index = 0; index < entries.Count; index++)
			{
				if (Text(entries[index]["Type"]) != "volume")
				{
					continue;
				}
				if ((Text(entries[index]["Source"]) ?? "").Length > 0)
				{
					continue;
				}
				string key = $"mount{index}:{Text(entries[index]["Target"]) ?? ""}";
				if (!names.ContainsKey(key))
				{
					names[key] = DockerID.Make();
				}
			}
			host["DrataFenAnonymousVolumes"] = JsonMap(names);
		});
	}

	// Registers every volume the container mounts with the engine, with the labels its mount options give and whether it
	// is one of the container's anonymous volumes.
	public void MakeVolumes()
	{
		JsonObject host = this.HostConfig;
		// Names in the anonymous map are the ones reported to the engine as belonging to this
		// container; every other volume is passed as false.
		HashSet<string> anonymous = new((TextMap(host["DrataFenAnonymousVolumes"]) ?? new Dictionary<string, string>()).Values);
		var labels = new Dictionary<string, Dictionary<string, string>>();
		foreach (JsonObject mount in Objects(host["Mounts"]) ?? new List<JsonObject>())
		{
			if (Text(mount["Type"]) != "volume")
			{
				continue;
			}
			string source = Text(mount["Source"]);
			if (source != null)
			{
				Dictionary<string, string> entry = TextMap((mount["VolumeOptions"] as JsonObject)?["Labels"]);
				if (entry != null)
				{
					labels[source] = entry;
				}
			}
		}
		// Volumes reached through volumes-from are registered too, with empty labels unless this
		// container's own mount entries label them.
		foreach (Mount mount in this.Mounts(volumesFrom: true))
		{
			if (mount.Kind == "volume")
			{
				string name = mount.Name;
				if (name != null)
				{
					this.Engine.Volume(name, labels.GetValueOrDefault(name) ?? new Dictionary<string, string>(), anonymous.Contains(name));
				}
			}
		}
	}

	// Whether a container's mounts include the named volume. Derived from Mounts (see there).
	public bool Uses(string volume) => this.Mounts(volumesFrom: true).Any(mount => mount.Name == volume);

	// The effective capability set: all of them when privileged, else Docker's defaults with CapAdd and CapDrop
	// applied ("ALL" in either means every capability).
	public List<string> Capabilities
	{
		get
		{
			// Names are upper-cased and given the CAP_ prefix, so "net_admin" and "CAP_NET_ADMIN"
			// match; "all" becomes "CAP_ALL".
			static string Normal(string name)
			{
				string key = name.ToUpperInvariant();
				return key.StartsWith("CAP_", StringComparison.Ordinal) ? key : "CAP_" + key;
			}
			JsonObject host = this.HostConfig;
			if (Flag(host["Privileged"]))
			{
				return AllCapabilities.ToList();
			}
			var caps = new HashSet<string>(DockerCapabilities);
			List<string> add = (Texts(host["CapAdd"]) ?? new List<string>()).Select(Normal).ToList();
			List<string> drop = (Texts(host["CapDrop"]) ?? new List<string>()).Select(Normal).ToList();
			// CapAdd "ALL" replaces the defaults with every capability, then CapDrop is still
			// applied; CapDrop "ALL" leaves only the capabilities CapAdd names, and empties the set
			// after an added ALL.
			if (add.Contains("CAP_ALL"))
			{
				var all = new HashSet<string>();
				foreach (string cap in AllCapabilities)
				{
					all.Add(cap);
				}
				caps = all;
			}
			else
			{
				caps.UnionWith(add);
			}
			if (drop.Contains("CAP_ALL"))
			{
				caps.Clear();
				if (!add.Contains("CAP_ALL"))
				{
					caps.UnionWith(add);
				}
			}
			else
			{
				caps.ExceptWith(drop);
			}
			return caps.Order(StringComparer.Ordinal).ToList();
		}
	}

	// The entrypoint and command: the container's, with the image's filling in when the container sets no entrypoint;
	// an entrypoint of one empty string means none.
	public (List<string> ENTRYPOINT, List<string> CMD) MergedCommand(DockerImage image)
	{
		List<string> entrypoint = ConfigTexts("Entrypoint");
		List<string> command = ConfigTexts("Cmd");
		// The image's Cmd is taken only when the container sets no entrypoint (null or empty); a
		// container entrypoint of its own drops the image's Cmd unless the container gave one.
		if (entrypoint == null || entrypoint.Count == 0)
		{
			JsonObject imageConfig = image.Config;
			if (command == null || command.Count == 0)
			{
				command = Texts(imageConfig["Cmd"]);
			}
			// An empty, non-null container entrypoint blocks the image's entrypoint; only null
			// inherits it.
			if (entrypoint == null)
			{
				entrypoint = Texts(imageConfig["Entrypoint"]);
			}
		}
		// [""] means no entrypoint, so the command runs on its own; e.g. Entrypoint [""] with Cmd
		// ["sh"] gives ["sh"].
		if (entrypoint != null && entrypoint.Count == 1 && entrypoint[0] == "")
		{
			entrypoint = null;  // Blank string.
		}
		return (entrypoint, command);
	}

	// ENTRYPOINT followed by CMD ("docker run ubuntu hostname" gives ["hostname", ...]
	// whether or not the image set an entrypoint), "--init" in front if asked.
	public List<string> ProcessArguments(DockerImage image)
	{
		var (entrypoint, command) = this.MergedCommand(image);
		List<string> arguments = (entrypoint ?? new List<string>()).Concat(command ?? new List<string>()).ToList();
		if (Flag(this.Host("Init")))
		{
			// docker-init runs first and "--" ends its own options, so the command's arguments
			// reach the command.
			arguments.InsertRange(0, new[] { "/sbin/docker-init", "--" });
		}
		return arguments;
	}

	// The process environment: the given entries, then the image's Env, then the container's, a later entry replacing an
	// earlier one with the same key; PATH and HOSTNAME are added when missing.
	public List<string> Environment(DockerImage image, List<string> process = null)
	{
		var values = new Dictionary<string, string>();
		var keys = new List<string>();
		foreach (string entry in (process ?? new List<string>()).Concat(Texts(image.Config["Env"]) ?? new List<string>()).Concat(Texts(this.config["Env"]) ?? new List<string>()))
		{
			// The key is the text before the first "="; an entry like "=x" yields "x" as its key
			// because empty pieces are removed.
			string key = entry.Split('=', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
			if (!values.ContainsKey(key))
			{
				keys.Add(key);
			}
			// A later duplicate replaces the value but keeps the key's first position, so the
			// order follows first appearance.
			values[key] = entry;
		}
		if (!values.ContainsKey("PATH"))
		{
			// PATH goes first and HOSTNAME second (or first when the list is empty); e.g. keys [A]
			// becomes [PATH, HOSTNAME, A].
			keys.Insert(0, "PATH");
			values["PATH"] = "PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin";
		}
		if (!values.ContainsKey("HOSTNAME"))
		{
			keys.Insert(Math.Min(1, keys.Count), "HOSTNAME");
			values["HOSTNAME"] = $"HOSTNAME={this.Hostname}";
		}
		return keys.Select(key => values[key]).ToList();
	}

	// The link environment, with "TERM=xterm" in front for a TTY.
	public List<string> ProcessEnvironment(List<Endpoint> endpoints)
	{
		// TERM=xterm comes before the link entries.
		return this.isTTY ? new[] { "TERM=xterm" }.Concat(this.LinkEnvironment(endpoints)).ToList() : this.LinkEnvironment(endpoints);
	}

	// The process's preferred working directory -- the container's override, else the image's, else the root.
	public string WorkingDirectory(DockerImage image)
	{
		return NonEmpty(Text(this.config["WorkingDir"])) ?? NonEmpty(Text(image.Config["WorkingDir"])) ?? "/";
	}
}
