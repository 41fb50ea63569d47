using System.Net;
using System.Net.Sockets;
using PcCleaner.Core.Updates;

namespace PcCleaner.Tests;

public sealed class UpdaterTests
{
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("v1.2.3-beta", "1.2.3", false)]
    public void IsNewer_compares_version_numbers(string candidate, string current, bool newer) =>
        Assert.Equal(newer, Updater.IsNewer(candidate, current));

    [Fact]
    public async Task A_downloaded_setup_is_kept()
    {
        var body = new byte[1_000_000];
        body[0] = (byte)'M';
        body[1] = (byte)'Z';

        var file = await Download(body, "2.0.0");

        Assert.True(File.Exists(file));
        Assert.Equal(body.Length, new FileInfo(file).Length);
    }

    [Theory]
    [InlineData(100, "MZ")]
    [InlineData(1_000_000, "<h")]
    public async Task A_file_that_is_no_setup_is_deleted_and_refused(int size, string head)
    {
        var body = new byte[size];
        body[0] = (byte)head[0];
        body[1] = (byte)head[1];

        await Assert.ThrowsAsync<InvalidOperationException>(() => Download(body, "3.0.0"));

        var folder = Path.Combine(PcCleaner.Core.AppInfo.DataFolder, "uppdatering");
        Assert.Empty(Directory.GetFiles(folder));
    }

    /// <summary>Serves the body once from an HttpListener on 127.0.0.1 and downloads it.</summary>
    private static async Task<string> Download(byte[] body, string version)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var info = new UpdateInfo { Version = version, DownloadUrl = $"http://127.0.0.1:{port}/setup.exe" };
        try
        {
            return await Updater.DownloadAsync(info, new Progress<(double, string)>(), CancellationToken.None);
        }
        finally
        {
            await serve;
        }
    }
}
