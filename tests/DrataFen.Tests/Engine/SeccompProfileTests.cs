using System.Text.Json.Nodes;
using DrataFen.Source.Containers;
using Xunit;

namespace DrataFen.Tests.Engine;

public class SeccompProfileTests
{
	private static List<string> Refused(JsonObject spec) =>
		spec["syscalls"]!.AsArray().Where(rule => rule!["action"]!.GetValue<string>() == "SCMP_ACT_ERRNO")
			.SelectMany(rule => rule!["names"]!.AsArray().Select(name => name!.GetValue<string>())).ToList();

	// The default filter refuses what the container's capabilities don't allow, and only that.
	[Fact]
	public void TheDefaultFilterFollowsTheCapabilities()
	{
		var plain = SeccompProfile.Spec([], false, ["CAP_CHOWN", "CAP_KILL", "CAP_NET_RAW"])!;
		var admin = SeccompProfile.Spec([], false, ["CAP_CHOWN", "CAP_KILL", "CAP_NET_RAW", "CAP_SYS_ADMIN"])!;

		Assert.Equal("SCMP_ACT_ALLOW", plain["defaultAction"]!.GetValue<string>());
		Assert.Contains("mount", Refused(plain));
		Assert.Contains("ptrace", Refused(plain));
		Assert.DoesNotContain("mount", Refused(admin));
		Assert.Contains("keyctl", Refused(admin));
	}

	// Unconfined and privileged containers get no filter; a profile given by the client is used
	// as given, for the capabilities it names; one that isn't JSON is refused.
	[Fact]
	public void UnconfinedPrivilegedAndGivenProfiles()
	{
		Assert.Null(SeccompProfile.Spec(["seccomp=unconfined"], false, []));
		Assert.Null(SeccompProfile.Spec([], true, []));

		var given = SeccompProfile.Spec(["seccomp={\"defaultAction\":\"SCMP_ACT_ERRNO\",\"syscalls\":["
			+ "{\"names\":[\"read\",\"write\"],\"action\":\"SCMP_ACT_ALLOW\"},"
			+ "{\"names\":[\"mount\"],\"action\":\"SCMP_ACT_ALLOW\",\"includes\":{\"caps\":[\"CAP_SYS_ADMIN\"]}}]}"], false, ["CAP_CHOWN"])!;
		Assert.Equal("SCMP_ACT_ERRNO", given["defaultAction"]!.GetValue<string>());
		Assert.Equal(["read", "write"], given["syscalls"]!.AsArray().SelectMany(rule => rule!["names"]!.AsArray().Select(name => name!.GetValue<string>())));

		var failure = Assert.Throws<SeccompProfile.Failure>(() => SeccompProfile.Spec(["seccomp=not json"], false, []));
		Assert.StartsWith("Decoding seccomp profile failed", failure.Description);
	}
}
