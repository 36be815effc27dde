namespace DrataFen.Source.Windows.Machine;

/// <summary>A folder of the PC a VM sees, under a name of its own, as <c>Machine.json</c>'s <c>SharedFolders</c> keeps it.</summary>
internal sealed record SharedFolder
{
	public SharedFolder(string name, string path, bool readOnly) => (Name, Path, ReadOnly) = (name, path, readOnly);

	/// <summary>The name the VM sees the folder by.</summary>
	public string Name { get; init; }

	/// <summary>The folder's full path on the PC.</summary>
	public string Path { get; init; }

	/// <summary>Whether the VM may only read it.</summary>
	public bool ReadOnly { get; init; }
}
