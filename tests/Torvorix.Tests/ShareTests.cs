using Xunit;

namespace Torvorix.Tests;

/// <summary>
/// The S3 menus differ by preset: the "s3-Cloudflare" preset drops s3url but keeps publicurl and
/// the presigned links, so the preset counts and not only the backend.
/// </summary>
public class ShareTests
{
    /// <summary>
    /// Tests that only build menus or typed links never reach the engine, so they keep the default
    /// id.
    /// </summary>
    private static Drive Drive(string backend, string root = "", string? preset = null, string id = "unused") =>
        new(new Connection { Id = id, DisplayName = "Share " + backend, Backend = backend, RootPath = root, PresetId = preset });

    /// <summary>An Amazon S3 remote in the engine with made-up keys, and a drive on it.</summary>
    private static async Task<Drive> AmazonDrive(string root, Dictionary<string, string>? extra = null) =>
        Drive("s3", root, "s3", await S3Tests.AmazonRemote("eu-west-2", extra));

    [Fact]
    public void EachKindOfServiceGetsItsOwnMenu()
    {
        string[] Ids(Drive drive) => ShareActions.For(drive.Connection).Select(a => a.Id).ToArray();
        Assert.Equal(["publicurl", "s3url", "presign1h", "presign1d", "presign7d", "path"], Ids(Drive("s3", preset: "s3")));
        Assert.Equal(["publicurl", "presign1h", "presign1d", "presign7d", "path"], Ids(Drive("s3", preset: "s3-Cloudflare")));
        Assert.Equal(["openweb", "weblink", "share", "share7d", "path"], Ids(Drive("dropbox")));
        Assert.Equal(["share", "share7d", "path"], Ids(Drive("onedrive")));
        Assert.Equal(["path"], Ids(Drive("sftp")));
    }

    [Fact]
    public async Task PathsAndAddressesAreBuiltFromTheBucketAndKey()
    {
        var drive = Drive("s3", "photos", "s3");
        // The path form keeps the space unescaped and puts the bucket after a leading slash.
        Assert.Equal("/photos/2024/a b.jpg", await ShareActions.Link("path", drive, "2024/a b.jpg"));
        Assert.Equal("s3://photos/2024/a b.jpg", await ShareActions.Link("s3url", drive, "2024/a b.jpg"));

        drive.Connection.PublicUrls["photos"] = " cdn.example.com/ ";
        Assert.Equal("https://cdn.example.com/2024/a%20b.jpg", await ShareActions.Link("publicurl", drive, "2024/a b.jpg"));
        // An empty key gives the bare address with no trailing slash.
        Assert.Equal("https://cdn.example.com", await ShareActions.Link("publicurl", drive, ""));

        // Above the buckets there is no bucket to address.
        var everything = Drive("s3", "", "s3");
        foreach (var action in new[] { "publicurl", "s3url" })
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ShareActions.Link(action, everything, ""));
            Assert.Equal("Select a file or folder inside a bucket.", error.Message);
        }
    }

    [Fact]
    public async Task WithoutATypedAddressTheServiceAddressIsUsed()
    {
        var amazon = await AmazonDrive("photos");
        Assert.Equal("https://photos.s3.eu-west-2.amazonaws.com/a.jpg", await ShareActions.Link("publicurl", amazon, "a.jpg"));
        // With an endpoint the address becomes path style: the bucket follows the host, and the
        // endpoint's trailing slash is dropped.
        var own = await AmazonDrive("photos", new() { ["endpoint"] = "https://storage.example.com/" });
        Assert.Equal("https://storage.example.com/photos/a.jpg", await ShareActions.Link("publicurl", own, "a.jpg"));
    }

    [Fact]
    public async Task TheEngineSignsLinksAndSaysWhenAServiceMakesNone()
    {
        // The engine looks the object up first, so it is put in the bucket stubs/aws serves.
        var connection = await S3Tests.AmazonConnection();
        var local = Setup.Folder("photo");
        File.WriteAllText(Path.Combine(local, "a.jpg"), "jpg");
        await Engine.Call("operations/copyfile", new { srcFs = local, srcRemote = "a.jpg", dstFs = connection.Fs, dstRemote = "a.jpg" });
        var link = await ShareActions.Link("presign1d", new Drive(connection), "a.jpg");
        Assert.StartsWith($"https://{S3Tests.Bucket}.s3.{S3Tests.Region}.amazonaws.com/a.jpg?", link);
        // presign1d asks for 24 × 3600 = 86400 seconds.
        Assert.Contains("X-Amz-Expires=86400", link);
        Assert.Contains("X-Amz-Signature=", link);

        var (files, root) = await Setup.LocalConnection();
        File.WriteAllText(Path.Combine(root, "a.txt"), "a");
        // A backend that makes no share link surfaces the engine's error as EngineException rather
        // than an empty link.
        await Assert.ThrowsAsync<EngineException>(() => ShareActions.Link("share", new Drive(files), "a.txt"));
    }
}
