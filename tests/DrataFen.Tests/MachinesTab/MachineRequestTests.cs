using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Windows.Library.Machines;
using Xunit;

namespace DrataFen.Tests.MachinesTab;

// The "new" message create_vm sends the window, read as MakeAsked reads it.
public class MachineRequestTests
{
	// As AgentTools.Create builds it: JSON, then base64 so that it stays one token after "new ".
	static string Message(JsonObject details) => Convert.ToBase64String(Encoding.UTF8.GetBytes(details.ToJsonString()));

	[Fact]
	public void CreateVmsRequestBecomesTheVmItAskedFor()
	{
		var id = Guid.NewGuid();
		var request = MachineRequest.Read(Message(new JsonObject
		{
			["id"] = id.ToString(),
			["name"] = "Build “box” 2",
			["system"] = "ubuntu",
			["file"] = null,
			["ubuntuEdition"] = "server",
			["ubuntuVersion"] = null,
			["edition"] = null,
			["location"] = "/vms",
			["user"] = "ada",
			["password"] = "Xy3pQ",
			["processors"] = 6,
			["memoryGB"] = 12,
			["diskGB"] = 64,
			["gpu"] = false,
			["agentControl"] = true,
		}));

		Assert.Equal(new MachineRequest(id, "Build “box” 2", true, null, UbuntuEdition.Server, null, null, "/vms", "ada", "Xy3pQ",
			6, 12, 64, false, true), request);
		var settings = request.Settings();
		Assert.Equal((id, "Build “box” 2", 6, 12 * 1024, false), (settings.Id, settings.Name, settings.Processors, settings.MemoryMB, settings.Gpu));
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
