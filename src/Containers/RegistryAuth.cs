using System.Text;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// The account a client gave for a registry (the X-Registry-Auth header, or the /auth body); both
/// parts are null for none.
/// </summary>
internal sealed record RegistryAuth(string? Username, string? Password)
{
	public static readonly RegistryAuth None = new(null, null);

	/// <summary>The JSON the docker CLI sends, as an object.</summary>
	public static RegistryAuth From(JsonObject json) =>
		ImageJson.NonEmpty(ImageJson.String(json["username"])) is { } username
			? new RegistryAuth(username, ImageJson.String(json["password"]) ?? "") : None;

	/// <summary>The header's base64url JSON; anything unreadable is no account.</summary>
	public static RegistryAuth FromHeader(string? header)
	{
		if (string.IsNullOrWhiteSpace(header)) return None;
		string text = header.Trim().Replace('-', '+').Replace('_', '/');
		text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
		try
		{
			return Json.Parse(Convert.FromBase64String(text)) is JsonObject json ? From(json) : None;
		}
		catch (FormatException) { return None; }
	}
}
