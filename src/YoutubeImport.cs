using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WaveSmith.Desktop;

/// <summary>
/// Imports the best audio of a video page with the managed yt-dlp, one background job for each
/// start, each in a folder of its own under the data folder.
/// </summary>
internal sealed class YoutubeImport
{
    /// <summary>
    /// Matches lines such as "[download]  42.5% of ..."; --newline makes yt-dlp print each update
    /// on a line of its own.
    /// </summary>
    private static readonly Regex ProgressPattern = new(@"^\[download\]\s+([0-9.]+)%", RegexOptions.CultureInvariant);
    private readonly string _dataDir;
    private readonly Func<string, string> _registerFile;
    private readonly Action<string> _remember;
    private readonly ToolJobs _jobs = new();

    public YoutubeImport(string dataDir, Func<string, string> registerFile, Action<string> remember)
    {
        _dataDir = dataDir;
        _registerFile = registerFile;
        _remember = remember;
    }

    /// <summary>True while an import runs, so the updater does not swap the tool under it.</summary>
    public bool IsBusy => _jobs.IsBusy;

    public string Start(string url)
    {
        // A null URL becomes empty, which TryCreate rejects, so null and blank both throw "Invalid
        // URL".
        url = (url ?? "").Trim();
        // Only absolute http and https URLs pass; file: and other schemes are refused before a job
        // starts.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("Invalid URL");
        return _jobs.Start(async job =>
        {
            var folder = Path.Combine(_dataDir, "imports", job.Id);
            Directory.CreateDirectory(folder);
            job.Cleanup = () => ToolJobs.TryDelete(folder);
            // The lease lives only for the run; while it is held the updater reports canInstall
            // false, and leaving the using block releases it.
            using (var lease = await YtDlpUpdateService.AcquireExecutionLeaseAsync(
                       NativeTools.ToolsDir(_dataDir), job.Cancellation.Token, null).ConfigureAwait(false))
            {
                // --ignore-config keeps user yt-dlp config out and --no-playlist limits the
                // download to one item, written into this job's folder.
                await NativeTools.RunAsync(job, lease.Executable,
                    ["--ignore-config", "--no-playlist", "--newline", "-f", "bestaudio/best",
                     "-o", Path.Combine(folder, "%(title)s.%(ext)s"), url], line =>
                    {
                        var match = ProgressPattern.Match(line);
                        // Invariant culture, so "42.5" parses the same under a locale that uses a
                        // comma for decimals.
                        if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var percent))
                            job.Progress = percent;
                    }).ConfigureAwait(false);
            }
            // The folder belongs to this job alone, so its first file is the download; an empty
            // folder throws.
            var file = Directory.GetFiles(folder).FirstOrDefault()
                       ?? throw new InvalidOperationException("yt-dlp wrote no file");
            _remember(file);
            lock (job)
                job.Result = new JsonObject
                {
                    ["token"] = _registerFile(file),
                    ["path"] = file,
                    ["name"] = Path.GetFileName(file),
                    ["title"] = Path.GetFileNameWithoutExtension(file),
                };
        });
    }

    public JsonNode Status(string jobId) => _jobs.Status(jobId);

    public JsonNode Cancel(string jobId) => _jobs.Cancel(jobId);
}
