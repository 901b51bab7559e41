using System.Text.Json.Nodes;

namespace WaveSmith.Desktop;

/// <summary>Converts opened files or export bytes with ffmpeg, one background job for each start.</summary>
internal sealed class AudioConvert
{
    private readonly string _workDir;
    private readonly NativeHost _host;
    private readonly AppStore _store;
    private readonly ToolJobs _jobs = new();

    public AudioConvert(string dataDir, NativeHost host, AppStore store)
    {
        _workDir = Path.Combine(dataDir, "convert");
        _host = host;
        _store = store;
    }

    /// <summary>
    /// Writes an opened file or export bytes to dest in the spec's format. The licence is checked
    /// before the job starts; a finished export is remembered in recent files.
    /// </summary>
    public string StartExport(string token, string dest, ConvertSpec spec)
    {
        string? input = _host.TryGetFile(token, out var file) ? file : null;
        byte[]? data = null;
        if (input is null && !_host.TryGetBlob(token, out data))
            throw new InvalidOperationException("Unknown token");
        _host.RequireAudioExport(spec.Format, dest);
        return _jobs.Start(async job =>
        {
            if (data is not null)
            {
                Directory.CreateDirectory(_workDir);
                input = Path.Combine(_workDir, job.Id + ".input");
                File.WriteAllBytes(input, data);
            }
            job.Cleanup = () => ToolJobs.TryDelete(dest);
            try
            {
                await ConvertAsync(job, input!, dest, spec, p => job.Progress = p).ConfigureAwait(false);
            }
            finally
            {
                if (data is not null) ToolJobs.TryDelete(input!);
            }
            _store.RememberFile(dest);
            lock (job) job.Result = new JsonObject { ["path"] = dest, ["name"] = Path.GetFileName(dest) };
        });
    }

    /// <summary>
    /// Converts each path into the folder as its name with the spec's extension, one after another,
    /// checking the licence for each. The status counts done and total, and lists each output and
    /// each file's error.
    /// </summary>
    public string StartBatch(List<string> paths, string folder, ConvertSpec spec)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            throw new InvalidOperationException("Folder not found");
        return _jobs.Start(async job =>
        {
            var outputs = new JsonArray();
            var errors = new JsonArray();
            lock (job) job.Result = new JsonObject { ["done"] = 0, ["total"] = paths.Count, ["outputs"] = outputs, ["errors"] = errors };
            for (var i = 0; i < paths.Count; i++)
            {
                var index = i;
                var dest = Path.Combine(folder, Path.GetFileNameWithoutExtension(paths[i]) + "." + spec.Ext);
                try
                {
                    _host.RequireAudioExport(spec.Format, dest);
                    job.Cleanup = () => ToolJobs.TryDelete(dest);
                    await ConvertAsync(job, paths[i], dest, spec,
                        p => job.Progress = (index + p / 100) * 100 / paths.Count).ConfigureAwait(false);
                    lock (job) outputs.Add(dest);
                }
                catch (Exception ex) when (job.IsRunning)
                {
                    lock (job) errors.Add(new JsonObject { ["path"] = paths[i], ["error"] = ex.Message });
                }
                lock (job) job.Result["done"] = i + 1;
            }
        });
    }

    public JsonNode Status(string jobId) => _jobs.Status(jobId);

    public JsonNode Cancel(string jobId) => _jobs.Cancel(jobId);

    private static Task ConvertAsync(ToolJob job, string input, string dest, ConvertSpec spec, Action<double> progress)
    {
        var (seconds, codec) = NativeTools.Probe(input);
        return NativeTools.RunFfmpegAsync(job, ["-i", input, "-vn", .. AudioFormats.EncodeArgs(spec, codec), dest], seconds, progress);
    }
}
