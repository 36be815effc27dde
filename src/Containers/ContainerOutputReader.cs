using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
namespace DrataFen.Source.Containers;
/// <summary>Reads a container's attach or command stream in the background.</summary>
sealed class ContainerOutputReader
{
    /// <summary>Stores the number of bytes of starting output to keep.</summary>
    public const int ShownLimit = 2048;
    /// <summary>
    /// The gate guards every field below; waiters pulse on it when the head arrives or the stream
    /// ends.
    /// </summary>
    readonly object gate = new object();
    readonly MemoryStream start = new MemoryStream();
    bool hasHead;
    bool ended;
    ContainerActionError? problem;
    string? plainText;
    bool startIsWhole = true;

    /// <summary>The handle that cancels the stream.</summary>
    public DockerStreamHandle Handle { get; } = new DockerStreamHandle();

    /// <summary>Connects to a container API path and sends received output to a callback until the stream ends.</summary>
    public ContainerOutputReader(
        string method, string path, string subject, ContainerActions actions,
        Action<DockerLogDecoder.Stream, byte[]> onOutput,
        IEnumerable<(string Key, string Value)>? query = null, JsonNode? json = null, bool isFramed = true)
    {
        var items = new List<(string Key, string Value)>();
        items.AddRange(query ?? Array.Empty<(string Key, string Value)>());
        // Reading runs off the caller's thread, so the constructor returns at once; the query is
        // copied first.
        ContainerJobs.Detach(() => Read(method, path, subject, actions, onOutput, items, json, isFramed));
    }

    void Read(
        string method, string path, string subject, ContainerActions actions,
        Action<DockerLogDecoder.Stream, byte[]> onOutput,
        IReadOnlyList<(string Key, string Value)> query, JsonNode? json, bool isFramed)
    {
        var decoder = new DockerLogDecoder(false);
        var first = true;
        ContainerActionError? fault = null;
        MemoryStream? text = null;
        try
        {
            var response = DockerClient.Stream(
                method, path, actions.Pipe,
                data =>
                {
                    if (data.Length == 0)
                    {
                        return true;
                    }
                    // The first byte of a log frame names a stream from 0 to 3, so a larger first
                    // byte means the engine sent plain text, which is collected whole instead of
                    // decoded.
                    if (first && isFramed && data[0] > 3)
                    {
                        text = new MemoryStream();
                    }
                    first = false;
                    if (text is { } stream)
                    {
                        stream.Write(data);
                        return true;
                    }
                    foreach (var piece in decoder.Append(data))
                    {
                        Keep(piece.Data);
                        onOutput(piece.Stream, piece.Data);
                    }
                    return true;
                },
                query: query, json: json, handle: Handle, timeout: 30,
                onHead: head =>
                {
                    // The decoder is rebuilt from the response content type, so the framing
                    // setting known at construction is only a starting guess.
                    decoder = new DockerLogDecoder(head.ContentType);
                    lock (gate)
                    {
                        hasHead = true;
                        Monitor.PulseAll(gate);
                    }
                });
            if (!response.IsSuccess)
            {
                fault = actions.Refusal(new DockerAPIError(response), subject, ContainerResource.Container);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Errors after cancellation are ignored, so a cancelled reader reports no failure.
            if (!Handle.IsCancelled)
            {
                fault = actions.Failure(error);
            }
        }
        // Ending is recorded even after a failure so that Join and WaitForHead always wake.
        lock (gate)
        {
            ended = true;
            problem = fault;
            plainText = text is null ? null : Encoding.UTF8.GetString(text.ToArray()).Trim();
            Monitor.PulseAll(gate);
        }
    }

    void Keep(byte[] data)
    {
        lock (gate)
        {
            // Once the kept bytes would pass 2048, the start is marked partial; for example 2000
            // kept plus 100 new keeps 48 more and clears the whole flag.
            if (start.Length + data.Length > ShownLimit)
            {
                startIsWhole = false;
            }
            var space = (int)Math.Max(0, ShownLimit - start.Length);
            start.Write(data, 0, Math.Min(space, data.Length));
        }
    }

    /// <summary>Waits until the engine confirms a framed stream starts, or the timeout runs out.</summary>
    public bool WaitForHead(double timeout)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeout);
        lock (gate)
        {
            while (!hasHead && !ended && ContainerJobs.Wait(gate, deadline))
            {
            }
            // An ended stream without a head, or one that failed, reports false.
            return hasHead && problem is null;
        }
    }

    /// <summary>Waits for the stream to end when you give it a timeout, or waits until it ends when you don't.</summary>
    public bool Join(double? timeout = null)
    {
        var deadline = timeout.HasValue ? DateTime.UtcNow.AddSeconds(timeout.Value) : (DateTime?)null;
        lock (gate)
        {
            while (!ended)
            {
                if (deadline.HasValue)
                {
                    if (!ContainerJobs.Wait(gate, deadline.Value))
                    {
                        break;
                    }
                }
                else
                {
                    Monitor.Wait(gate);
                }
            }
            return ended;
        }
    }

    /// <summary>Stops the stream.</summary>
    public void Cancel() => Handle.Cancel();

    /// <summary>The error that acquiring the stream or reading its head produced, or null when no error occurred.</summary>
    public ContainerActionError? Failure
    {
        get
        {
            lock (gate)
            {
                return problem;
            }
        }
    }

    /// <summary>The decoded output of a stream that didn't carry log frames, trimmed.</summary>
    public string? EngineText
    {
        get
        {
            lock (gate)
            {
                return plainText;
            }
        }
    }

    /// <summary>The first bytes of the output and whether every byte so far is in them.</summary>
    public (byte[] Data, bool Whole) Shown
    {
        get
        {
            lock (gate)
            {
                return (start.ToArray(), startIsWhole);
            }
        }
    }
}
