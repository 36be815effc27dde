using DrataFen.Source.Service;
using Xunit;

namespace DrataFen.Tests.Service;

// The pipe and mutex run here as on Windows; IsCurrentUser reads a Windows identity and isn't tested. Each test takes a
// name of its own, so a DrataFen or another test run beside it is neither met nor disturbed.
public class SingleInstanceTests
{
	public SingleInstanceTests() => SingleInstanceApplication.Name = "DrataFen-test-" + Guid.NewGuid().ToString("N");

	// The first copy listens; a second copy is not primary, and a message sent reaches the first copy's handler.
	[Fact]
	public async Task MessageReachesTheFirstCopy()
	{
		using var first = new SingleInstanceApplication();
		Assert.True(first.IsPrimary);
		using (var second = new SingleInstanceApplication()) Assert.False(second.IsPrimary);

		var heard = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
		first.Listen(message =>
		{
			heard.TrySetResult(message);
			return Task.CompletedTask;
		});
		string order = "open " + Guid.NewGuid();
		await SingleInstanceApplication.Send(order, 5000);
		Assert.Equal(order, await heard.Task.WaitAsync(TimeSpan.FromSeconds(5)));
	}

	// With no copy listening, Send gives up with TimeoutException, which its callers take as "start one".
	[Fact]
	public async Task NoCopyListeningTimesOut()
	{
		await Assert.ThrowsAsync<TimeoutException>(() => SingleInstanceApplication.Send("show", 300));
	}
}
