using System.Text;

namespace DrataFen.Source.Remote;

/// <summary>
/// What a computer asks for when it opens a link: the channel, its own link id and name, and how it
/// signed in.
/// </summary>
internal sealed record LinkRequest(string Channel, string MacId, string MacName, string SignIn)
{
    private const string Link = "--link ";

    /// <summary>
    /// Reads the <c>--link &lt;channel&gt; &lt;id&gt; &lt;base64 name&gt;</c> at the end of the command, as
    /// RemoteLinkCommand writes it into its shell line; null when the command is no link.
    /// </summary>
    public static LinkRequest? Parse(string command, string signIn)
    {
        var at = command.LastIndexOf(Link, StringComparison.Ordinal);
        if (at < 0) return null;
        var words = command[(at + Link.Length)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 3) return null;
        string name;
        try { name = Encoding.UTF8.GetString(Convert.FromBase64String(words[2])); }
        catch (FormatException) { return null; }
        return new LinkRequest(words[0], words[1], name, signIn);
    }
}
