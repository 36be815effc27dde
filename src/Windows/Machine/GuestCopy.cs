using System.IO;

namespace DrataFen.Source.Windows.Machine;

/// <summary>
/// Copies a file or folder into or out of a VM, any size, as <c>cp</c> does: the folder on this
/// PC's side is shared with the VM for the copy meanwhile (a copy share, read only for a copy in),
/// and the guest's own command copies between the share and the path in the VM.
/// </summary>
internal static class GuestCopy
{
	/// <summary>Runs a command in the VM: its exit code, output and errors.</summary>
	public delegate Task<(int? Status, string Output, string Errors)> Runner(string command, string[] arguments, bool administrator, int timeoutSeconds);

	/// <summary>An hour, for copies of any size.</summary>
	private const int Timeout = 3600;

	/// <summary>
	/// Copies <paramref name="from"/>, a file or folder of this PC, to <paramref name="to"/> in the
	/// VM: into it when it's a folder there, else as it; what's in the folder for a from ending in
	/// <c>\.</c>. Answers where the copy is in the VM.
	/// </summary>
	public static async Task<string> In(string machineFolder, bool linux, Runner run, string from, string to, bool administrator)
	{
		var (path, contents) = Parts(from);
		if (!Path.IsPathFullyQualified(path)) throw new IOException($"{from} isn't a full path on this PC.");
		var folder = Directory.Exists(path);
		if (!folder && !File.Exists(path)) throw new IOException($"{from} isn't on this PC.");
		if (contents && !folder) throw new IOException($"{path} is a file, not a folder whose contents are copied.");
		// A folder is shared itself, a file with the folder it's in.
		var name = MachineOptions.AddCopyShare(machineFolder, folder ? path : Path.GetDirectoryName(path)!, true);
		try
		{
			var inner = folder ? "" : Path.GetFileName(path);
			var result = await run.Invoke(linux ? "/bin/sh" : "powershell.exe",
				linux ? ["-c", LinuxIn, "sh", name, inner, Leaf(path), contents ? "1" : "0", to]
					: ["-NoProfile", "-NonInteractive", "-Command", Find(name) + WindowsIn(inner, Leaf(path), contents, to)],
				administrator, Timeout);
			return Checked(result).Output.Trim().Split('\n')[^1].Trim();
		}
		finally { MachineOptions.RemoveCopyShare(machineFolder, name); }
	}

