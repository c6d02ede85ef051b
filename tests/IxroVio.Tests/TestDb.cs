using IxroVio.Data;

namespace IxroVio.Tests;

/// <summary>A new shop database in a file of its own, opened and seeded as the program starts it.</summary>
public sealed class TestDb : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("ixrovio-").FullName;
    public AppDatabase Db { get; }
    public string Path => System.IO.Path.Combine(Folder, "shop.db");

    public TestDb()
    {
        Db = AppDatabase.Open(Path);
        DeviceIdentity.Load(Db);
        Seed.EnsureBasics(Db);
    }

    public void Dispose()
    {
        Db.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
