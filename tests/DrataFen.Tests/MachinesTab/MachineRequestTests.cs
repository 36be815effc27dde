using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Agents;
using DrataFen.Source.Windows.Library.Machines;
using Xunit;

namespace DrataFen.Tests.MachinesTab;

// The "new" message create_vm sends the window, read as MakeAsked reads it.
public class MachineRequestTests
{
	// A message as MachineRequest reads it: JSON, then base64.
	static string Message(JsonObject details) => Convert.ToBase64String(Encoding.UTF8.GetBytes(details.ToJsonString()));

	// create_vm's arguments, past its DrataFen Service check (which reads Windows' services), make the message that App
	// hands the Machines tab after "new ", and that is the VM asked for, with the id and password the tool answered.
	[Fact]
	public async Task CreateVmsRequestBecomesTheVmItAskedFor()
	{
		string location = Directory.CreateTempSubdirectory("vms-").FullName;
		string? sent = null;
		var answer = await AgentTools.Create(new JsonObject
		{
			["name"] = " Build “box” 2 ", ["system"] = "ubuntu-server", ["location"] = location, ["userName"] = "ada",
			["cpuCount"] = 1, ["memoryGB"] = 2, ["diskGB"] = 32, ["gpu"] = false, ["agentControl"] = true,
		}, message => { sent = message; return Task.CompletedTask; });

		Assert.StartsWith("new ", sent);
		var request = MachineRequest.Read(sent![4..]);
		var id = Guid.Parse((string)answer["id"]!);
		Assert.Equal(new MachineRequest(id, "Build “box” 2", true, null, UbuntuEdition.Server, null, null, location, "ada",
			(string)answer["password"]!, 1, 2, 32, false, true), request);
		var settings = request.Settings();
		Assert.Equal((id, "Build “box” 2", 1, 2 * 1024, false), (settings.Id, settings.Name, settings.Processors, settings.MemoryMB, settings.Gpu));
	}

	[Fact]
	public void WindowsIsAnyOtherSystemAndAMessageThatIsNoRequestIsRefused()
	{
		var windows = MachineRequest.Read(Message(new JsonObject
		{
			["id"] = Guid.NewGuid().ToString(), ["name"] = "Win", ["system"] = "windows", ["file"] = @"C:\isos\Win11.iso",
			["ubuntuEdition"] = "desktop", ["user"] = "Ada", ["password"] = "p", ["gpu"] = true,
		}));
		Assert.False(windows.Linux);
		Assert.Equal(@"C:\isos\Win11.iso", windows.File);
		Assert.True(windows.Settings().Gpu);

		Assert.Throws<FormatException>(() => MachineRequest.Read("not base64!"));
		Assert.Throws<JsonException>(() => MachineRequest.Read(Message(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = "No user" })));
		Assert.Throws<FormatException>(() => MachineRequest.Read(Message(new JsonObject { ["id"] = "42", ["name"] = "n", ["user"] = "u", ["password"] = "p" })));
	}
}
