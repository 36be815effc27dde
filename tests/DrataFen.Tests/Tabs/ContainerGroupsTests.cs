using DrataFen.Source.Containers;
using DrataFen.Source.Windows.Library.Containers;
using Xunit;

namespace DrataFen.Tests.Tabs;

// How the Containers tab lists the store's containers: running, then stopped, each compose
// project under its own heading where its first member stands.
public class ContainerGroupsTests
{
	static ContainersStore.Container Container(string name, string state, string? project = null) => new(new DockerContainerSummary
	{
		Id = name + "-id",
		Names = ["/" + name],
		Image = "alpine",
		ImageID = "sha256:0",
		State = state,
		Labels = project is null ? null : new Dictionary<string, string> { ["com.docker.compose.project"] = project },
	});

	[Fact]
	public void RowsGoUnderTheirProjectsHeadingsAndACollapsedOneHidesThem()
	{
		var items = new List<object>();
		var ids = new List<string>();
		ContainerHeadingModel.Group(
			[Container("web-1", "running", "web"), Container("solo", "running"), Container("web-2", "running", "web"),
				Container("db", "exited", "web"), Container("old", "exited")],
			["stopped project web"], items, ids,
			(key, title, project, isCollapsed, count) => $"{key}: {title} {isCollapsed} {count}",
			(container, group) => $"{container.Name} in {group}");

		Assert.Equal(new object[]
		{
			"running: ContainersHeadingRunning False 0",
			"running project web: web False 2", "web-1 in running project web", "web-2 in running project web",
			"solo in ",
			"stopped: ContainersHeadingStopped False 0",
			"stopped project web: web True 1",
			"old in ",
		}, items);
		// A collapsed project's containers are still listed, so a selection among them stays.
		Assert.Equal(["web-1-id", "web-2-id", "solo-id", "db-id", "old-id"], ids);
	}
}
