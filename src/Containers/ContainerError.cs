namespace DrataFen.Source.Containers;

// --- ContainerError --------------------------------------------------------

/// <summary>
/// Something the engine could not do, carried to the menu and the sort-out
/// window so someone who wants to understand it can. Bool and void results
/// hide it, and the menu says "Couldn't start it" with no idea why.
/// </summary>
sealed class ContainerError(string message, int status = 500) : Exception(message)
{
    /// <summary>
    /// An HTTP-style status code: 400 for bad input from the caller, 500 for a failure in the
    /// engine.
    /// </summary>
    public int Status { get; } = status;
}
