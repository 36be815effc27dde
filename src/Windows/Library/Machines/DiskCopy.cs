namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>Copies a VM's disk, saying how far it is; a cancelled or failed copy leaves no file behind.</summary>
internal static class DiskCopy
{
	public static void Copy(string from, string to, Action<double> progress, CancellationToken cancel)
	{
		using var source = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
		var target = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
		try
		{
			using (target)
			{
				target.SetLength(source.Length);
				var buffer = new byte[1 << 20];
				long copied = 0;
				for (int read; (read = source.Read(buffer)) > 0;)
				{
					cancel.ThrowIfCancellationRequested();
					target.Write(buffer, 0, read);
					copied += read;
					progress((double)copied / source.Length);
				}
			}
		}
		catch
		{
			try { File.Delete(to); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
			throw;
		}
	}
}
