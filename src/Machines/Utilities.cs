using System.Globalization;

namespace DrataFen.Source.Machines;

internal static class Utilities
{
    /// <summary>
    /// A time as the agents read it: ISO 8601 with its offset. A time never recorded (an older
    /// file) is taken from when the folder it belongs to was last written.
    /// </summary>
    public static string Time(DateTime created, string folder)
    {
        DateTime time = created == default && Directory.Exists(folder) ? Directory.GetLastWriteTime(folder) : created;
        return new DateTimeOffset(time).ToString("o", CultureInfo.InvariantCulture);
    }
}
