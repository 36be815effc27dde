using System.IO;
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Machine;

/// <summary>What DrataFen keeps for its machines outside any one machine's folder.</summary>
internal static class MachineLibrary
{
	/// <summary>
	/// The features a cached features file lists, one a line: <c>Features\{id}.txt</c> in DrataFen's
	/// folder. Null when it can't be read, as before it's downloaded.
	/// </summary>
	public static IEnumerable<string>? CachedFeatureList(string id)
	{
		try
		{
			return File.ReadAllLines(Path.Combine(FilePaths.AppData, "Features", id + ".txt"))
				.Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
	}
}
