using System.IO;

namespace DrataFen.Source.Containers;

internal sealed partial class ContainerJobs {
	internal sealed partial class Spool {
		/// <summary>How many bytes of a stream there are to read.</summary>
		public int Size(bool stderr) {
			lock (gate) return sizes[stderr ? 1 : 0];
		}

		/// <summary>Adds output to its stream's file, making the job's folder the first time; past <see cref="Limit"/>, the rest of that stream is dropped.</summary>
		public void Append(byte[] data, bool stderr) {
			lock (gate) {
				if (removed || data.Length == 0) return;
				var lane = stderr ? 1 : 0;
				var count = full[lane] ? 0 : Math.Min(Limit - sizes[lane], data.Length);
				if (count < data.Length) {
					full[lane] = true;
					dropped = true;
				}
				if (count <= 0) return;
				try {
					if (!made) {
						Directory.CreateDirectory(Folder);
						made = true;
						// The process's exit removes every spool it made.
						lock (Spools) Spools.Add(this);
					}
					files[lane] ??= File.OpenHandle(Path.Combine(Folder, stderr ? "stderr" : "stdout"), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
					RandomAccess.Write(files[lane]!, data.AsSpan(0, count), sizes[lane]);
					sizes[lane] += count;
				} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
					// Output that can't be kept is lost, and the answer says some is missing.
					dropped = true;
				}
			}
		}
	}
}
