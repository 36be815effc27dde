namespace DrataFen.Source.Containers;

internal sealed partial class ContainerTools
{
    private sealed partial class Arguments
    {
        /// <summary>A folder of this PC, by its full path, inside a folder the container VM shares; or <c>null</c> when not given.</summary>
        public string? PcFolder(string key)
        {
            string? value = Text(key);
            if (value is null) return null;
            if (System.IO.Path.IsPathFullyQualified(value) && ContainerFolders.IsShared(value) && Directory.Exists(value))
                return System.IO.Path.GetFullPath(value);
            throw new ContainerToolFailure($"{Name(key)} must be a folder of this PC in your user folder" +
                $" ({string.Join(", ", ContainerFolders.Shared)}), by its full path, such as C:\\Users\\Ann\\src.");
        }
    }
}
