using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DrataFen.Source.Service {
    /// <summary>Package enough logs for someone to diagnose a problem they can't see.</summary>
    static class Diagnostics {
        /// <summary>Report a problem; the diagnostics need to be attached (a log file can easily hold something private).</summary>
        public const string NewIssue = "https://issues.dratafen.example/issues/new";
        /// <summary>...or mail them there.</summary>
        public const string Email = "support@dratafen.example";

        /// <summary>Only the end of a log is packed, at most this much; the problem VM's logs go whole.</summary>
        private const int LogEnd = 1 << 20;

        /// <summary>Old diagnostics are kept, no more (they pile up otherwise).</summary>
        private const int Kept = 5;
        /// <summary>Windows keeps the reports of every program that's crashed; only the recent ones matter here.</summary>
        private static readonly TimeSpan ReportAge = TimeSpan.FromDays(30);

        /// <summary>At most this many of each kind (crashes, reports), recent ones.</summary>
        private const int ReportCount = 20;

        /// <summary>Where the diagnostics are put; a folder in the same place as the logs.</summary>
        public static string Folder => Path.Combine(FilePaths.AppData, "Logs", "Diagnostics");

        /// <summary>Where a crash is recorded, outside the automatic log (which doesn't diagnose a crash).</summary>
        private static string Crashes => Path.Combine(FilePaths.AppData, "Logs", "Crashes");

        /// <summary>How someone sends the one file (it has to be attached; copying it is fiddly).</summary>
        public static string HowToSend => "Attach it to a new issue at " + NewIssue + ", or email it to " + Email + " when it shouldn't be public.";

        /// <summary>Record every crash of this process in a file of its own.</summary>
        public static void WatchCrashes(string process, Dispatcher dispatcher) {
            // Runs on whatever thread threw; the process is usually ending, so WriteCrash writes
            // synchronously and swallows its own IO failures.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrash(process, e.ExceptionObject as Exception, "unhandled");
            // Raised late, when the faulted task is collected, so its file can appear well after
            // the failure.
            TaskScheduler.UnobservedTaskException += (_, e) => WriteCrash(process, e.Exception, "unobserved task");
            // Only written, not marked handled, so the window thread's own handling of the
            // exception is unchanged.
            if (dispatcher != null) dispatcher.UnhandledException += (_, e) => WriteCrash(process, e.Exception, "window thread");
        }

        /// <summary>Write a crash's detail to a file of its own.</summary>
        private static void WriteCrash(string process, Exception exception, string kind) {
            // A crash handler must not throw again; a full disk or a locked folder loses this
            // record and nothing more.
            try {
                Directory.CreateDirectory(Crashes);
                var detail = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {process} {typeof(Diagnostics).Assembly.GetName().Version} ({kind}), {RuntimeInformation.OSDescription}\n\n{exception}";
                // Milliseconds in the name keep two crashes in the same second from overwriting
                // each other.
                File.WriteAllText(Path.Combine(Crashes, $"{DateTime.Now:yyyy-MM-dd HH.mm.ss.fff} {process}.txt"), detail);
                // Keep the 50 most recent.
                foreach (var file in new DirectoryInfo(Crashes).GetFiles("*.txt").OrderByDescending(file => file.LastWriteTimeUtc).Skip(50)) file.Delete();
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>All of it, one zip file (one file to attach to a bug report); the name it was given.</summary>
        public static string Make(JsonObject report, string problem, IReadOnlyList<(string Name, Guid Identifier, string Folder)> machines, string problemFolder) {
            // The stamp is to the second, so two packages made within one second share a name and
            // the later replaces the earlier.
            var name = $"DrataFen Diagnostics {DateTime.Now:yyyy-MM-dd 'at' HH.mm.ss}";
            Directory.CreateDirectory(Folder);
            var file = Path.Combine(Folder, name + ".zip");

            // Built in a file of its own; the earlier one can still be sent while this is being made.
            using (var archive = ZipFile.Open(file + ".tmp", ZipArchiveMode.Create)) {
                // Where Windows keeps its error reports.
                var reports = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "WER");
                // Every entry sits under one top folder named like the zip, so unpacking gives a
                // single folder.
                Text(archive, $"{name}/README.txt", ReadMe(problem));
                Text(archive, $"{name}/report.json", report.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

                foreach (var machine in machines) {
                    // Eight characters of the identifier tell apart machines with the same name,
                    // e.g. "Dev (3f2a9c1b)"; FileName keeps the name usable as a path part.
                    var machineName = FileName(machine.Name + " (" + machine.Identifier.ToString()[..8] + ")");
                    // Folders are compared ignoring case, as Windows paths are.
                    var problemMachine = string.Equals(machine.Folder, problemFolder, StringComparison.OrdinalIgnoreCase);
                    // A missing log is skipped quietly by Add, so a machine that never ran still
                    // gets its settings packed.
                    foreach (var log in new[] { "Engine.log", "Window.log", "Display.log", "Make.log" })
                        Add(archive, Path.Combine(machine.Folder, log), $"{name}/Logs/{machineName}/{log}", problemMachine ? long.MaxValue : LogEnd);
                    // Settings files are always packed whole; only logs are cut down.
                    foreach (var definition in new[] { "Machine.json", "Linux.json", Path.Combine("Snapshots", "Snapshots.json") })
                        Add(archive, Path.Combine(machine.Folder, definition), $"{name}/VMs/{machineName}/{Path.GetFileName(definition)}", long.MaxValue);
                }

                // The app-wide logs; their subfolders (Crashes, Diagnostics) aren't searched,
                // since only *.log at this level is taken.
                var headlessLogs = Path.Combine(FilePaths.AppData, "Logs");
                if (Directory.Exists(headlessLogs))
                    foreach (var logFile in Directory.GetFiles(headlessLogs, "*.log")) Add(archive, logFile, $"{name}/Logs/{Path.GetFileName(logFile)}", LogEnd);

                // DrataFen's own crash records, then Windows' reports of DrataFen's crashes (the folder holds every program's).
                foreach (var crashFile in Recent(Crashes, "*.txt"))
                    Add(archive, crashFile, $"{name}/Crashes/{Path.GetFileName(crashFile)}", LogEnd);
                // Only report folders whose name mentions DrataFen, newer than ReportAge, most recent
                // first, at most ReportCount; a folder without Report.wer adds nothing.
                foreach (var crash in new[] { "ReportArchive", "ReportQueue" }.Select(kind => Path.Combine(reports, kind)).Where(Directory.Exists)
                                                                              .SelectMany(folder => Directory.GetDirectories(folder))
                                                                              .Where(crash => Path.GetFileName(crash).Contains("DrataFen", StringComparison.OrdinalIgnoreCase))
                                                                              .Select(crash => new DirectoryInfo(crash))
                                                                              .Where(crash => DateTime.UtcNow - crash.LastWriteTimeUtc < ReportAge)
                                                                              .OrderByDescending(crash => crash.LastWriteTimeUtc).Take(ReportCount))
                    Add(archive, Path.Combine(crash.FullName, "Report.wer"), $"{name}/Windows Error Reporting/{crash.Name}.wer", LogEnd);
            }
            // The finished package replaces any same-named one only once the archive is closed, so
            // a half-written zip never carries the final name.
            File.Move(file + ".tmp", file, true);

            // Keep only the most recent ones.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("DrataFen Diagnostics *.zip").OrderByDescending(file => file.LastWriteTimeUtc).Skip(Kept))
                try { old.Delete(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // The name returned is always the newest package, and it survived the cleanup since
            // it's the most recent.
            return file;
        }

        /// <summary>What kind of computer this is; an easier question than the machine's specifications.</summary>
        public static JsonObject Computer() {
            // Stays null when the key or value is missing or unreadable, and the report then shows
            // processor as null.
            string processor = null;
            try {
                // Processor 0's name stands for the whole CPU.
                processor = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")?.GetValue("ProcessorNameString") as string;
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }

            // memoryGB is rounded down by the shift: 17,179,869,184 bytes gives 16, and under 1 GB
            // gives 0.
            return new JsonObject {
                ["windows"] = RuntimeInformation.OSDescription,
                ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
                ["processor"] = processor?.Trim(),
                ["cores"] = Environment.ProcessorCount,
                ["memoryGB"] = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 30,
                ["dratafen"] = typeof(Diagnostics).Assembly.GetName().Version?.ToString(),
                ["dotnet"] = RuntimeInformation.FrameworkDescription,
            };
        }

        /// <summary>Explain the package; it goes to strangers with nothing else to read.</summary>
        private static string ReadMe(string problem) {
            var text = new StringBuilder();
            text.AppendLine("DrataFen for Windows' diagnostics, for a bug report to MelsaVel.");
            text.AppendLine();
            text.AppendLine(HowToSend);
            text.AppendLine();
            text.AppendLine("It has DrataFen's logs and its VMs' (their names, folders and this PC's user name are in them), each VM's settings files, DrataFen's crash logs and Windows' reports of DrataFen's crashes, and report.json: this PC and its VMs. No passwords.");
            // A blank or whitespace-only description adds no section.
            if (!string.IsNullOrWhiteSpace(problem)) {
                text.AppendLine();
                text.AppendLine("What went wrong:");
                text.AppendLine(problem.Trim());
            }
            return text.ToString();
        }

        /// <summary>The recent files in a folder, most recent first, at most a few.</summary>
        private static IEnumerable<string> Recent(string folder, string pattern) => Directory.Exists(folder)
            ? new DirectoryInfo(folder).GetFiles(pattern).Where(file => DateTime.UtcNow - file.LastWriteTimeUtc < ReportAge)
                                       .OrderByDescending(file => file.LastWriteTimeUtc).Take(ReportCount).Select(file => file.FullName)
            : [];

        /// <summary>One text entry.</summary>
        private static void Text(ZipArchive archive, string name, string text) {
            // Text entries are UTF-8 without a byte-order mark.
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>One file, only its end when it's long; skipped if it can't be read.</summary>
        private static void Add(ZipArchive archive, string path, string name, long most) {
            try {
                // Sharing read, write and delete lets a log still open by a running VM be read
                // instead of failing.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Seeking to the last most bytes: a 3 MB log with most at 1 MB gives its last 1
                // MB, which may start mid-line. long.MaxValue is never exceeded, so such files go
                // whole.
                if (stream.Length > most) stream.Seek(-most, SeekOrigin.End);
                // The entry is made only after the file opens, so an unreadable file leaves no
                // empty entry.
                using var entry = archive.CreateEntry(name).Open();
                stream.CopyTo(entry);
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>The name of a machine, as a file name.</summary>
        private static string FileName(string text) => new string(text.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character).ToArray());
    }
}
