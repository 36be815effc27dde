using DrataFen.Source.Containers;
using DrataFen.Source.Windows.Library.Containers;
using Xunit;

namespace DrataFen.Tests.Tabs;

// The container pane's status words. WPF is absent here, so each text is its key.
public class ContainerWordsTests
{
	[Theory]
	[InlineData(nameof(ContainersStore.Busy.Starting), "ContainerBusyStarting")]
	[InlineData(nameof(ContainersStore.Busy.Stopping), "ContainerBusyStopping")]
	[InlineData(nameof(ContainersStore.Busy.Restarting), "ContainerBusyRestarting")]
	[InlineData(nameof(ContainersStore.Busy.Removing), "ContainerBusyRemoving")]
	public void EachBusyStateHasItsWords(string busy, string text) =>
		Assert.Equal(text, ContainerWords.Busy(Enum.Parse<ContainersStore.Busy>(busy)));

	// The steps of an age: a time to come, seconds, about a minute, minutes, about an hour,
	// hours and days; a local time counts the same as the engine's UTC ones.
	[Theory]
	[InlineData(-30, false, "ContainerLessThanASecond")]
	[InlineData(1, false, "ContainerOneSecond")]
	[InlineData(59, false, "ContainerSeconds")]
	[InlineData(60, false, "ContainerAboutAMinute")]
	[InlineData(120, false, "ContainerMinutes")]
	[InlineData(3600, false, "ContainerAboutAnHour")]
	[InlineData(7200, false, "ContainerHours")]
	[InlineData(86400, false, "ContainerDays")]
	[InlineData(120, true, "ContainerMinutes")]
	public void AgesReadInSteps(int seconds, bool local, string text)
	{
		var since = (local ? DateTime.Now : DateTime.UtcNow).AddSeconds(-seconds);
		Assert.Equal(text, ContainerWords.Duration(since));
	}
}
