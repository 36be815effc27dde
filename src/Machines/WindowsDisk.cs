namespace DrataFen.Source.Machines;

/// <summary>What DrataFen puts on a VM's disk from beside itself.</summary>
internal static class WindowsDisk
{
    /// <summary>The folder of DrataFen Tools that ships beside the program, or null when it isn't there.</summary>
    public static string? Tools =>
        Path.Combine(AppContext.BaseDirectory, "Tools") is var folder && Directory.Exists(folder) ? folder : null;
}
