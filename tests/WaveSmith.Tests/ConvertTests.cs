/*
 * Exercises conversion and extraction jobs through the host. Each job starts with a call that
 * returns a job id, and Harness.Wait follows it to an end state. Harness.Probe then reads the
 * output back as "codec,rate,channels". Sources are tone files opened by path, export bytes handed
 * in as a blob, a video built with ffmpeg and a long silence used for cancelling. The tests cover
 * the WAV codecs, the MP3 licence check, batch output into a folder, extraction to a registered
 * WAV and cleanup after a cancel.
 */
namespace WaveSmith.Tests;

public class ConvertTests
{
    /// <summary>
    /// Copies the spec, adds the source token and destination, waits for the job and fails unless
    /// it ends as done.
    /// </summary>
    private static string Convert(Harness h, string token, string dest, string spec)
    {
        var args = JsonNode.Parse(spec)!.AsObject();
        args["token"] = token;
        args["dest"] = dest;
        var status = h.Wait("convert", h.Call("convertStart", args.ToJsonString()));
        Assert.Equal("done", status["state"]!.GetValue<string>());
        return Harness.Probe(dest);
    }

    [Fact]
    public void ConvertStart_WritesEachWavCodecAtTheSpecsRateAndChannels()
    {
        using var h = new Harness();
        // The tone opened by path comes out at 44100 Hz stereo wherever a case names no rate or
        // channels.
        var file = h.Call("openPath", $$"""{"path":"{{h.Tone("tone.wav")}}"}""")[0]!["token"]!.GetValue<string>();
        // These export bytes are 48 kHz mono, so a spec that sets nothing shows which source
        // values are kept.
        var blob = h.Blob(File.ReadAllBytes(h.Tone("export.wav", rate: 48000, channels: 1)));
        // Rates and depths are given as numbers or as numeric strings. g726 comes out at 8000 Hz
        // mono even when 44100 is asked for.
        var cases = new (string Spec, string Probe)[]
        {
            ("""{"format":"wav","bitDepth":8}""", "pcm_u8,44100,2"),
            ("""{"format":"wav","bitDepth":"16","sampleRate":"22050"}""", "pcm_s16le,22050,2"),
            ("""{"format":"wav","bitDepth":24,"channels":1}""", "pcm_s24le,44100,1"),
            ("""{"format":"wavalaw","sampleRate":8000}""", "pcm_alaw,8000,2"),
            ("""{"format":"wavulaw"}""", "pcm_mulaw,44100,2"),
            ("""{"format":"wavima"}""", "adpcm_ima_wav,44100,2"),
            ("""{"format":"wavms"}""", "adpcm_ms,44100,2"),
            ("""{"format":"g726","sampleRate":44100}""", "adpcm_g726,8000,1"),
        };
        for (var i = 0; i < cases.Length; i++)
            Assert.Equal(cases[i].Probe, Convert(h, file, h.PathTo($"out{i}.wav"), cases[i].Spec));
        // Export bytes keep the source's depth, rate and channels where the spec leaves them at 0.
        Assert.Equal("pcm_s16le,48000,1", Convert(h, blob, h.PathTo("blob.wav"), """{"format":"wav"}"""));
        // The converted file becomes the newest recent entry.
        Assert.Equal(h.PathTo("blob.wav"), h.Store.Recent()[0].Path);
    }

    [Fact]
    public void ConvertStart_RefusesAnUnregisteredMp3AnUnknownTokenAndAnUnknownJob()
    {
        using var h = new Harness();
        var token = h.Blob(File.ReadAllBytes(h.Tone("tone.wav")));
        // MP3 needs a registered licence, so the start call itself throws registration-required.
        // An unknown token and an unknown job id are refused the same way.
        var mp3 = Assert.ThrowsAny<InvalidOperationException>(() =>
            h.Call("convertStart", $$"""{"token":"{{token}}","dest":"{{h.PathTo("a.mp3")}}","format":"mp3"}"""));
        Assert.Equal("registration-required", mp3.Message);
        Assert.ThrowsAny<InvalidOperationException>(() =>
            h.Call("convertStart", $$"""{"token":"unknown","dest":"{{h.PathTo("a.wav")}}","format":"wav"}"""));
        Assert.ThrowsAny<InvalidOperationException>(() => h.Call("convertStatus", """{"jobId":"unknown"}"""));
    }

