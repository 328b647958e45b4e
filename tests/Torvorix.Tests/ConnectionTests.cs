using Xunit;

namespace Torvorix.Tests;

public class ConnectionTests
{
    [Fact]
    public void SavedConnectionsComeBackAndADamagedFileReadsAsNone()
    {
        var saved = new Connection
        {
            Id = Connection.NewIdentifier(), DisplayName = "Photos", PresetId = "s3", Backend = "s3", RootPath = "photos/2024",
            Folder = "Photos", Mounted = false, DriveLetter = "P", CreatedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            PublicUrls = { ["photos"] = "cdn.example.com" },
        };
        AppPaths.Save([saved, new Connection { Id = Connection.NewIdentifier(), DisplayName = "Other" }]);

        var loaded = AppPaths.Load();
        Assert.Equal(2, loaded.Count);
        var back = loaded[0];
        Assert.Equal((saved.Id, saved.DisplayName, saved.PresetId, saved.Backend, saved.RootPath, saved.Folder, saved.Mounted, saved.DriveLetter, saved.CreatedAt),
            (back.Id, back.DisplayName, back.PresetId, back.Backend, back.RootPath, back.Folder, back.Mounted, back.DriveLetter, back.CreatedAt));
        Assert.Equal(saved.PublicUrls, back.PublicUrls);
        Assert.Equal(saved.Id + ":photos/2024/a", back.FsAt("a"));

        File.WriteAllText(Path.Combine(AppPaths.Data, "connections.json"), "[{\"Id\": ");
        Assert.Empty(AppPaths.Load());
    }

    [Fact]
    public async Task DriveWorksOnTheServer()
    {
        var (connection, root) = await Setup.LocalConnection("Shared Docs");
        var drive = new Drive(connection);
        Assert.Equal(Path.Combine(AppPaths.Drives, "Shared Docs"), drive.Root);
        Directory.CreateDirectory(drive.Root);
        Assert.Equal("Shared Docs 2", new Drive(new Connection { DisplayName = "Shared Docs" }).Connection.Folder);

        await drive.Check();
        Assert.Null(drive.Problem);
        var wrong = new Drive(new Connection { Id = "missing", DisplayName = "Wrong" });
        await wrong.Check();
        Assert.Equal("didn't find section in config file", wrong.Problem);

        Directory.CreateDirectory(Path.Combine(root, "from", "inner"));
        File.WriteAllText(Path.Combine(root, "from", "inner", "a.txt"), "a");
        await drive.MoveFolder("from", "to");
        Assert.False(Directory.Exists(Path.Combine(root, "from")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(root, "to", "inner", "a.txt")));

        // A change of case alone leaves only the new spelling, with its files.
        await drive.MoveFolder("to", "To");
        Assert.Equal(["To"], Directory.GetDirectories(root).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(root, "To", "inner", "a.txt")));

        await drive.RemoveRemote("To/inner/a.txt", false);
        Assert.False(File.Exists(Path.Combine(root, "To", "inner", "a.txt")));
        await drive.RemoveRemote("To", true);
        Assert.False(Directory.Exists(Path.Combine(root, "To")));
        // Deleting what is already gone is no error.
        await drive.RemoveRemote("To/inner/a.txt", false);
        await drive.RemoveRemote("To", true);
    }
}
