namespace DrataFen.Source.Windows.Library;

/// <summary>
/// Which tabs work and what they're called
/// </summary>
public static class LibraryTabExtensions
{
    /// <summary>
    /// Whether the tab works
    /// </summary>
    public static bool IsAvailable(this LibraryTab tab) => tab is LibraryTab.Machines or LibraryTab.Remote or LibraryTab.Containers;

    /// <summary>
    /// The label its button shows
    /// </summary>
    public static string Title(this LibraryTab tab) => (tab switch { LibraryTab.Machines => "VirtualMachines", LibraryTab.Remote => "Remote", LibraryTab.Containers => "Containers", _ => "Hub"}).Localized();
}
