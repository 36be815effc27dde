namespace DrataFen.Source.Containers;

/// <summary>
/// Content comparison for the lists and dictionaries inside the Docker API records, which records
/// would otherwise compare by reference. Null equals only null.
/// </summary>
static class DockerEquality
{
    public static bool Same<T>(IReadOnlyList<T>? one, IReadOnlyList<T>? other)
    {
        if (ReferenceEquals(one, other)) return true;
        if (one is null || other is null || one.Count != other.Count) return false;
        var comparer = EqualityComparer<T>.Default;
        for (int index = 0; index < one.Count; index += 1)
        {
            if (!comparer.Equals(one[index], other[index])) return false;
        }
        return true;
    }

    public static bool Same<T>(IReadOnlyDictionary<string, T>? one, IReadOnlyDictionary<string, T>? other)
    {
        if (ReferenceEquals(one, other)) return true;
        if (one is null || other is null || one.Count != other.Count) return false;
        var comparer = EqualityComparer<T>.Default;
        foreach (var (key, value) in one)
        {
            if (!other.TryGetValue(key, out var found) || !comparer.Equals(value, found)) return false;
        }
        return true;
    }

    /// <summary>
    /// Dictionaries of lists (port bindings): the lists are compared by their items.
    /// </summary>
    public static bool SameListValues<T>(IReadOnlyDictionary<string, IReadOnlyList<T>?>? one, IReadOnlyDictionary<string, IReadOnlyList<T>?>? other)
    {
        if (ReferenceEquals(one, other)) return true;
        if (one is null || other is null || one.Count != other.Count) return false;
        foreach (var (key, value) in one)
        {
            if (!other.TryGetValue(key, out var found) || !Same(value, found)) return false;
        }
        return true;
    }
}
