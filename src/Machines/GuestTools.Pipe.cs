using System.IO;
using System.Text;

namespace DrataFen.Source.Machines;

sealed partial class GuestTools
{
	/// <summary>
	/// One line off a VM window's pipe, without its end, or null once the caller closed its end. A
	/// line longer than the limit is read to its end and then refused with InvalidDataException, so
	/// the next line starts clean.
	/// </summary>
	public static async Task<string?> ReadLine(Stream stream, int limit, CancellationToken cancel)
	{
		var line = new MemoryStream();
		var one = new byte[1];
		var tooLong = false;
		while (true)
		{
			// A byte at a time, so nothing past the line is taken off the stream.
			if (await stream.ReadAsync(one, cancel) == 0)
				return line.Length == 0 && !tooLong ? null : Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
			if (one[0] == (byte)'\n') break;
			if (line.Length < limit) line.WriteByte(one[0]);
			else tooLong = true;
		}
		if (tooLong) throw new InvalidDataException($"A request is at most {limit} bytes.");
		return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
	}
}
