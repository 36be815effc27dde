using DrataFen.Source.Containers;
using DrataFen.Tests.Agents;
using DrataFen.Tests.Images;
using Xunit;

namespace DrataFen.Tests.Containers;

// ContainerActions over the engine's own router, on a pipe of its own: what the tools and the
// command line do to a container, with no Linux VM to start it in.
public class ContainerActionsTests : IDisposable
{
	private readonly string root = Path.Combine(Path.GetTempPath(), "dratafen-engine-" + Guid.NewGuid().ToString("N")[..8]);
	private readonly string pipe = "dratafen-tests-" + Guid.NewGuid().ToString("N")[..8];
	private readonly CancellationTokenSource stop = new();
	private readonly ContainerActions actions;

	public ContainerActionsTests()
	{
		var paths = new ContainerPaths(root);
		foreach (string folder in new[] { paths.Root, paths.Blobs, paths.Bundles, paths.Logs, paths.Transfers }) Directory.CreateDirectory(folder);
		var engine = new DockerEngine(paths, new ContainerVM(paths, () => ContainerSettings.Load(paths), _ => { }));
		_ = AgentProcess.Serve(pipe, stream => { engine.Serve(stream, "tests"); return Task.CompletedTask; }, stop.Token);
		actions = new ContainerActions(pipe, paths, MadeBy.Dratafen, () => true);
	}

	public void Dispose()
	{
		stop.Cancel();
		try { Directory.Delete(root, recursive: true); } catch (IOException) { }
	}

	// Pulled, created and listed as DrataFen's; its start is refused, as there's no VM here; removed.
	[Fact]
	public void ContainerLife()
	{
		using var registry = new RegistryStub();
		registry.Add("tests/app", "1", "hello", "hi");
		var spec = new ContainerSpec(registry.Address + "/tests/app:1") { GalleryNamed = true };
		CreatedContainer created = actions.Create(spec, PullPolicy.Missing, null, null);
		Assert.True(created.Pulled);
		Assert.Equal("app", created.Name);

		ContainerItem listed = Assert.Single(actions.Containers(true));
		Assert.Equal((created.Id, "app", "dratafen", true), (listed.Id, listed.Name, listed.MadeBy, listed.IsMine));

		var refused = Assert.Throws<ContainerActionError.StartFailed>(() => actions.StartByID(created.Id, created.Name, 60));
		Assert.Equal("app", refused.Name);
		Assert.False(refused.Removed);

		(ContainerRef removed, RemoveOutcome outcome) = actions.Remove("app", false, true, 60);
		Assert.Equal((created.Id, RemoveOutcome.Removed), (removed.Id, outcome));
		Assert.Empty(actions.Containers(true));
		Assert.Equal("app", Assert.Throws<ContainerActionError.NoSuchContainer>(() => actions.Inspect("app")).Name);
	}

	// An image that isn't here, and mustn't be pulled, is refused by its name.
	[Fact]
	public void MissingImageIsRefused()
	{
		var missing = Assert.Throws<ContainerActionError.NoSuchImage>(() =>
			actions.Create(new ContainerSpec("tests/none:1"), PullPolicy.Never, null, null));
		Assert.Equal("tests/none:1", missing.Name);
	}
}
