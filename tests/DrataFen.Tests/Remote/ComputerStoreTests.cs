using DrataFen.Source.Models;
using DrataFen.Source.Service;
using Xunit;

namespace DrataFen.Tests.Remote;

public class ComputerStoreTests
{
	// What a computer says of itself on connecting is saved with it; its connection's state is not.
	[Fact]
	public void LearnedDetailsAreSavedAndStatesAreNot()
	{
		var file = Path.Combine(Path.GetTempPath(), $"dratafen-computers-{Guid.NewGuid():N}.json");
		try
		{
			var store = ComputerStore.Load(file);
			var computer = new Computer { Name = "pc", Host = "127.0.0.1:2222", Account = "ana", Route = ComputerRoute.Cloudflare };
			store.Add(computer);
			var changed = new List<Guid>();
			// Subscribed after Add, so only the changes below count. SetState and Learn together
			// raise StateChanged exactly once.
			store.StateChanged += changed.Add;
			store.SetState(computer.Id, new ComputerState(ComputerPhase.Connected));
			store.Learn(computer.Id, "Ana's PC", "Windows 11", "1.2.3");

			// A second store loaded from the file sees only what was saved.
			var again = ComputerStore.Load(file);
			var saved = Assert.Single(again.Computers);
			// The learned name replaces the one the computer was added with.
			Assert.Equal(("Ana's PC", "Windows 11", "1.2.3", ComputerRoute.Cloudflare), (saved.Name, saved.System, saved.RemoteVersion, saved.Route));
			Assert.NotNull(saved.LastConnected);
			Assert.Equal([computer.Id], changed);
			Assert.Equal(ComputerPhase.Connected, store.StateOf(computer.Id)?.Phase);
			// The state lives only in the first store's memory.
			Assert.Null(again.StateOf(computer.Id));
		}
		finally
		{
			File.Delete(file);
		}
	}
}
