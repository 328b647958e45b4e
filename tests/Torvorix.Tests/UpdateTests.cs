/*
 * Starts the site as a separate dotnet process that serves a releases folder on a free loopback
 * port, and waits until it answers. It then checks that Updates.Download rejects a file whose
 * SHA-256 does not match the release's hash. When the hash does match, Download returns a path
 * holding exactly the served bytes and reports progress through a callback.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace Torvorix.Tests;

public class UpdateTests
{
    [Fact]
    public async Task ADownloadIsKeptOnlyWhenItsHashMatches()
    {
        var releases = Setup.Folder("releases");
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(releases, "Torvorix-9.1.0.exe"), bytes);
        // Binding to port 0 gets a free port, which is released again so the server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var site = typeof(UpdateTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Site").Value!;
        using var server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { site, "--urls", $"http://127.0.0.1:{port}", "--releases", releases }, RedirectStandardOutput = true })!;
        try
        {
            using var client = new HttpClient();
            // A 404 for an unknown download shows the server is up, while a refused connection
            // counts as not ready yet.
            Assert.True(await Setup.Eventually(async () =>
            {
                try { return (await client.GetAsync($"http://127.0.0.1:{port}/downloads/none")).StatusCode == HttpStatusCode.NotFound; }
                catch (HttpRequestException) { return false; }
            }));
            var url = $"http://127.0.0.1:{port}/downloads/Torvorix-9.1.0.exe";
            var said = new List<string?>();

            // This hash does not match the served bytes, so Download must throw.
            var wrong = new Updates.Release("9.1.0", url, new string('0', 64));
            await Assert.ThrowsAsync<InvalidDataException>(() => Updates.Download(wrong, said.Add));

            var right = new Updates.Release("9.1.0", url, Convert.ToHexString(SHA256.HashData(bytes)));
            var installer = await Updates.Download(right, said.Add);
            Assert.Equal(bytes, File.ReadAllBytes(installer));
            // The last progress message must report completion.
            Assert.Contains("100%", said.Last());
        }
        finally { server.Kill(); }
    }
}
