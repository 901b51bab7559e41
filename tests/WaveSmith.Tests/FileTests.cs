/*
 * Tests the file bridge: opening paths, saving and writing export bytes, and the licence rule on
 * save formats. It also tests the helpers that parse conversion specs and build dialog filters.
 * Refusals arrive as InvalidOperationException, and Error returns their message.
 */
using WaveSmith.Desktop;

namespace WaveSmith.Tests;

public class FileTests
{
    private static string Error(Action call) => Assert.ThrowsAny<InvalidOperationException>(call).Message;

    [Fact]
    public void OpenPath_GivesAnEntryOnlyForAnExistingFile()
    {
        using var h = new Harness();
        var wav = h.Tone("a.wav");
        // An existing file gives one entry whose token maps back to the same path. A missing or
        // blank path gives an empty array rather than an error.
        var entry = Assert.Single(h.Call("openPath", $$"""{"path":"{{wav}}"}""").AsArray())!;
        Assert.True(h.Host.TryGetFile(entry["token"]!.GetValue<string>(), out var path));
        Assert.Equal(wav, path);
        Assert.Empty(h.Call("openPath", $$"""{"path":"{{h.PathTo("missing.wav")}}"}""").AsArray());
        Assert.Empty(h.Call("openPath", """{"path":"  "}""").AsArray());
    }

    [Fact]
    public void SaveFile_WritesExportBytesUnderTheLicenceRule()
    {
        using var h = new Harness();
        var bytes = new byte[] { 1, 2, 3 };
        var token = h.Blob(bytes);
        // The target sits in folders that do not exist yet, so saveFile has to create them.
        var wav = h.PathTo("new/folder/out.wav");
        var saved = h.Call("saveFile", $$"""{"token":"{{token}}","path":"{{wav}}","suggested":"out.wav"}""");
        Assert.Equal(wav, saved["path"]!.GetValue<string>());
        Assert.Equal(bytes, File.ReadAllBytes(wav));
        Assert.Equal(wav, h.Store.Recent()[0].Path);

        var mp3 = h.PathTo("out.mp3");
        // MP3 needs a licence, so the call fails with registration-required and writes no file. A
        // .wsmith project saves without one.
        Assert.Equal("registration-required",
            Error(() => h.Call("saveFile", $$"""{"token":"{{token}}","path":"{{mp3}}","suggested":"out.mp3"}""")));
        Assert.False(File.Exists(mp3));
        var project = h.PathTo("song.wsmith");
        h.Call("saveFile", $$"""{"token":"{{token}}","path":"{{project}}","suggested":"song.wsmith"}""");
        Assert.True(File.Exists(project));
        // An unknown token leaves no bytes to save.
        Assert.Equal("Missing export data",
            Error(() => h.Call("saveFile", $$"""{"token":"unknown","path":"{{wav}}","suggested":"out.wav"}""")));
    }

    [Fact]
    public void WriteToFolder_CleansTheNameAndRefusesAMissingFolderOrUnlicensedFormat()
    {
        using var h = new Harness();
        var token = h.Blob([7, 8]);
        // The slash is dropped from the name, so "a/b.wav" is written as ab.wav inside the folder
        // asked for.
        var written = h.Call("writeToFolder", $$"""{"folder":"{{h.DataDir}}","name":"a/b.wav","token":"{{token}}"}""");
        Assert.Equal("ab.wav", written["name"]!.GetValue<string>());
        Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(h.PathTo("ab.wav")));
        Assert.Equal("Folder not found",
            Error(() => h.Call("writeToFolder", $$"""{"folder":"{{h.PathTo("none")}}","name":"a.wav","token":"{{token}}"}""")));
        // OGG is refused without a licence, as MP3 is.
        Assert.Equal("registration-required",
            Error(() => h.Call("writeToFolder", $$"""{"folder":"{{h.DataDir}}","name":"a.ogg","token":"{{token}}"}""")));
    }

    [Fact]
    public void PickSave_RefusesAnUnlicensedFormatBeforeTheDialog()
    {
        using var h = new Harness();
        // The licence check throws before any dialog is shown.
        Assert.Equal("registration-required", Error(() => h.Call("pickSave", """{"suggested":"song.wav","format":"flac"}""")));
    }

    [Fact]
    public void ParseSpec_ReadsNumbersOrNumericStringsAndRefusesUnknownFormats()
    {
        // The format name is folded to lower case, "8000" is read as a number, and a bitrate of
        // "x" falls back to 0.
        var spec = NativeTools.ParseSpec(JsonNode.Parse("""{"format":"WAVALAW","sampleRate":"8000","channels":1,"bitrate":"x"}"""));
        Assert.Equal(new ConvertSpec("wavalaw", 8000, 1, 0, 0), spec);
        // The a-law variant still writes a .wav file, while m4a keeps its own extension.
        Assert.Equal("wav", spec.Ext);
        Assert.Equal("m4a", NativeTools.ParseSpec(JsonNode.Parse("""{"format":"m4a"}""")).Ext);
        Assert.StartsWith("Unsupported format", Error(() => NativeTools.ParseSpec(JsonNode.Parse("""{"format":"aiff"}"""))));
        // Both an unknown format and a missing one are refused.
        Assert.StartsWith("Unsupported format", Error(() => NativeTools.ParseSpec(new JsonObject())));
    }

    [Fact]
    public void SaveFilters_PutTheFiveExportFormatsBeforeProjectAndSession()
    {
        var filter = AudioFormats.AllSaveFilter().Split('|');
        // The fourteen parts form seven description and pattern pairs, so the odd indexes hold the
        // patterns.
        Assert.Equal(14, filter.Length);
        Assert.Equal(["*.wav", "*.mp3", "*.flac", "*.ogg", "*.m4a", "*.wsmith", "*.amss"], filter.Where((_, i) => i % 2 == 1));
        // The filter index counts from 1: wav is 1, mp3 2, flac 3, ogg 4.
        Assert.Equal("ogg", AudioFormats.IdFromFilterIndex(4));
        // Extensions match with their dot and in any case.
        Assert.Equal("flac", AudioFormats.IdFromExt(".FLAC"));
        Assert.Equal("wsmith", AudioFormats.IdFromExt(".wsmith"));
        Assert.EndsWith("All files|*.*", AudioFormats.OpenFilter("WaveSmith"));
        Assert.Equal("WAV G.726|*.wav", NativeTools.SaveFilter("g726"));
    }
}
