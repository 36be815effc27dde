using DrataFen.Source.Service;
using Xunit;

namespace DrataFen.Tests.Service;

// Key files as LicenseFiles.KeyFileState reads them: the shared folder's file is the managed one.
public class LicenseKeyFileTests
{
	static readonly List<string> Notes = [];

	static LicenseKeyFileState Read(string text, bool managed) => LicenseKeyFile.Parse(text, isManaged: managed, Notes.Add);

	// key and require lines among comments and blanks, in a managed file: the key is required.
	[Fact]
	public void ManagedFileRequiresItsKey()
	{
		var state = Read("# from IT\r\n\r\nkey: ABCD-1234-EFGH\r\nrequire: yes\r\n", managed: true);
		Assert.Equal(LicenseKeyFileKind.Key, state.Kind);
		Assert.Equal(new LicenseKeyFile("ABCD-1234-EFGH", true, true), state.File);
	}

	// The same file in the user's folder offers its key but can't require it.
	[Fact]
	public void PlainFileCannotRequire()
	{
		var state = Read("key = ABCD-1234-EFGH\nrequire: true", managed: false);
		Assert.Equal(new LicenseKeyFile("ABCD-1234-EFGH", false, false), state.File);
	}

	// A line without a colon or equals sign is the key itself; a byte order mark is dropped.
	[Fact]
	public void BareKey()
	{
		var state = Read("\uFEFF  abcd-1234-efgh  \n", managed: false);
		Assert.Equal("abcd-1234-efgh", state.File?.Key);
	}

	// A require spelled oddly still requires; one spelled off doesn't.
	[Theory]
	[InlineData("require: maybe", true)]
	[InlineData("require: off", false)]
	public void RequireReadsOnUnlessOff(string line, bool required)
	{
		Assert.Equal(required, Read("key: ABCD\n" + line, managed: true).File?.IsRequired);
	}

	// Broken files: only comments read as removed, named lines without a key as unreadable, and a
	// managed file that requires a key but names none still requires.
	[Fact]
	public void BrokenFiles()
	{
		Assert.Equal(LicenseKeyFileState.Removed, Read("# nothing here\n\n", managed: true));
		Assert.Equal(LicenseKeyFileState.Unreadable, Read("key:\nseats: 4", managed: false));
		Assert.Equal(new LicenseKeyFile("", true, true), Read("require: 1", managed: true).File);
	}

	// The launch gate: a required managed key blocks while no license is in force; one not required doesn't.
	// (A license in hand is checked against this PC's IDs, read from Windows, so only the no-license case runs here.)
	[Fact]
	public void RequiredKeyBlocksWithoutLicense()
	{
		Assert.True(LicenseFiles.Blocks(new LicenseKeyFile("ABCD", true, true), null, null));
		Assert.False(LicenseFiles.Blocks(new LicenseKeyFile("ABCD", false, true), null, null));
	}
}
