using System.Globalization;

namespace DrataFen.Source.Containers;

/// <summary>The engine's build, which the app reads too, and the bind sources that name Docker's socket.</summary>
internal sealed partial class DockerEngine
{
    /// <summary>The release's build, which the app compares with the engine it finds running.</summary>
    public static string BuildNumber =>
        (typeof(DockerEngine).Assembly.GetName().Version ?? new Version(0, 0, 0, 0)).Revision.ToString(CultureInfo.InvariantCulture);

    /// <summary>A bind source that names Docker's own socket, which the container gets as /run/docker.sock.</summary>
    public static bool IsDockerSocket(string path)
    {
        string normal = path.Replace('\\', '/').TrimEnd('/');
        return normal is "/var/run/docker.sock" or "/run/docker.sock"
            || normal.StartsWith("//./pipe/docker_engine", StringComparison.OrdinalIgnoreCase)
            || normal.StartsWith("//./pipe/dratafen-docker", StringComparison.OrdinalIgnoreCase);
    }
}
