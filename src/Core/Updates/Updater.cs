using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace PcCleaner.Core.Updates;

/// <summary>Kontrollerar om en nyare version finns och laddar i så fall hem den.</summary>
/// <remarks>
/// <para>
/// All trafik går via HTTPS: webbservern först, med GitHub Releases som reserv.
/// </para>
/// <para>
/// Kontroll, hämtning och installation ligger här i Core-projektet, helt skilt från gränssnittet.
/// Hämtar alltid den färdiga installationsfilen och installerar tyst med Inno Setups vanliga
/// argument.
/// </para>
/// </remarks>
public static class Updater
{
    public const string RalroDex =
        "https://updates.example/program/pccleaner/version.json";
    public const string GitHubLatest = "https://api.github.com/repos/example-owner/PcCleaner/releases/latest";
    private const string SetupPrefix = "PcCleaner-Setup";

    private static string DownloadFolder => Path.Combine(AppInfo.DataFolder, "uppdatering");

    // Versionskollen försöker RalroDex först och faller tillbaka på GitHub Releases.

    /// <summary>Om candidate är nyare än current. Jämför bara huvuddelen (1.2.3).</summary>
    public static bool IsNewer(string candidate, string current) => Parse(candidate) > Parse(current);

    private static Version Parse(string v)
    {
        // Example: "v1.2.3-beta+5" becomes "1.2.3" before parsing.
        v = v.Trim().TrimStart('v', 'V');
        var cut = v.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0) v = v[..cut];
        // Anything unparseable becomes 0.0, so such a candidate never counts as newer.
        return Version.TryParse(v, out var parsed) ? parsed : new Version(0, 0);
    }

    /// <summary>
    /// Hämtar senaste versionsinformationen. RalroDex först, GitHub Releases om det felar. Om båda
    /// misslyckas kastas ett InvalidOperationException med det senaste felets meddelande.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        Exception? last = null;
        // The order matters. GitHub is asked only when RalroDex throws. A null from RalroDex,
        // meaning no newer version, ends the check.
        foreach (var source in new[] { RalroDex, GitHubLatest })
        {
            try
            {
                return await CheckSourceAsync(source, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;  // avbruten från UI:t → avbryt hela kontrollen, byt inte källa
            }
            catch (Exception ex)
            {
                // Timeouts, HTTP errors and bad JSON land here and move on to the next source.
                // Only the last error's message reaches the final exception.
                last = ex;
                Log.Warning($"Uppdateringskontroll mot {source} misslyckades: {ex.Message}");
            }
        }
        throw new InvalidOperationException($"Ingen versionsinformation kunde hämtas. {last?.Message}");
    }

    private static async Task<UpdateInfo?> CheckSourceAsync(string source, CancellationToken ct)
    {
        using var http = CreateClient(TimeSpan.FromSeconds(20));
        // A unique query value on each call, so a cached copy of the version file is not returned.
        using var resp = await http.GetAsync(source + "?t=" + DateTime.UtcNow.Ticks, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException("Versionsfilen finns inte (än).");
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;

        UpdateInfo info;
        // A tag_name property marks the GitHub release format. Anything else is read as the
        // RalroDex format, with version and url.
        if (root.TryGetProperty("tag_name", out var tag))
        {
            // GitHub Releases-API:n: taggen och den bifogade setup-exe:n.
            string? url = null;
            if (root.TryGetProperty("assets", out var assets))
                foreach (var a in assets.EnumerateArray())
                {
                    var name = a.GetProperty("name").GetString() ?? "";
                    if (name.StartsWith(SetupPrefix, StringComparison.OrdinalIgnoreCase)
                        && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    { url = a.GetProperty("browser_download_url").GetString(); break; }
                }
            // A release without a matching setup exe is treated as no update, not as an error.
            if (url is null) return null;
            info = new UpdateInfo
            {
                Version = (tag.GetString() ?? "").TrimStart('v'),
                DownloadUrl = url,
                Notes = root.TryGetProperty("body", out var body) ? body.GetString() ?? "" : "",
                PageUrl = root.TryGetProperty("html_url", out var html) ? html.GetString() ?? "" : "",
            };
        }
        else
        {
            // GetProperty throws when version or url is missing, which sends CheckAsync on to the
            // next source.
            info = new UpdateInfo
            {
                Version = root.GetProperty("version").GetString() ?? "",
                DownloadUrl = root.GetProperty("url").GetString() ?? "",
                Notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "",
                PageUrl = root.TryGetProperty("page", out var p) ? p.GetString() ?? "" : "",
            };
        }

        // An empty or non-HTTPS download address also yields null, so it is never downloaded.
        if (string.IsNullOrEmpty(info.DownloadUrl)
            || !info.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;
        return IsNewer(info.Version, AppInfo.Version) ? info : null;
    }

    /// <summary>Laddar hem installationsfilen och rapporterar förloppet via progress.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<(double fraction, string text)> progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(DownloadFolder);
        // Runs after CreateDirectory, so the folder exists. Failed deletes are ignored.
        RemoveDownloads();   // gamla nedladdningar (alla versioner) går bort först

        var file = Path.Combine(DownloadFolder, $"{SetupPrefix}-{info.Version}.exe");

        using var http = CreateClient(TimeSpan.FromMinutes(30));
        // Reads headers only, so the body is streamed to disk in 64 KB chunks instead of being
        // held in memory.
        using var resp = await http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Set to -1 when the server sends no length. Progress then shows only megabytes, with
        // fraction 0.
        var total = resp.Content.Headers.ContentLength ?? -1;

        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(file))
        {
            var buffer = new byte[64 * 1024];
            long read = 0;
            var sw = Stopwatch.StartNew();
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                // Reports at most about every 150 ms, not once per chunk.
                if (sw.ElapsedMilliseconds > 150)
                {
                    sw.Restart();
                    var mb = read / 1048576.0;
                    progress.Report(total > 0
                        ? ((double)read / total, $"Laddar ner … {mb:0} av {total / 1048576.0:0} MB")
                        : (0, $"Laddar ner … {mb:0} MB"));
                }
            }
        }

        // En `PcCleaner-Setup-*.exe`-fil ska börja med byten 4D 5A ("MZ", exetypens signatur).
        // Annars (trasig nedladdning, för litet svar, ett felmeddelande i stället för filen)
        // raderas filen.
        var head = new byte[2];
        await using (var chk = File.OpenRead(file))
            await chk.ReadAsync(head, ct);
        // A file under 1,000,000 bytes, or one not starting with MZ, is deleted and the download
        // fails.
        if (new FileInfo(file).Length < 1_000_000 || head[0] != 0x4D || head[1] != 0x5A)
        {
            File.Delete(file);
            throw new InvalidOperationException("Filen som laddades ner är inte en installationsfil.");
        }
        progress.Report((1, "Klart"));
        return file;
    }

    /// <summary>Rensar alla nedladdade installationsfiler (alla versioner) -- de behövs inte längre.</summary>
    public static void RemoveDownloads()
    {
        try
        {
            if (!Directory.Exists(DownloadFolder)) return;
            foreach (var f in Directory.GetFiles(DownloadFolder))
                try { File.Delete(f); } catch (Exception) { }
        }
        catch (Exception) { }
    }

    /// <summary>Startar installeraren (tyst, Inno-argument) och avslutar PcCleaner.</summary>
    public static void InstallAndExit(string setupFile)
    {
        Log.Info($"Installerar uppdatering: {setupFile}");
        Process.Start(new ProcessStartInfo(setupFile)
        {
            UseShellExecute = true,
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
        });
        // Ends the process at once, without waiting for the installer.
        Environment.Exit(0);
    }

    /// <summary>
    /// Creates a new client on every call. The User-Agent is set because the GitHub API rejects
    /// requests without one.
    /// </summary>
    private static HttpClient CreateClient(TimeSpan timeout) => new()
    {
        Timeout = timeout,
        DefaultRequestHeaders = { UserAgent = { new System.Net.Http.Headers.ProductInfoHeaderValue("PcCleaner", AppInfo.Version) } },
    };
}
