namespace DrataFen.Source.Containers;

/// <summary>
/// One page of the catalog: the rows, how many repositories match in all (for the heading), and the index
/// of the next page, or none when this is the last.
/// </summary>
internal sealed record DockerHubPage(
	IReadOnlyList<DockerHubImage> Items,
	int Total,
	int? Next)
{
	/// <summary>
	/// Items is compared through DockerEquality.Same, so two pages holding equal rows in separate
	/// lists are still equal.
	/// </summary>
	public bool Equals(DockerHubPage? other) =>
		other is not null
		&& Total == other.Total
		&& Next == other.Next
		&& DockerEquality.Same(Items, other.Items);

	/// <summary>
	/// Items.Count stands in for the rows themselves, which keeps equal pages hashing alike without
	/// hashing every row.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(Items.Count, Total, Next);
}
