/// <summary>
/// Wraps a single private integer count.
/// </summary>
public sealed class Tally {
    int count;
}
