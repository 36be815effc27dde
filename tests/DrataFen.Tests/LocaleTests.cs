using DrataFen;
using Xunit;

namespace DrataFen.Tests;

public class LocaleTests
{
	// Where WPF is absent, a string looked up by key falls back to the key itself.
	[Fact]
	public void MissingStringsFallBackToTheirKey()
	{
		Assert.Equal("Alert.OK", "Alert.OK".Localized());
		Assert.Equal("Alert.OK", "Alert.OK".English());
	}
}
