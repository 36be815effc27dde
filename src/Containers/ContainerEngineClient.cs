namespace DrataFen.Source.Containers;

#region ContainerEngineClient

/// <summary>
/// What the container engine answers at its own addresses, which Docker does not have.
/// </summary>
static class ContainerEngineClient
{
    /// <returns>Null when nothing is listening there, which says a new engine can go there</returns>
    public static ContainerEngineStatus? Status(string pipe, double timeout = 2)
    {
        // The engine's own status path, which a plain Docker engine does not answer.
        DockerResponse? response = Request("GET", "/_dratafen", pipe, timeout);
        if (response is null) return null;
        if (response.Status != 200)
            throw new ContainerError($"The container engine answered {response.Status} for its status.", 500);
        return response.Decode<ContainerEngineStatus>();
    }

    /// <summary>Asks the engine to restart; nothing happens when no engine is listening.</summary>
    public static void RequestRestart(string pipe)
    {
        DockerResponse? response = Request("POST", "/_dratafen/restart", pipe, 2);
        // No response, meaning nothing is listening, is not an error.
        if (response is { IsSuccess: false })
            throw new ContainerError($"The container engine answered {response.Status} to a restart.", 500);
    }

    // --- Private methods -----------------------------------------------------

    static DockerResponse? Request(string method, string path, string pipe, double timeout)
    {
        // Nothing listening means no engine is running there
        try { return DockerClient.Request(method, path, pipe: pipe, timeout: timeout); }
        catch (DockerClientError.NotRunning) { return null; }
    }
}
#endregion
