using System.Text.Json.Nodes;

namespace WaveSmith.Desktop;

/// <summary>Extracts the audio of an opened video or audio file as a WAV under the data folder.</summary>
internal sealed class AudioExtract
{
    private readonly string _workDir;
    private readonly NativeHost _host;
    private readonly Func<string, string> _registerFile;
    private readonly ToolJobs _jobs = new();

    public AudioExtract(string dataDir, NativeHost host, Func<string, string> registerFile)
    {
        _workDir = Path.Combine(dataDir, "extracted");
        _host = host;
        _registerFile = registerFile;
    }

    /// <summary>Starts the extraction; the WAV is named name when given, else after the input.</summary>
    public string Start(string token, string name)
    {
        if (!_host.TryGetFile(token, out var input))
            throw new InvalidOperationException("Unknown token");
        // Invalid file-name characters are dropped, not replaced, so "a/b" becomes "ab"; a name
        // made only of such characters leaves just ".wav".
        var fileName = string.Concat((string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(input) : name)
            .Split(Path.GetInvalidFileNameChars()));
        // The check ignores case, so "Sound.WAV" keeps its suffix and is not given a second one.
        if (!fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            fileName += ".wav";
        return _jobs.Start(async job =>
        {
            var folder = Path.Combine(_workDir, job.Id);
            Directory.CreateDirectory(folder);
            // Cleanup is set before ffmpeg runs, so it covers the folder from the moment it
            // exists.
            job.Cleanup = () => ToolJobs.TryDelete(folder);
            var dest = Path.Combine(folder, fileName);
            var (seconds, _) = NativeTools.Probe(input);
            // -vn drops video and 0:a:0 takes only the first audio stream; the probed length is
            // passed so progress can be scaled.
            await NativeTools.RunFfmpegAsync(job, ["-i", input, "-vn", "-map", "0:a:0", "-f", "wav", dest], seconds,
                p => job.Progress = p).ConfigureAwait(false);
            // The token is registered before Result is set, under the job's lock.
            lock (job) job.Result = new JsonObject { ["token"] = _registerFile(dest), ["path"] = dest, ["name"] = fileName };
        });
    }

    public JsonNode Status(string jobId) => _jobs.Status(jobId);

    public JsonNode Cancel(string jobId) => _jobs.Cancel(jobId);
}
