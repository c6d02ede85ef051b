namespace IxroVio.Services.Activation;

/// <summary>
/// Connection details for the activation server. BaseUrl and AppKey ship with the app,
/// so the user never has to configure them. AppKey identifies the app to the server —
/// not a password. Never log either value in full.
/// </summary>
public static class ApiConfig
{
    /// <summary>
    /// Every activation request is built from this base. It already contains the version path, so
    /// callers must not add it again.
    /// </summary>
    public const string BaseUrl = "https://licensing-server.example/api/v1";
    public const string AppKey = "YOUR_APP_KEY";
    /// <summary>
    /// The server reads the AppKey from this header name, so both sides must use the same spelling.
    /// </summary>
    public const string AppKeyHeader = "X-App-Key";
}
