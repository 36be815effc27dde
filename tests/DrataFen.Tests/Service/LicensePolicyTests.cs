using System.Text.Json.Nodes;
using DrataFen.Source.Service;
using Xunit;

namespace DrataFen.Tests.Service;

public class LicensePolicyTests
{
	// The server's answer turns features off: "sharing" covers folder sharing and the clipboard,
	// false and unknown names turn nothing off, and IsOff (which gates each feature) follows the
	// answer set.
	[Fact]
	public void AnswerGatesFeatures()
	{
		var data = JsonNode.Parse("""{"policy":{"disable_features":{"sharing":true,"agents":false,"crash_report":true,"teleport":true}}}""")!.AsObject();
		Assert.True(LicensePolicy.InAnswer(data, out var policy));
		Assert.Equal(new HashSet<LicenseFeature> { LicenseFeature.FolderSharing, LicenseFeature.Clipboard, LicenseFeature.CrashReport }, policy!.Disabled);
		try
		{
			LicensePolicy.SetCurrent(policy);
			Assert.True(LicensePolicy.IsOff(LicenseFeature.Clipboard));
			Assert.False(LicensePolicy.IsOff(LicenseFeature.Agents));
		}
		finally
		{
			LicensePolicy.SetCurrent(null!);
		}
		Assert.False(LicensePolicy.IsOff(LicenseFeature.Clipboard));
	}

	// A policy kept on disk reads back as it was written.
	[Fact]
	public void PolicyRoundTrips()
	{
		var policy = new LicensePolicy(new HashSet<LicenseFeature> { LicenseFeature.RemoteControl, LicenseFeature.Agents });
		Assert.Equal(policy, LicensePolicy.From(policy.ToNode()));
	}

	// An answer without a policy says nothing; a null policy, or one turning nothing off, lifts every gate.
	[Fact]
	public void AnswerWithoutPolicy()
	{
		Assert.False(LicensePolicy.InAnswer(new JsonObject(), out _));
		Assert.True(LicensePolicy.InAnswer(new JsonObject { ["policy"] = null }, out var none));
		Assert.Null(none);
		Assert.True(LicensePolicy.InAnswer(JsonNode.Parse("""{"policy":{"disable_features":{}}}""")!.AsObject(), out var empty));
		Assert.Null(empty);
	}
}
