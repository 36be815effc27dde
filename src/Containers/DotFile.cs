namespace DrataFen.Source.Containers;

/// <summary>Reads and writes a settings file DrataFen persists between runs.</summary>
internal static class DotFile {
    /// <summary>Reads the file at the specified path, following a symlink to the file it points to.</summary>
    /// <param name="limit">The largest size in bytes the file may have.</param>
    /// <returns>The file's bytes on success, or <c>null</c> when the file is missing.</returns>
    /// <exception cref="DotFile.Problem.Unreadable"><paramref name="file"/> is a folder, is larger than <paramref name="limit"/>, or can't be read.</exception>
    public static byte[]? Read(string file, long limit = 67108864L) {
        try {
            FileInfo chasing = new(file);
            // returnFinalTarget follows a chain of links to its end. If nothing resolves, the link
            // itself is inspected.
            FileSystemInfo target = chasing.LinkTarget is null
                ? chasing
                : chasing.ResolveLinkTarget(returnFinalTarget: true) ?? chasing;

            // A FileInfo for a folder reports Exists as false, so without this check a folder
            // would be treated as a missing file and return null.
            if (Directory.Exists(target.FullName))
                throw NotASettingsFile(file);
            // Refresh makes Exists and Length reflect the disk now, not when the object was first
            // built.
            target.Refresh();
            if (!target.Exists)
                return null;
            // The default limit is 64 MiB (64 × 1024 × 1024 = 67108864 bytes). A file exactly at
            // the limit is still accepted.
            if (target is FileInfo info && info.Length > limit)
                throw NotASettingsFile(file);
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            // The Problem thrown above is neither IOException nor UnauthorizedAccessException, so
            // it passes through this filter unwrapped.
            throw Unreadable(file, error);
        }

        try {
            return File.ReadAllBytes(file);
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            throw Unreadable(file, error);
        }
    }

    private static Problem NotASettingsFile(string file)
        => new Problem.Unreadable(DisplayPath(file), "it isn't a settings file.");

    /// <summary>Writes <paramref name="data"/> at the specified path, replacing a symlink's target instead of the link.</summary>
    /// <exception cref="DotFile.Problem.Unwritable">
    /// <paramref name="file"/>'s folder can't be created, or the file can't be written.
    /// </exception>
    public static void Write(byte[] data, string file) {
        string target;
        try {
            FileInfo chasing = new(file);
            // Writing to the resolved path replaces the file the link points at and leaves the
            // link in place.
            target = chasing.LinkTarget is null
                ? chasing.FullName
                : chasing.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? chasing.FullName;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            throw Unwritable(file, error);
        }

        string? folder = Path.GetDirectoryName(target);
        // GetDirectoryName returns null for a root path, which has no folder to stage in.
        if (folder is null)
            throw new Problem.Unwritable(DisplayPath(file), "it has no folder.");
        MakeFolder(folder, file);

        // The staged copy sits in the target's own folder so the replace or move stays on one
        // volume. The dot prefix hides it on Unix-like systems, the GUID keeps concurrent writers
        // apart, and CreateNew fails rather than reusing an existing file.
        string staged = Path.Combine(folder, $".{Path.GetFileName(target)}.dratafen-{Guid.NewGuid():N}");
        try {
            using (FileStream stream = new(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(data);

            // File.Replace needs an existing destination, so a first write moves the staged copy
            // into place instead.
            if (File.Exists(target))
                File.Replace(staged, target, null, ignoreMetadataErrors: true);
            else
                File.Move(staged, target, overwrite: true);
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            // Cleanup failures are swallowed so the caller sees the error that stopped the write,
            // not the one from tidying up.
            try {
                File.Delete(staged);
            } catch (Exception tidying) when (tidying is IOException or UnauthorizedAccessException) {
                // The staged file is just an unused copy of the data.
            }
            throw Unwritable(file, error);
        }
    }

    /// <summary>Creates <paramref name="folder"/> and any folders below it that are missing.</summary>
    /// <param name="file">The settings file <paramref name="folder"/> holds, for the error messages.</param>
    /// <exception cref="DotFile.Problem.Unwritable">
    /// <paramref name="folder"/> is a file, is empty, or can't be created.
    /// </exception>
    public static void MakeFolder(string folder, string file) {
        try {
            // This does nothing when the folder already exists and throws IOException when a file
            // has that name.
            Directory.CreateDirectory(folder);
        } catch (Exception error)
            when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            throw Unwritable(file, error);
        }
    }

    /// <returns>The error reading <paramref name="file"/> throws.</returns>
    public static Problem Unreadable(string file, Exception error)
        => new Problem.Unreadable(DisplayPath(file), error.Message);

    /// <returns>The error writing <paramref name="file"/> throws.</returns>
    public static Problem Unwritable(string file, Exception error)
        => new Problem.Unwritable(DisplayPath(file), error.Message);

    /// <returns>The path shown to the user, before any symlinks are followed.</returns>
    public static string DisplayPath(string file)
        => file;

    /// <summary>Something that stopped a settings file from being read or written, with what to do about it.</summary>
    public abstract class Problem : Exception {
        /// <param name="message">The problem, with what to do about it.</param>
        protected Problem(string message) : base(message) { }

        /// <summary>Stopped DrataFen reading a settings file.</summary>
        public sealed class Unreadable : Problem {
            /// <param name="path">The file or folder that couldn't be read, before any symlinks were followed.</param>
            /// <param name="reason">Why it couldn't be read.</param>
            public Unreadable(string path, string reason)
                : base($"DrataFen can't read {path}: {reason}") { }
        }

        /// <summary>Stopped DrataFen writing a settings file.</summary>
        public sealed class Unwritable : Problem {
            /// <param name="path">The file or folder that couldn't be written, before any symlinks were followed.</param>
            /// <param name="reason">Why it couldn't be written.</param>
            public Unwritable(string path, string reason)
                : base($"DrataFen can't write {path}: {reason}") { }
        }
    }
}
