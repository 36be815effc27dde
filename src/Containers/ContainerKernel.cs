using System.Globalization;
using System.IO;
using System.Text;

namespace DrataFen.Source.Containers;

// the kernel image's version banner. the setup header carries the `HdrS` magic at byte 514 and, at
// byte 526, the offset (past the first 512 bytes) of a NUL-terminated string that reads
// `<release> ... <weekday> <month> <day> <time> <zone> <year>`. the stamp is read as UTC.
internal sealed record ContainerKernel(string Version, DateTime? Built) {
    // the banner's leading token with `-dratafen` stripped, and its build stamp when it parses;
    // null when the file isn't a kernel image or can't be read
    public static ContainerKernel? Read(string path) {
        try {
            using FileStream stream = File.OpenRead(path);
            byte[] header = new byte[1024];
            // 528 bytes covers the magic at 514 and the two-byte offset at 526.
            if (stream.Read(header) < 528 || Encoding.ASCII.GetString(header, 514, 4) != "HdrS") return null;
            ushort versionOffset = BitConverter.ToUInt16(header, 526);
            if (versionOffset == 0) return null;
            // The stored offset counts from byte 512, so a value of 100 means the banner starts at
            // byte 612.
            stream.Position = versionOffset + 512;
            byte[] record = new byte[256];
            int read = stream.Read(record);
            int end = Array.IndexOf(record, (byte)0, 0, read);
            // Without a NUL in the 256 bytes read, the banner is cut at what was read.
            string banner = Encoding.ASCII.GetString(record, 0, end < 0 ? read : end);
            string version = banner.Split(' ', 2)[0];
            if (version.Length == 0) return null;
            string[] words = banner.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            DateTime? built = null;
            // Counting from the end skips extra words in the middle, giving e.g. "Mar 5 2024
            // 10:00:00"; the zone word is ignored and the time treated as UTC.
            if (words.Length >= 6 && DateTime.TryParse($"{words[^5]} {words[^4]} {words[^1]} {words[^3]}", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime stamp)) built = stamp;
            // A banner with an unparsable stamp still yields a version, with Built left null.
            return new(version.Replace("-dratafen", ""), built);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) {
            return null;
        }
    }
}
