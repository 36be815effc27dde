using System.Text.Json.Nodes;
using DrataFen.Source.Models;
using DrataFen.Source.Remote.Computers;
using DrataFen.Source.Service;
using Xunit;

namespace DrataFen.Tests.Remote;

public class ComputerAgentsTests
{
	// The agents' ops: the list says how each computer's window link stands, and work on a computer
	// not connected for agents, or on a job there is none of, is refused with the reason.
	[Fact]
	public void OpsAnswerWithStatesAndRefuseWhatCantRun()
	{
		var file = Path.Combine(Path.GetTempPath(), $"dratafen-computers-{Guid.NewGuid():N}.json");
		try
		{
			var store = ComputerStore.Load(file);
			var computer = new Computer { Name = "pc", Host = "127.0.0.1", Account = "ana" };
			store.Add(computer);
			store.SetState(computer.Id, new ComputerState(ComputerPhase.Failed, "It said no."));
			var id = computer.Id.ToString();

			var list = ComputerAgents.Answer(store, new JsonObject { ["op"] = "list" });
			var row = Assert.IsType<JsonObject>(Assert.Single(list["computers"]!.AsArray()));
			Assert.Equal((id, "failed", "It said no."), ((string?)row["id"], (string?)row["state"], (string?)row["problem"]));

			var exec = ComputerAgents.Answer(store, new JsonObject { ["op"] = "exec", ["computer"] = id, ["request"] = new JsonObject { ["command"] = "whoami" } });
			Assert.Equal(ComputerAgentTexts.NotConnected("pc"), (string?)exec["error"]);
			var copy = ComputerAgents.Answer(store, new JsonObject { ["op"] = "copy", ["computer"] = id, ["into"] = true, ["host"] = "C:\\a", ["path"] = "b" });
			Assert.Equal(ComputerAgentTexts.NotConnected("pc"), (string?)copy["error"]);
			var result = ComputerAgents.Answer(store, new JsonObject { ["op"] = "exec-result", ["jobId"] = Guid.NewGuid().ToString(), ["wait"] = 0 });
			Assert.NotNull((string?)result["error"]);
		}
		finally
		{
			File.Delete(file);
		}
	}
}
