namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>A VM's disk being compacted is held open for writing until it's done; what moves, copies or
/// replaces the disk waits for that first.</summary>
internal static class DiskCompaction
{
	/// <summary>How long a compaction is waited for before the disk counts as in use.</summary>
	private static readonly TimeSpan Longest = TimeSpan.FromMinutes(10);

	/// <summary>Returns once nothing writes to the disk, or when there's no disk; an IOException when it stays in use.</summary>
	public static void Wait(string folder, string diskName)
	{
		var disk = Path.Combine(folder, diskName);
		var deadline = DateTime.UtcNow + Longest;
		while (true)
		{
			if (!File.Exists(disk)) return;
			// Sharing only reading fails while anyone has the disk open to write.
			try { new FileStream(disk, FileMode.Open, FileAccess.Read, FileShare.Read).Dispose(); return; }
			catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(500); }
		}
	}
}
