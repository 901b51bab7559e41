using System.Diagnostics;
using WaveSmith.Desktop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaveSmith.Tests;

/// <summary>A host over a data folder of its own, joined to its window as the program joins them.</summary>
public sealed class Harness : IDisposable
{
    // A window would otherwise take over the test thread's awaits, with no message loop to run them.
    static Harness() => WindowsFormsSynchronizationContext.AutoInstall = false;

    public Harness(string? dataDir = null)
    {
        DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "wavesmith-test-" + Guid.NewGuid().ToString("N"));
        Store = new AppStore(DataDir);
        Form = new MainForm([], Store);
        Host = new NativeHost(Form, Store);
    }

    public string DataDir { get; }
    internal AppStore Store { get; }
    internal MainForm Form { get; }
    internal NativeHost Host { get; }

    public JsonNode Call(string method, string args = "{}") => Host.Handle(method, JsonNode.Parse(args)!);

    public string PathTo(string name) => System.IO.Path.Combine(DataDir, name);

    /// <summary>Polls a job until it leaves "running".</summary>
    public JsonNode Wait(string kind, JsonNode started, int seconds = 60)
    {
        var id = started["jobId"]!.GetValue<string>();
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var status = Call(kind + "Status", $$"""{"jobId":"{{id}}"}""");
            if (status["state"]!.GetValue<string>() != "running") return status;
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "job still running: " + status.ToJsonString());
            Thread.Sleep(100);
        }
    }

    /// <summary>Registers bytes as the page does with POST blob.</summary>
    public string Blob(byte[] data) => Host.RegisterBytes(data);

    public void Dispose()
    {
        Form.Dispose();
        try { Directory.Delete(DataDir, recursive: true); }
        catch (IOException) { }
    }

    /// <summary>Runs a program to its end and returns its standard output.</summary>
    public static string Run(string fileName, params string[] args)
    {
        using var process = NativeTools.Start(fileName, args);
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        errors.Wait();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>Makes a tone with ffmpeg.</summary>
    public string Tone(string name, double seconds = 1, int rate = 44100, int channels = 2)
    {
        var path = PathTo(name);
        Run("ffmpeg", "-loglevel", "error", "-y", "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}:sample_rate={rate}",
            "-ac", channels.ToString(), path);
        return path;
    }

    /// <summary>codec_name,sample_rate,channels of the first audio stream, as ffprobe shows them.</summary>
    public static string Probe(string path) => Run("ffprobe", "-v", "error", "-select_streams", "a:0",
        "-show_entries", "stream=codec_name,sample_rate,channels", "-of", "csv=p=0", path);
}
