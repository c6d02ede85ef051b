namespace IxroVio.Services.Sync;

/// <summary>How a round with the cloud went: how much was sent and received, or why it failed.</summary>
public sealed record CloudOutcome(bool Ok, int Pushed, int Pulled, string? Error)
{
    /// <summary>
    /// Failed always reports zero pushed and pulled, so the counts mean something only when Ok is
    /// true.
    /// </summary>
    public static CloudOutcome Failed(string error) => new(false, 0, 0, error);
    public static CloudOutcome Success(int pushed, int pulled) => new(true, pushed, pulled, null);
}
