namespace IxroVio.Data;

/// <summary>
/// Whether this build may open the shop's file. The file keeps, as PRAGMA user_version, the data
/// shape of the newest build that wrote it (<see cref="AppDatabase.Open" /> stamps it).
/// </summary>
public sealed class UpgradeCheck
{
    /// <summary>Null when this build understands the file's shape; otherwise the newer one, in words.</summary>
    public string? Check(AppDatabase db)
    {
        using var command = db.Command("PRAGMA user_version");
        var shape = Convert.ToInt32(command.ExecuteScalar());
        return shape > Build.Latest.Shape ? $"a newer version (data shape {shape})" : null;
    }
}

/// <summary>A build as the shop's file sees it: the data shape it writes, and its version.</summary>
public sealed record Build(int Shape)
{
    /// <summary>This build.</summary>
    public static Build Latest { get; } = new(1);

    /// <summary>This build's version as a plain three-part number.</summary>
    public string VersionText => typeof(Build).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
