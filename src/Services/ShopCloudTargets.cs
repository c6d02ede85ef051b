namespace IxroVio.Services;

/// <summary>
/// The stored name and the shown label of each place a copy of the
/// shop's data can be put.
/// </summary>
public static class ShopCloudTargets
{
    /// <summary>
    /// Any unrecognised or null stored value falls back to None, so an old or mistyped setting
    /// means the data stays only on this computer.
    /// </summary>
    public static ShopCloudTarget FromName(string? raw) => raw switch
    {
        "firebase" => ShopCloudTarget.Firebase,
        "drive"    => ShopCloudTarget.Drive,
        _          => ShopCloudTarget.None,
    };

    /// <summary>
    /// These strings must match FromName exactly, or a saved choice reads back as None.
    /// </summary>
    public static string Name(this ShopCloudTarget target) => target switch
    {
        ShopCloudTarget.Firebase => "firebase",
        ShopCloudTarget.Drive    => "drive",
        _                        => "none",
    };

    public static string Label(this ShopCloudTarget target) => target switch
    {
        ShopCloudTarget.Firebase => "Your Firebase project",
        ShopCloudTarget.Drive    => "Your Google Drive",
        _                        => "Only on this computer",
    };
}