	/// <summary>
	/// Copies <paramref name="path"/>, a file or folder of the VM, to <paramref name="to"/> on this
	/// PC: into it when it's a folder here, else as it; what's in the folder for a path ending in
	/// <c>\.</c> or <c>/.</c>. Answers where the copy is on this PC.
	/// </summary>
	public static async Task<string> Out(string machineFolder, bool linux, Runner run, string path, string to, bool administrator)
	{
		var (source, contents) = Parts(path);
		if (!Path.IsPathFullyQualified(to)) throw new IOException($"{to} isn't a full path on this PC.");
		// What's shared, writable, is the folder the copy lands in; inner is the copy's name there.
		string shared, inner, landed;
		if (contents)
		{
			Directory.CreateDirectory(to);
			(shared, inner, landed) = (to, "", to);
		}
		else if (Directory.Exists(to)) (shared, inner, landed) = (to, Leaf(source), Path.Combine(to, Leaf(source)));
		else
		{
			var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(to));
			if (parent is null || !Directory.Exists(parent)) throw new IOException($"{parent ?? to} isn't a folder on this PC.");
			(shared, inner, landed) = (parent, Path.GetFileName(Path.TrimEndingDirectorySeparator(to)), to);
		}
		var name = MachineOptions.AddCopyShare(machineFolder, shared, false);
		try
		{
			var result = await run.Invoke(linux ? "/bin/sh" : "powershell.exe",
				linux ? ["-c", LinuxOut, "sh", name, inner, source, contents ? "1" : "0"]
					: ["-NoProfile", "-NonInteractive", "-Command", Find(name) + WindowsOut(inner, source, contents)],
				administrator, Timeout);
			Checked(result);
			return landed;
		}
		finally { MachineOptions.RemoveCopyShare(machineFolder, name); }
	}

	/// <summary>A path without a trailing <c>\.</c> or <c>/.</c>, and whether it had one: the folder's contents are copied.</summary>
	private static (string Path, bool Contents) Parts(string path) =>
		path.EndsWith(@"\.", StringComparison.Ordinal) || path.EndsWith("/.", StringComparison.Ordinal) ? (path[..^2], true)
			: path == "." ? (path, true) : (path, false);

	/// <summary>The last part of a path, on either side's separators.</summary>
	private static string Leaf(string path) => path.TrimEnd('\\', '/').Split('\\', '/')[^1];

	/// <summary>The result of a copy that worked; one that didn't throws with what the VM said.</summary>
	private static (int? Status, string Output, string Errors) Checked((int? Status, string Output, string Errors) result) =>
		result.Status == 0 ? result
			: throw new IOException(result.Errors.Trim() is { Length: > 0 } errors ? errors : $"The copy in the VM failed ({result.Status?.ToString() ?? "no exit code"}).");

	/// <summary>A PowerShell string literal: single quotes, with the ones inside doubled.</summary>
	private static string Quoted(string text) =>
		"'" + text.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019").Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";

	/// <summary>PowerShell that finds the copy share on the VM's DrataFen drive as $share, and copies a file or a folder's contents with Put.</summary>
	private static string Find(string name) =>
		"$ErrorActionPreference = 'Stop'; "
		+ "$drive = Get-PSDrive -PSProvider FileSystem | Where-Object { Test-Path -LiteralPath (Join-Path $_.Root " + Quoted(name) + ") } | Select-Object -First 1; "
		+ "if (-not $drive) { throw 'The VM has no DrataFen drive: it needs WinFsp, and DrataFen Tools set it up.' }; "
		+ "$share = Join-Path $drive.Root " + Quoted(name) + "; "
		+ "function Put($from, $to) { if (Test-Path -LiteralPath $from -PathType Container) { New-Item -ItemType Directory -Force -Path $to | Out-Null; "
		+ "Get-ChildItem -LiteralPath $from -Force | Copy-Item -Destination $to -Recurse -Force } else { Copy-Item -LiteralPath $from -Destination $to -Force } }; ";

	private static string WindowsIn(string inner, string leaf, bool contents, string to) =>
		"$from = " + (inner.Length == 0 ? "$share" : "Join-Path $share " + Quoted(inner)) + "; $to = " + Quoted(to) + "; "
		+ (contents ? "" : "if (Test-Path -LiteralPath $to -PathType Container) { $to = Join-Path $to " + Quoted(leaf) + " }; ")
		+ "Put $from $to; $to";

	private static string WindowsOut(string inner, string source, bool contents) =>
		"$from = " + Quoted(source) + "; if (-not (Test-Path -LiteralPath $from)) { throw \"$from isn't in the VM.\" }; "
		+ (contents ? "if (-not (Test-Path -LiteralPath $from -PathType Container)) { throw \"$from is a file, not a folder whose contents are copied.\" }; " : "")
		+ "Put $from " + (inner.Length == 0 ? "$share" : "(Join-Path $share " + Quoted(inner) + ")");

	/// <summary>sh that finds the copy share ($1) among the VM's mounts as $share, and copies a file or a folder's contents with put.</summary>
	private const string LinuxFind =
		"share=; for mount in $(findmnt -rn -o TARGET -t virtiofs,fuse 2>/dev/null); do "
		+ "if [ -e \"$mount/$1\" ]; then share=\"$mount/$1\"; break; fi; done; "
		+ "[ -n \"$share\" ] || { echo \"The VM's shared folders aren't mounted: DrataFen Tools mount them.\" >&2; exit 2; }; "
		+ "put() { if [ -d \"$1\" ]; then mkdir -p \"$2\" && cp -a \"$1/.\" \"$2/\"; else cp -a \"$1\" \"$2\"; fi; }; ";

	/// <summary>$2 the file in the share or empty for the share itself, $3 its name, $4 1 for a folder's contents, $5 where it goes.</summary>
	private const string LinuxIn = LinuxFind
		+ "from=\"$share${2:+/$2}\"; to=\"$5\"; "
		+ "if [ \"$4\" != 1 ] && [ -d \"$to\" ]; then to=\"$to/$3\"; fi; "
		+ "put \"$from\" \"$to\" && printf '%s\\n' \"$to\"";

	/// <summary>$2 the copy's name in the share or empty for the share itself, $3 what's copied, $4 1 for a folder's contents.</summary>
	private const string LinuxOut = LinuxFind
		+ "[ -e \"$3\" ] || { echo \"$3 isn't in the VM.\" >&2; exit 1; }; "
		+ "if [ \"$4\" = 1 ] && [ ! -d \"$3\" ]; then echo \"$3 is a file, not a folder whose contents are copied.\" >&2; exit 1; fi; "
		+ "put \"$3\" \"$share${2:+/$2}\"";
}
