using System.Text;
using DrataFen.Source.Containers;
using Xunit;

namespace DrataFen.Tests.Containers;

// A job's output goes to its spool as it comes, and answers read it back, whole or from offsets.
public class ContainerJobsTests
{
	[Fact]
	public void OutputIsSpooledAndAnsweredFromOffsets()
	{
		string folder = Path.Combine(Path.GetTempPath(), "dratafen-jobs-" + Guid.NewGuid().ToString("N")[..8]);
		var jobs = new ContainerJobs(folder: folder);
		var actions = new ContainerActions("dratafen-test-none", new ContainerPaths(folder), MadeBy.Dratafen, () => true);
		string id = jobs.Start(ContainerJobKind.Exec, actions, context =>
		{
			context.Output(Encoding.UTF8.GetBytes("hello "), false);
			context.Output(Encoding.UTF8.GetBytes("oops"), true);
			context.Output(Encoding.UTF8.GetBytes("wörld\n"), false);
			return new ContainerJobs.Outcome.Exited(3);
		});

		ContainerJobAnswer ended = jobs.Answer(id, 10);
		Assert.Equal((ContainerJobState.Exited, 3), (ended.State, ended.ExitCode));
		Assert.Equal(("hello wörld\n", "oops"), (ended.Stdout, ended.Stderr));
		Assert.Equal((13, 4), (ended.StdoutOffset, ended.StderrOffset));

		// From offsets, only what came after them.
		ContainerJobAnswer later = jobs.Answer(id, 0, (6, 4));
		Assert.Equal(("wörld\n", ""), (later.Stdout, later.Stderr));

		// The spool lives in the job's folder until the jobs end.
		Assert.True(File.Exists(Path.Combine(folder, id, "stdout")));
		jobs.EndAll();
		Assert.False(Directory.Exists(Path.Combine(folder, id)));
	}
}
