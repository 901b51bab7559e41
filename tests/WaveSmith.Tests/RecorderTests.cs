/*
 * Drives the recorder through the host against the NAudio WASAPI stub. In that stub the microphone
 * plays 440 Hz and the output plays 660 Hz, both at amplitude 0.5, and the idle output sends
 * nothing. Takes are read back as float samples to check level, channel layout and sample rate.
 * Stored settings are checked for the choices of the last take.
 */
using NAudio.Wave;

namespace WaveSmith.Tests;

public class RecorderTests
{
    /// <summary>
    /// These ids are the ones the stub's MMDeviceEnumerator lists.
    /// </summary>
    private const string Microphone = "{stand-in-microphone}";
    private const string Output = "{stand-in-output}";
    private const string IdleOutput = "{stand-in-idle-output}";

    /// <summary>
    /// AudioFileReader yields 32-bit floats, so its byte length divided by 4 gives the sample
    /// count. Take then trims the array to what was actually read.
    /// </summary>
    private static float[] Samples(string path)
    {
        using var reader = new AudioFileReader(path);
        var samples = new float[reader.Length / 4];
        return samples.Take(reader.Read(samples, 0, samples.Length)).ToArray();
    }

    /// <summary>
    /// Records for about the given time and returns recStop's reply.
    /// </summary>
    private static JsonNode Take(Harness h, string args, int milliseconds)
    {
        h.Call("recStart", args);
        Thread.Sleep(milliseconds);
        return h.Call("recStop");
    }

    [Fact]
    public void RecDevices_ListsTheMicrophoneAndTheOutput()
    {
        using var h = new Harness();
        var devices = h.Call("recDevices").AsArray();
        Assert.Equal([Microphone, Output, IdleOutput], devices.Select(d => d!["id"]!.GetValue<string>()));
        Assert.Equal(["capture", "loopback", "loopback"], devices.Select(d => d!["kind"]!.GetValue<string>()));
        // Capture devices come before loopback ones. Only the first device of each flow is the
        // default, so the idle output is not.
        Assert.Equal([true, true, false], devices.Select(d => d!["isDefault"]!.GetValue<bool>()));
    }

    [Fact]
    public void Take_RecordsTheMicrophoneAndStoresTheChoices()
    {
        using var h = new Harness();
        h.Call("recStart", $$"""{"deviceId":"{{Microphone}}","kind":"capture"}""");
        Thread.Sleep(400);
        var early = h.Call("recStatus");
        Thread.Sleep(400);
        var late = h.Call("recStatus");
        Assert.Equal("recording", late["state"]!.GetValue<string>());
        Assert.True(late["elapsed"]!.GetValue<double>() > early["elapsed"]!.GetValue<double>());
        // The tone's amplitude is 0.5, so the peak has to sit near it.
        Assert.InRange(late["peak"]!.GetValue<double>(), 0.4, 0.6);
        var take = h.Call("recStop");
        // Two sleeps of 400 ms give about 0.8 s; the range allows for delays at start and stop.
        Assert.InRange(take["duration"]!.GetValue<double>(), 0.6, 1.5);
        Assert.True(h.Host.TryGetFile(take["token"]!.GetValue<string>(), out var path));
        // With no sampleRate asked for, the file keeps the device's 48 kHz.
        using (var reader = new WaveFileReader(path)) Assert.Equal(48000, reader.WaveFormat.SampleRate);
        var settings = h.Call("getSettings");
        Assert.Equal(Microphone, settings["recDeviceId"]!.GetValue<string>());
        Assert.Equal("capture", settings["recKind"]!.GetValue<string>());
    }

    [Fact]
    public void MixDevice_IsMixedInOrKeptOnTheRightChannel()
    {
        using var h = new Harness();
        var split = Take(h, $$"""{"deviceId":"{{Microphone}}","mixDeviceId":"{{Output}}","mixLayout":"split","sampleRate":44100}""", 600);
        Assert.Equal("mix", split["kind"]!.GetValue<string>());
        Assert.Equal(44100, split["sampleRate"]!.GetValue<int>());
        // Samples are interleaved left then right. In split layout each side keeps a 0.5 peak, and
        // the 440 and 660 Hz tones make the two sides differ.
        var left = Samples(split["path"]!.GetValue<string>()).Where((_, i) => i % 2 == 0).ToArray();
        var right = Samples(split["path"]!.GetValue<string>()).Where((_, i) => i % 2 == 1).ToArray();
        Assert.InRange(left.Max(), 0.45, 0.55);
        Assert.InRange(right.Max(), 0.45, 0.55);
        Assert.NotEqual(left.Take(2000), right.Take(2000));

        var mix = Samples(Take(h, $$"""{"deviceId":"{{Microphone}}","mixDeviceId":"{{Output}}","mixLayout":"mix"}""", 600)["path"]!.GetValue<string>());
        // In mix layout the two 0.5 tones add, so the peak rises into 0.7 to 1.0.
        Assert.InRange(mix.Max(), 0.7, 1.0);
        var settings = h.Call("getSettings");
        Assert.Equal(Output, settings["recMixId"]!.GetValue<string>());
        Assert.Equal("mix", settings["recMixLayout"]!.GetValue<string>());
        // The rate is stored as the string "44100".
        Assert.Equal("44100", settings["recRate"]!.GetValue<string>());

        // An output where nothing plays sends no packets: the microphone alone is mixed, at the rate asked for.
        var idle = Take(h, $$"""{"deviceId":"{{Microphone}}","mixDeviceId":"{{IdleOutput}}","sampleRate":44100}""", 600);
        Assert.Equal(44100, idle["sampleRate"]!.GetValue<int>());
        Assert.InRange(Samples(idle["path"]!.GetValue<string>()).Max(), 0.45, 0.55);
    }

    [Fact]
    public void Recorder_RefusesCallsOutOfTurnAndCancelLeavesNoRecording()
    {
        using var h = new Harness();
        string Error(string method, string args = "{}") => Assert.ThrowsAny<InvalidOperationException>(() => h.Call(method, args)).Message;
        // Stopping while idle gives rec-idle and a second start gives rec-busy. Stopping at once,
        // before any audio arrives, gives rec-empty, and the next start then succeeds.
        Assert.Equal("rec-idle", Error("recStop"));
        h.Call("recStart");
        Assert.Equal("rec-busy", Error("recStart"));
        Assert.Equal("rec-empty", Error("recStop"));
        h.Call("recStart");
        Thread.Sleep(300);
        h.Call("recCancel");
        Assert.Equal("idle", h.Call("recStatus")["state"]!.GetValue<string>());
        // Cancel ends in the idle state and leaves no folder under recordings.
        Assert.Empty(Directory.GetDirectories(h.PathTo("recordings")));
    }
}
