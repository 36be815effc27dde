namespace DrataFen.Source.Machines;

/// <summary>
/// What DrataFen Service said went wrong, or that it couldn't be reached. Not an IOException:
/// callers catch it apart from their own file errors.
/// </summary>
internal sealed class MachineServiceException(string message) : Exception(message);
