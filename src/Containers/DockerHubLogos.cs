using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using DrataFen.Source.Service;

namespace DrataFen.Source.Containers;

/// <summary>
/// The logos Docker Hub publishes for its images. Decoded logos are kept in memory, an address with no logo
/// is remembered as missing, and a fetch in flight is shared by every caller asking for the same address.
/// </summary>
internal sealed partial class DockerHubLogos
{
	/// <summary>
	/// Caps only the decoded images. Once 500 are held, the next new logo first empties the whole
	/// dictionary, so at most 500 are kept. Neither missing nor loading is capped.
	/// </summary>
	private const int Cap = 500;

	/// <summary>
	/// An image already decoded this run: it doesn't get decoded again.
	/// </summary>
	private readonly Dictionary<string, BitmapSource> images;

	/// <summary>
	/// Addresses that have no logo, so they aren't asked for again.
	/// </summary>
	private readonly HashSet<string> missing;

	/// <summary>
	/// The fetch <b>in flight</b> for each address, shared by every caller waiting on it.
	/// </summary>
	private readonly Dictionary<string, Task<Answer>> loading;

	/// <summary>
	/// Only stores the folder and does not create it.
	/// </summary>
	public DockerHubLogos(string folder)
	{
		Folder = folder;

		images = new Dictionary<string, BitmapSource>(StringComparer.Ordinal);
		missing = new HashSet<string>(StringComparer.Ordinal);
		loading = new Dictionary<string, Task<Answer>>(StringComparer.Ordinal);
	}

	/// <summary>
	/// The instance the app shares, keeping its copies under the app's data folder.
	/// </summary>
	public static DockerHubLogos Shared { get; } = new DockerHubLogos(Path.Combine(FilePaths.AppData, "Cache", "HubLogos"));

	/// <summary>
	/// Where downloaded copies are kept.
	/// </summary>
	public string Folder { get; }

	/// <summary>
	/// The decoded logo <b>already in memory</b>, or none when it hasn't been decoded yet.
	/// </summary>
	public BitmapSource? Cached(Uri url) => images.GetValueOrDefault(url.OriginalString);

	/// <summary>
	/// The logo at an address: from memory, else fetched. A missing logo stays missing, so a page that has
	/// none doesn't get another attempt each time it's shown.
	/// </summary>
	public async Task<BitmapSource?> Image(Uri url)
	{
		// Keyed by the address exactly as written, so two spellings of the same address are cached
		// and fetched separately.
		var key = url.OriginalString;

		if (images.TryGetValue(key, out var decoded))
		{
			return decoded;
		}

		if (missing.Contains(key))
		{
			return null;
		}
		
		// The dictionaries take no lock. They are read and written only in this method's own steps
		// and never inside the Task.Run below.
		if (!loading.TryGetValue(key, out var fetching))
		{
			// Copied to a local so the pooled fetch receives the value and never reads this
			// instance.
			var folder = Folder;
			
			fetching = Task.Run(() => Fetch(url, folder));
			
			loading[key] = fetching;
		}

		// Everyone shares this one fetch, and this one answer.
		var answer = await fetching;

		// Every waiter runs this line. Only the first removes the entry, and later removes find
		// nothing, so no retry starts while others are still finishing.
		loading.Remove(key);

		// Another caller awaiting the same fetch may already have stored its outcome.
		if (images.TryGetValue(key, out decoded))
		{
			return decoded;
		}

		if (missing.Contains(key))
		{
			return null;
		}

		// A decoded image is kept. Any other answer but a failed download means there's no logo to show, and
		// is remembered; a failed download isn't, so the next visit asks again.
		if (answer is Answer.Data data && Decode(data.Bytes) is { } fresh)
		{
			// With Cap at 500, a 500th cached logo followed by a new one leaves the dictionary
			// holding just that new one.
			if (images.Count >= Cap)
			{
				images.Clear();
			}

			return images[key] = fresh;
		}

		if (answer is not Answer.Failed)
		{
			missing.Add(key);
		}

		return null;
	}

	/// <summary>
	/// A logo's bytes, read to a <b>frozen</b> image (safe to draw from any thread),
	/// or none when the bytes aren't an image WPF can read.
	/// </summary>
	private static BitmapSource? Decode(byte[] data)
	{
		try
		{
			var image = new BitmapImage();

			image.BeginInit();

			// BitmapImage reads the stream it's handed lazily, past EndInit; the cache option is what reads it
			// all before this stream closes. Nothing here may close it.
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = new MemoryStream(data);

			image.EndInit();
			image.Freeze();

			// An image that decodes with zero width or height is treated as no logo, the same as
			// unreadable bytes.
			return image.PixelWidth > 0 && image.PixelHeight > 0 ? image : null;
		}
		catch (Exception caught) when (caught is NotSupportedException or System.IO.FileFormatException or ArgumentException or System.IO.IOException or InvalidOperationException or COMException)
		{
			return null;
		}
	}

	/// <summary>
	/// What a fetch came back with: the logo's bytes, word that there is none, or no answer at all.
	/// </summary>
	public abstract record Answer
	{
		/// <summary>
		/// The fetched bytes, handed to Decode. If they don't decode, the address is remembered as
		/// missing.
		/// </summary>
		public sealed record Data(byte[] Bytes) : Answer;

		/// <summary>
		/// The address has no logo. It is remembered, and the address is never fetched again this
		/// run.
		/// </summary>
		public sealed record Missing : Answer;

		/// <summary>
		/// No answer was had. Nothing is remembered, so the next request for the address fetches
		/// again.
		/// </summary>
		public sealed record Failed : Answer;
	}
}
