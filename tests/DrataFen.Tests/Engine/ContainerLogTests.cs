using System.Diagnostics;
using System.Text;
using DrataFen.Source.Containers;
using Xunit;

namespace DrataFen.Tests.Engine;

public class ContainerLogTests
{
	// Frames written by Append come back from Tail, newest last, with their stream and the end offset.
	[Fact]
	public void AppendedFramesReadBackByTail()
	{
		var folder = Directory.CreateTempSubdirectory();
		try
		{
			var log = new ContainerLog(Path.Combine(folder.FullName, "c.log"));
			var before = DateTime.UtcNow.AddSeconds(-1);
			log.Append("one\n"u8.ToArray(), 1);
			log.Append("two\n"u8.ToArray(), 2);
			log.Append("three\n"u8.ToArray(), 1);

			var (records, offset) = log.Tail(2);

			Assert.Equal(["two\n", "three\n"], records.Select(record => Encoding.UTF8.GetString(record.Data)));
			Assert.Equal([2, 1], records.Select(record => (int)record.Stream));
			Assert.All(records, record => Assert.InRange(record.Time, before, DateTime.UtcNow.AddSeconds(1)));
			Assert.Equal(new FileInfo(log.Path).Length, offset);
			Assert.Equal(3 * 13 + 4 + 4 + 6, offset);
		}
		finally { folder.Delete(true); }
	}

	// A reader waiting for more output wakes when a frame is appended, not at the end of its wait.
	[Fact]
	public async Task AppendWakesAWaitingReader()
	{
		var folder = Directory.CreateTempSubdirectory();
		try
		{
			var log = new ContainerLog(Path.Combine(folder.FullName, "c.log"));
			log.Append("a"u8.ToArray(), 1);
			var offset = new FileInfo(log.Path).Length;
			var writer = Task.Run(() => { Thread.Sleep(300); log.Append("b"u8.ToArray(), 1); });
			var clock = Stopwatch.StartNew();

			log.WaitForMore(offset, 20);

			Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
			await writer;
			Assert.Equal("b", Encoding.UTF8.GetString(log.Tail(1).Records.Single().Data));
		}
		finally { folder.Delete(true); }
	}
}