    [Fact]
    public void ConvertBatch_WritesEachFileIntoTheFolderAndListsEachError()
    {
        using var h = new Harness();
        var folder = Directory.CreateDirectory(h.PathTo("batch")).FullName;
        // Two inputs exist and one does not. The FLAC's output is named one.wav because wavulaw
        // writes WAV files.
        var paths = new JsonArray(h.Tone("one.flac"), h.Tone("two.wav"), h.PathTo("missing.wav"));
        var args = new JsonObject { ["paths"] = paths, ["folder"] = folder, ["format"] = "wavulaw" };
        var status = h.Wait("convert", h.Call("convertBatchStart", args.ToJsonString()));
        var result = status["result"]!;
        // done and total both count all three files, the failed one included; only outputs and
        // errors tell the results apart.
        Assert.Equal(3, result["done"]!.GetValue<int>());
        Assert.Equal(3, result["total"]!.GetValue<int>());
        Assert.Equal([Path.Combine(folder, "one.wav"), Path.Combine(folder, "two.wav")],
            result["outputs"]!.AsArray().Select(o => o!.GetValue<string>()));
        Assert.Equal("pcm_mulaw,44100,2", Harness.Probe(Path.Combine(folder, "one.wav")));
        Assert.Equal(h.PathTo("missing.wav"), Assert.Single(result["errors"]!.AsArray())!["path"]!.GetValue<string>());

        // A folder that does not exist is refused when the batch starts, not reported per file.
        args["folder"] = h.PathTo("none");
        Assert.Equal("Folder not found",
            Assert.ThrowsAny<InvalidOperationException>(() => h.Call("convertBatchStart", args.ToJsonString())).Message);
    }

    [Fact]
    public void Extract_GivesTheSoundTrackOfAVideoAsARegisteredWav()
    {
        using var h = new Harness();
        var video = h.PathTo("clip.mp4");
        // ffmpeg builds a two-second MPEG-4 clip with a 300 Hz AAC sound track.
        Harness.Run("ffmpeg", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=5:duration=2",
            "-f", "lavfi", "-i", "sine=frequency=300:duration=2", "-shortest", "-c:v", "mpeg4", "-c:a", "aac", video);
        var token = h.Call("openPath", $$"""{"path":"{{video}}"}""")[0]!["token"]!.GetValue<string>();
        var status = h.Wait("extract", h.Call("extractStart", $$"""{"token":"{{token}}","name":"sound"}"""));
        Assert.Equal("done", status["state"]!.GetValue<string>());
        Assert.Equal("sound.wav", status["result"]!["name"]!.GetValue<string>());
        Assert.True(h.Host.TryGetFile(status["result"]!["token"]!.GetValue<string>(), out var wav));
        // The extracted WAV is written under the data folder and is registered, so its token maps
        // back to it.
        Assert.StartsWith(h.DataDir, wav);
        Assert.Equal("pcm_s16le,44100,1", Harness.Probe(wav));
    }

    [Fact]
    public void Cancel_EndsFfmpegAndRemovesThePartialOutput()
    {
        using var h = new Harness();
        var silence = h.PathTo("long.flac");
        // Two hours of 8 kHz silence keep the g726 conversion running long enough to cancel it
        // part-way.
        Harness.Run("ffmpeg", "-loglevel", "error", "-f", "lavfi", "-i", "anullsrc=r=8000:cl=mono", "-t", "7200", silence);
        var dest = h.PathTo("long.wav");
        var job = h.Call("convertStart", $$"""{"token":"{{h.Blob(File.ReadAllBytes(silence))}}","dest":"{{dest}}","format":"g726"}""");
        var id = job["jobId"]!.GetValue<string>();
        var progress = 0.0;
        // Polls every 100 ms for up to about ten seconds until progress turns positive. The range
        // then shows the job had started but not finished.
        for (var i = 0; i < 100 && progress <= 0; i++, Thread.Sleep(100))
            progress = h.Call("convertStatus", $$"""{"jobId":"{{id}}"}""")["progress"]!.GetValue<double>();
        Assert.InRange(progress, 0.001, 99.9);
        Assert.Equal("cancelled", h.Call("convertCancel", $$"""{"jobId":"{{id}}"}""")["state"]!.GetValue<string>());
        Assert.False(File.Exists(dest));
        // Half a second later the state still reads cancelled, and the convert folder under the
        // harness holds no files.
        Thread.Sleep(500);
        Assert.Equal("cancelled", h.Call("convertStatus", $$"""{"jobId":"{{id}}"}""")["state"]!.GetValue<string>());
        Assert.Empty(Directory.GetFiles(h.PathTo("convert")));
    }
}
