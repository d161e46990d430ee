/// <summary>
/// Plain field holder; nothing here keeps Retries within MaxRetries.
/// </summary>
public sealed class Actor
{
    public int Retries;

    public int MaxRetries;

    /// <summary>
    /// Starts disabled until set.
    /// </summary>
    public bool IsEnabled = false;

    public Coordinate Policy;
}
