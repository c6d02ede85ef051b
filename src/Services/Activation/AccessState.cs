namespace IxroVio.Services.Activation;

/// <summary>
/// The kind of verdict an <see cref="Entitlement" /> carries. Empty and Unknown mean no verdict
/// yet; every other member is the server's conclusive answer.
/// </summary>
public enum AccessState
{
    Empty,
    Unknown,
    Trialing,
    Active,
    AwaitingPayment,
    Expired,
    Cancelled,
}
