using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>
/// Makes a Windows 11 VM from Microsoft's own download pages.
/// </summary>
/// <remarks>
/// Windows ships as a 7 GB bundle of the edition, the processor
/// architecture and the language, and Microsoft changes the
/// download link every day or two, so there's no way to pin it.
/// What does stand still is the catalog the download pages read
/// the link from, so that is where it comes from.
/// </remarks>
internal static class WindowsMedia
{
    /// <summary>
    /// Microsoft's catalog of Windows media. A list of everything
    /// in it every day, a cabinet that needs expanding.
    /// </summary>
    public static readonly Uri Catalog =
        new("https://go.microsoft.com/fwlink/?LinkId=2156292");

    /// <summary>
    /// Reads the catalog and picks the download to get from what
    /// is being offered.
    /// </summary>
    /// <remarks>
    /// Microsoft hands the list over as a zipped cabinet instead of
    /// plain XML, and .NET doesn't read cabinets, so the cabinet
    /// expander that's been in Windows longer than anyone running
    /// this app is given the cab and what comes back is the XML.
    /// </remarks>
    /// <param name="http">A client to fetch with.</param>
    /// <param name="cancel">The run's cancellation token.</param>
    /// <returns>The Windows 11 download to get.</returns>
    public static async Task<Download> Latest(HttpClient http,
        CancellationToken cancel)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),
            "DrataFen-catalog-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            string cab = Path.Combine(folder, "catalog.cab");
            await using (Stream source = await http.GetStreamAsync(Catalog, cancel))
            await using (FileStream target = File.Create(cab))
                await source.CopyToAsync(target, cancel);

            string unpacked = Directory.CreateDirectory(Path.Combine(folder,
                "unpacked")).FullName;
            // The asterisk expands every file in the cabinet into the unpacked folder.
            await Run("expand.exe", $"-F:* \"{cab}\" \"{unpacked}\"",
                cancel);

            // The largest file in the cabinet is taken to be the catalog's XML.
            string xml = Directory.EnumerateFiles(unpacked)
                .OrderByDescending(path => new FileInfo(path).Length)
                .FirstOrDefault()
                ?? throw new IOException(Locale.Localized("MicrosoftCatalogEmpty"));
            return Choose(Parse(XDocument.Load(xml)), PreferredLanguages());
        }
        finally
        {
            // Cleanup failures are swallowed so they never hide the result or the real error from
            // the try block.
            try { Directory.Delete(folder, true); }
            catch (Exception error)
                when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Finds the downloads of Windows 11 in the catalog.
    /// </summary>
    /// <remarks>
    /// The catalog is a list of XML elements with a name and a value
    /// each, and the namespaces don't matter, so they're read from
    /// their local names. One file per item of interest per language,
    /// only Windows 11, only the edition everything typed into a
    /// retail key can read.
    /// </remarks>
    /// <param name="catalog">What Microsoft sent.</param>
    /// <returns>What there is to install from.</returns>
    public static IReadOnlyList<Download> Parse(XDocument catalog)
    {
        List<Download> downloads = [];
        foreach (XElement file in catalog.Descendants()
            .Where(element => element.Name.LocalName == "File"))
        {
            string Value(string name) =>
                file.Elements().FirstOrDefault(element =>
                    element.Name.LocalName == name)?.Value.Trim() ?? "";
            // A file missing any field, with a link that isn't http or https, a size that doesn't
            // parse, or a Sha1 that isn't 40 characters long, is skipped rather than failing the
            // whole catalog.
            if (!Value("Architecture").Equals("x64", StringComparison.OrdinalIgnoreCase) ||
                Value("Edition") != "Professional" ||
                !Value("FileName").Contains("CLIENTCONSUMER", StringComparison.Ordinal) ||
                !Uri.TryCreate(Value("FilePath"), UriKind.Absolute, out Uri? url) ||
                url.Scheme is not ("http" or "https") ||
                !long.TryParse(Value("Size"), out long size) ||
                Value("Sha1").Length != 40)
                continue;
            downloads.Add(new Download(Value("FileName"), url,
                Value("Sha1").ToLowerInvariant(), size,
                Value("LanguageCode").ToLowerInvariant()));
        }
        return downloads;
    }

    /// <summary>
    /// Picks the language to download.
    /// </summary>
    /// <remarks>
    /// The one the program is being shown in first, the one
    /// Windows has for the region after that, English in the
    /// country of the language otherwise, and English after all
    /// of them.
    /// </remarks>
    /// <param name="files">What is on offer.</param>
    /// <param name="languages">What the program is being shown in,
    /// in the order it should be tried.</param>
    /// <returns>What to download.</returns>
    public static Download Choose(IReadOnlyList<Download> files,
        IEnumerable<string> languages)
    {
        // en-us is tried after every preference, so an offer in any language that the catalog has
        // always ends up chosen if US English is there.
        foreach (string preferred in languages.Append("en-us"))
        {
            string? found = CatalogLanguage(preferred, files);
            // CatalogLanguage can name a language the catalog lacks, such as en-gb, so the match
            // is checked again here and the next preference is tried.
            if (found != null && files.FirstOrDefault(file =>
                file.Language == found) is { } download)
                return download;
        }
        throw new IOException(Locale.Localized("MicrosoftCatalogEmpty"));
    }

    /// <summary>
    /// Picks which language of what the catalog offers matches one
    /// asked for.
    /// </summary>
    /// <remarks>
    /// Exactly, then English in the country after all, then the
    /// language alone as a couple of regions apart don't matter for
    /// a copy of Windows.
    /// </remarks>
    /// <param name="language">What was asked for.</param>
    /// <param name="files">What the catalog offers.</param>
    /// <returns>What it should be called, or null.</returns>
    public static string? CatalogLanguage(string language,
        IReadOnlyList<Download> files)
    {
        // Languages are matched in lowercase, as Parse and PreferredLanguages both write them.
        if (files.Any(file => file.Language == language))
            return language;
        string[] parts = language.Split('-');
        // English never falls through to the prefix search: these regions get en-gb, every other
        // English gets en-us, even when neither is offered.
        if (parts[0] == "en")
            return parts.Skip(1).Any(region =>
                    region is "gb" or "ie" or "au" or "nz" or "za" or
                        "in" or "sg" or "hk")
                ? "en-gb"
                : "en-us";
        // Any region of the same language will do, the first one the catalog lists; de-ch, for
        // example, can become de-de.
        return files.FirstOrDefault(file =>
            file.Language.StartsWith(parts[0] + "-",
                StringComparison.Ordinal))?.Language;
    }

    /// <summary>
    /// What the program is being shown in, most wanted first,
    /// as the pages write them.
    /// </summary>
    /// <returns>The tags of what to try, at most twice over.</returns>
    private static IEnumerable<string> PreferredLanguages() =>
        new[] { CultureInfo.CurrentUICulture.Name,
                CultureInfo.CurrentCulture.Name }
            .Where(name => name.Length > 0)
            .Select(name => name.ToLowerInvariant())
            .Distinct();

    /// <summary>
    /// Names a Windows 11 build a person would recognise it by, not
    /// just the number the build has.
    /// </summary>
    /// <remarks>
    /// The release is read off the first five digits of the build.
    /// </remarks>
    /// <param name="build">What the build is called.</param>
    /// <returns>What it's remembered by.</returns>
    public static string Release(string build) => build.Length < 5 ? build :
        build[..5] switch
        {
            "26100" => "24H2",
            "26200" => "25H2",
            "26300" => "26H1",
            var digits => digits
        };

    /// <summary>
    /// Writes a language tag the way Windows does, part by part,
    /// with two-letter regions in capitals.
    /// </summary>
    /// <param name="language">What it is called.</param>
    /// <returns>How a copy of Windows spells it.</returns>
    public static string LanguageTag(string language) =>
        string.Join('-', language.Split('-').Select((part, index) =>
            index > 0 && part.Length == 2 ? part.ToUpperInvariant() : part));

    /// <summary>
    /// Downloads the media, starting again where it stopped and
    /// checking what comes out, so the installer never meets a
    /// part-written file.
    /// </summary>
    /// <param name="http">A client to fetch with.</param>
    /// <param name="download">What to fetch.</param>
    /// <param name="path">What to call it.</param>
    /// <param name="progress">Given how much there is, the total and
    /// how fast it's going, as often as it wants.</param>
    /// <param name="status">Given what's happening when it stops
    /// being download, which is while the digest is worked out.</param>
    /// <param name="cancel">The run's cancellation token.</param>
    public static async Task Get(HttpClient http, Download download,
        string path, Action<long, long, double> progress,
        Action<string> status, CancellationToken cancel)
    {
        string partial = path + ".download";
        // Five waits give six tries in all; on the sixth failure attempt equals Waits.Length, the
        // filter no longer matches, and the error goes to the caller.
        for (int attempt = 0; ; attempt++)
        {
            // Each try resumes from whatever the last one left in the partial file, so a retry
            // costs only what is still missing.
            try { await Fetch(http, download, partial, progress, cancel); break; }
            catch (Exception error)
                when ((error is HttpRequestException or IOException) &&
                    !cancel.IsCancellationRequested && attempt < Waits.Length)
            {
                status(string.Format(Locale.Localized("DownloadTryingAgain"),
                    attempt + 1, Waits.Length));
                await Task.Delay(TimeSpan.FromSeconds(Waits[attempt]),
                    cancel);
            }
        }

        status(Locale.Localized("DownloadChecking"));
        string digest;
        // The digest is read back from disk rather than kept while writing, because a resumed file
        // has bytes from earlier runs that this run never saw.
        await using (FileStream written = new(partial, FileMode.Open,
            FileAccess.Read, FileShare.Read, 1 << 20, true))
            digest = Convert.ToHexStringLower(download.Sha256 != null
                ? await SHA256.HashDataAsync(written, cancel)
                : await SHA1.HashDataAsync(written, cancel));
        // Both sides are lowercase hex: Parse lowers the catalog's Sha1, and the digest is written
        // lowercase, so a plain ordinal comparison is enough.
        if (digest != (download.Sha256 ?? download.Sha1))
        {
            // A file that fails the check is deleted so the next run starts from nothing instead
            // of resuming onto bad bytes.
            File.Delete(partial);
            throw new IOException(Locale.Localized("DownloadDamaged"));
        }
        // The finished name only ever appears once the hash matches, so the installer never meets
        // a part-written file.
        File.Move(partial, path, true);
    }

    /// <summary>
    /// Fetches what's left of the file into here. Ends without
    /// complaint when the server's copy is all there is,
    /// however the last run ended.
    /// </summary>
    /// <param name="http">A client to fetch with.</param>
    /// <param name="download">What to fetch.</param>
    /// <param name="partial">What to fetch it into.</param>
    /// <param name="progress">Given how much there is, the total and
    /// how fast it's going, as often as it wants.</param>
    /// <param name="cancel">The run's cancellation token.</param>
    private static async Task Fetch(HttpClient http, Download download,
        string partial, Action<long, long, double> progress,
        CancellationToken cancel)
    {
        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A partial file longer than the download can't be a prefix of it, so it is treated as
        // empty and fetched over.
        if (have > download.Size)
            have = 0;
        // The file already being whole counts as done here; the hash check in Get still decides
        // whether it is good.
        if (have == download.Size)
            return;
        // Leaves a gigabyte spare beyond what is still to come: with 2 GB of a 7 GB file present,
        // about 6 GB must be free.
        if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(partial))!)
                .AvailableFreeSpace < download.Size - have + (1L << 30))
            throw new InvalidOperationException(string.Format(
                Locale.Localized("DownloadNoSpace"),
                Bytes(download.Size - have + (1L << 30))));

        using HttpRequestMessage request = new(HttpMethod.Get,
            download.Url);
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);
        using HttpResponseMessage response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancel);
        // A 416 whose Content-Range total equals what is on disk means nothing is left to send,
        // the same as a finished file.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable &&
            response.Content.Headers.ContentRange?.Length == have)
            return;
        // A 206 must start exactly where the file ends, or the bytes would land in the wrong
        // place; the partial file is dropped so the next try starts clean.
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            if (response.Content.Headers.ContentRange?.From != have)
            {
                File.Delete(partial);
                throw new IOException("The server sent another part of the " +
                    "file than asked for.");
            }
        }
        else if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)response.StatusCode} " +
                response.ReasonPhrase, null, response.StatusCode);
        else
            have = 0;
        await using FileStream stream = new(partial, FileMode.OpenOrCreate,
            FileAccess.Write, FileShare.Read, 1 << 20, true);
        // Cuts off anything past the resume point, so a full restart over a longer old file leaves
        // no stale tail.
        stream.SetLength(have);
        stream.Position = have;
        await using Stream source = await response.Content
            .ReadAsStreamAsync(cancel);
        byte[] buffer = new byte[1 << 20];
        Stopwatch clock = Stopwatch.StartNew();
        long lastReport = 0, lastSample = 0, sampled = 0;
        double smoothed = 0;
        while (true)
        {
            int read = await source.ReadAsync(buffer, cancel);
            // The last report is always sent at the end, whatever the 250 ms throttle was doing,
            // so the bar finishes at the final count.
            if (read == 0)
            {
                progress(have, download.Size, smoothed);
                // A stream that closes short is an IOException, which Get counts as worth
                // retrying, and the bytes already written are kept to resume from.
                if (have < download.Size)
                    throw new IOException("The download ended before the " +
                        "file did.");
                break;
            }
            await stream.WriteAsync(buffer.AsMemory(0, read), cancel);
            have += read;
            sampled += read;
            long now = clock.ElapsedMilliseconds;
            // Speed is sampled about once a second and smoothed, 70% old and 30% new, so the
            // figure doesn't jump with each read; 10 MB in 1000 ms starts it at 10 MB/s.
            if (now - lastSample >= 1000)
            {
                double instant = sampled * 1000.0 / (now - lastSample);
                smoothed = smoothed == 0
                    ? instant : 0.7 * smoothed + 0.3 * instant;
                lastSample = now;
                sampled = 0;
            }
            // Progress goes out at most four times a second, however small the reads are.
            if (now - lastReport < 250)
                continue;
            lastReport = now;
            progress(have, download.Size, smoothed);
        }
    }

    /// <summary>
    /// How big it is.
    /// </summary>
    /// <param name="bytes">How many bytes there are.</param>
    /// <returns>The biggest unit it fills, to one place.</returns>
    public static string Bytes(long bytes) =>
        bytes < 1L << 30 ? $"{bytes / 1048576.0:0} MB"
                         : $"{bytes / (double)(1L << 30):0.0} GB";

    /// <summary>
    /// Runs a command that comes with Windows, nowhere to be seen,
    /// and finishes or fails.
    /// </summary>
    /// <param name="program">What to run.</param>
    /// <param name="arguments">What to give it.</param>
    /// <param name="cancel">The run's cancellation token.</param>
    private static async Task Run(string program, string arguments,
        CancellationToken cancel)
    {
        ProcessStartInfo start = new(program, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using Process process = Process.Start(start)
            ?? throw new IOException($"Couldn't start {program}");
        await process.WaitForExitAsync(cancel);
        if (process.ExitCode != 0)
            throw new IOException($"{program} failed ({process.ExitCode}).");
    }

    /// <summary>
    /// The waits between tries, in seconds.
    /// </summary>
    private static readonly int[] Waits = [5, 15, 30, 60, 120];

    /// <summary>
    /// One offered to download from Microsoft.
    /// </summary>
    /// <param name="FileName">What it's called.</param>
    /// <param name="Url">Where the link is worked out.</param>
    /// <param name="Sha1">What the bytes should add up to.</param>
    /// <param name="Size">How many bytes there are.</param>
    /// <param name="Language">What the pages call it.</param>
    /// <param name="Sha256">What the bytes should add up to, more
    /// reliably, when the catalog says so.</param>
    internal sealed record Download(string FileName, Uri Url,
        string Sha1, long Size, string Language,
        string? Sha256 = null)
    {
        /// <summary>
        /// The build this would install, out of the name the catalog
        /// gives it.
        /// </summary>
        public string Build => string.Join('.',
            FileName.Split('.').Take(2));
    }
}
