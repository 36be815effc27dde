using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DrataFen.Source.Remote.Computers;
using DrataFen.Source.Service;

namespace DrataFen.Source.Agents;

internal static partial class AgentTools
{
    /// <summary>
    /// Sends one request to DrataFen over its pipe and returns the answer. When nothing answers,
    /// the answer is null; with start, DrataFen is opened instead and waited for up to 30 seconds.
    /// </summary>
    private static async Task<JsonObject?> AskMachineAsync(JsonObject request, TimeSpan timeout, bool start)
    {
        // The 30-second limit is fixed once here, so retries after opening DrataFen all count against
        // the same deadline.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        var open = false;
        for (; ; )
        {
            await using var pipe = new NamedPipeClientStream(
                ".", ComputerAgents.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // With start, each try waits 2 seconds, so about 15 tries fit before the 30-second
                // deadline.
                await pipe.ConnectAsync(start ? 2000 : 1000);
            }
            catch (TimeoutException)
            {
                if (!start) return null;
                if (DateTime.UtcNow > deadline)
                {
                    throw new AgentException("DrataFen didn't open within 30 seconds, which holds the connections to computers: ask the user to open DrataFen, then try again.");
                }
                // DrataFen is launched only on the first timeout; later timeouts just retry while it
                // starts up.
                if (!open)
                {
                    open = true;
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Environment.ProcessPath!) { UseShellExecute = true });
                }
                continue;
            }
            // A pipe with this name can be created by another user's session; only an owner
            // matching the current user is asked, otherwise the request could reach the wrong
            // account's DrataFen.
            if (!SingleInstanceApplication.IsCurrentUser(pipe.GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier)))) throw new AgentException("The DrataFen that answered belongs to another user of this PC: ask the user to quit it there, then try again.");
            // The timeout covers only writing and reading the answer, not connecting.
            using var limit = new CancellationTokenSource(timeout);
            string? reply;
            try
            {
                // The request is one line of JSON ended by a newline, and the answer is read as
                // one line back.
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(request.ToJsonString() + "\n"), limit.Token);
                await pipe.FlushAsync(limit.Token);
                reply = await new StreamReader(
                    pipe, new UTF8Encoding(false)).ReadLineAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                throw new AgentException("DrataFen didn't answer within " + ComputerAgentTexts.Spoken((int)timeout.TotalSeconds) + ": try again.");
            }
            catch (IOException)
            {
                // A broken pipe is treated like an empty reply and reported below as an ended
                // request.
                reply = null;
            }
            var answer = (reply is null ? null
                          : JsonNode.Parse(reply) as JsonObject)
                         ?? throw new AgentException("DrataFen ended the request without an answer: try again. If it goes on, dratafen_collect_diagnostics gathers DrataFen's logs.");
            // A string "error" field in the answer becomes the exception message; any other answer
            // is returned whole.
            return (string?)answer["error"] is { } failed ? throw new AgentException(failed)
                 : answer;
        }
    }
}
