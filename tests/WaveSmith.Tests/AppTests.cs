/*
 * Checks the desktop host end to end. One test runs WaveSmith.exe under mono and plays the page
 * through the WebView2 stub's standard input and output. The other tests drive the host in process
 * through Harness.Call and read each reply as JSON. The process test passes files on the command
 * line, moves bytes through the native.wavesmith.local URLs and calls methods by id. Several
 * in-process tests build a second Harness on the same data folder to show which settings, window
 * state and recent files survive a restart.
 */
using System.Diagnostics;
using System.Drawing;
using WaveSmith.Desktop;

namespace WaveSmith.Tests;

public class AppTests
{
    [Fact]
    public void Start_HandsFilesOnAndBridgesThePageToTheHost()
    {
        using var h = new Harness();
        var wav = h.Tone("tone.wav");
        // All three streams are redirected so the test can act as the page and read every line the
        // form posts.
        var info = new ProcessStartInfo("mono")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "WaveSmith.exe"));
        info.ArgumentList.Add(wav);
        info.ArgumentList.Add(h.PathTo("missing.wav"));
        // The app's data goes under the harness folder; getAppInfo later reports that path with a
        // WaveSmith folder appended.
        info.EnvironmentVariables["XDG_DATA_HOME"] = h.DataDir;
        using var app = Process.Start(info)!;
        // Standard error is read and dropped so a full error pipe cannot stall the app.
        app.ErrorDataReceived += (_, _) => { };
        app.BeginErrorReadLine();
        // Reads the next output line and kills the app after 30 seconds without one. The stream
        // then ends with null, which becomes EndOfStreamException instead of a hang.
        string Line()
        {
            var line = app.StandardOutput.ReadLineAsync();
            if (!line.Wait(30000)) app.Kill();
            return line.Result ?? throw new EndOfStreamException();
        }
        // Writes one page message and parses the next line as its reply. This only works because
        // each call made here gets exactly one answer line.
        JsonNode Send(string line)
        {
            app.StandardInput.WriteLine(line);
            return JsonNode.Parse(Line())!;
        }

        // The form posts bootstrap first, then openFiles. The missing second argument is left out,
        // so only the existing tone arrives.
        Assert.Equal("bootstrap", JsonNode.Parse(Line())!["event"]!.GetValue<string>());
        var files = JsonNode.Parse(Line())!;
        Assert.Equal("openFiles", files["event"]!.GetValue<string>());
        var opened = Assert.Single(files["files"]!.AsArray())!;
        Assert.Equal(wav, opened["path"]!.GetValue<string>());

        var copy = h.PathTo("copy.wav");
        // The URL carries the token that openFiles gave. Naming a target file makes the stub save
        // the body there, and the status line reads "200 <length>".
        app.StandardInput.WriteLine($"GET https://native.wavesmith.local/file/{opened["token"]} {copy}");
        Assert.StartsWith("200 ", Line());
        Assert.Equal(File.ReadAllBytes(wav), File.ReadAllBytes(copy));
        // An unknown blob gets a 404 with an empty body.
        app.StandardInput.WriteLine("GET https://native.wavesmith.local/blob/unknown");
        Assert.Equal("404 0", Line());

        var appInfo = Send("""{"id":1,"method":"getAppInfo","args":{}}""");
        Assert.Equal(1, appInfo["id"]!.GetValue<int>());
        // The in-process harness reports DataDir itself, but the launched app nests its data in a
        // WaveSmith folder under XDG_DATA_HOME.
        Assert.Equal(System.IO.Path.Combine(h.DataDir, "WaveSmith"), appInfo["result"]!["dataDir"]!.GetValue<string>());

        // Posting a blob yields two lines: the status, then a JSON body with the new token that
        // writeToFolder uses next.
        app.StandardInput.WriteLine("POST https://native.wavesmith.local/blob " + wav);
        Assert.StartsWith("200 ", Line());
        var token = JsonNode.Parse(Line())!["token"]!.GetValue<string>();
        var args = new JsonObject { ["folder"] = h.DataDir, ["name"] = "out.wav", ["token"] = token };
        var written = Send(new JsonObject { ["id"] = 2, ["method"] = "writeToFolder", ["args"] = args }.ToJsonString());
        Assert.Equal(File.ReadAllBytes(wav), File.ReadAllBytes(written["result"]!["path"]!.GetValue<string>()));

        // An unknown method comes back as an error reply under the same id.
        Assert.Equal("Unknown native method: nope", Send("""{"id":3,"method":"nope","args":{}}""")["error"]!.GetValue<string>());
        // The file opened from the command line already heads the recent list.
        Assert.Equal(wav, Send("""{"id":4,"method":"getRecent"}""")["result"]![0]!["path"]!.GetValue<string>());

        // Closing standard input makes the stub wait for outstanding answers and then close the
        // form, so the app has to exit on its own with code 0.
        app.StandardInput.Close();
        Assert.True(app.WaitForExit(30000));
        Assert.Equal(0, app.ExitCode);
    }

    [Fact]
    public void Settings_ApplyTheThemeAndAreReadBackAfterARestart()
    {
        using var h = new Harness();
        Assert.Equal("WaveSmith", h.Form.Text);
        var dark = h.Form.BackColor;
        const string values = """
            {"lang":"de","autoBackup":true,"checkYoutubeUpdatesOnStartup":false,"convertFormat":"flac",
             "convertRate":48000,"convertChannels":"1","convertDepth":24,"convertBitrate":"192","recDeviceId":"mic",
             "recKind":"loopback","recMixId":"out","recMixLayout":"split","recRate":44100}
            """;
        // The first call writes settings of every kind and the second sends only the theme, so the
        // check below also shows that a partial update keeps the earlier keys.
        h.Call("setSettings", values);
        h.Call("setSettings", """{"theme":"light"}""");
        Assert.Equal(SystemColors.Window, h.Form.BackColor);
        Assert.NotEqual(dark, h.Form.BackColor);

        // A second Harness on the same data folder acts as a restart.
        using var restarted = new Harness(h.DataDir);
        Assert.Equal(SystemColors.Window, restarted.Form.BackColor);
        var settings = restarted.Call("getSettings");
        Assert.Equal("light", settings["theme"]!.GetValue<string>());
        // Each value is compared in NativeHost.NodeString form, as the host renders it.
        foreach (var pair in JsonNode.Parse(values)!.AsObject())
            Assert.Equal(NativeHost.NodeString(pair.Value), NativeHost.NodeString(settings[pair.Key]));
    }

    [Fact]
    public void AlwaysOnTop_ChangesTheWindowAndHoldsAtTheNextStart()
    {
        using var h = new Harness();
        Assert.False(h.Form.TopMost);
        // TopMost follows the call at once and is stored, so the restarted window opens on top
        // too.
        h.Call("setAlwaysOnTop", """{"value":true}""");
        Assert.True(h.Form.TopMost);
        using var restarted = new Harness(h.DataDir);
        Assert.True(restarted.Form.TopMost);
        Assert.True(restarted.Call("getSettings")["alwaysOnTop"]!.GetValue<bool>());
    }

    [Fact]
    public void Recent_ListsNewestFirstOncePerFileAndSkipsMissingFiles()
    {
        using var h = new Harness();
        var a = h.Tone("a.wav");
        var b = h.Tone("b.wav");
        // The test opens a, remembers b and a missing file, then remembers a again. The result is
        // a before b, a listed once, and the missing file dropped.
        h.Call("openPath", $$"""{"path":"{{a}}"}""");
        h.Call("rememberFile", $$"""{"path":"{{b}}"}""");
        h.Call("rememberFile", $$"""{"path":"{{h.PathTo("missing.wav")}}"}""");
        h.Call("rememberFile", $$"""{"path":"{{a}}"}""");
        var recent = h.Call("getRecent").AsArray();
        Assert.Equal([a, b], recent.Select(r => r!["path"]!.GetValue<string>()));
        Assert.Equal("a.wav", recent[0]!["name"]!.GetValue<string>());
        // A fresh AppStore on the folder reads the same order, so the list is stored on disk.
        Assert.Equal([a, b], new AppStore(h.DataDir).Recent().Select(r => r.Path));
    }

    [Fact]
    public void Autosave_GivesBackTheBytesWritten()
    {
        using var h = new Harness();
        // With nothing saved yet, readAutosave gives an empty object.
        Assert.Empty(h.Call("readAutosave").AsObject());
        var bytes = File.ReadAllBytes(h.Tone("take.wav"));
        h.Call("writeAutosave", $$"""{"token":"{{h.Blob(bytes)}}"}""");
        var token = h.Call("readAutosave")["token"]!.GetValue<string>();
        // The autosave comes back under a token whose file holds exactly the bytes written.
        Assert.True(h.Host.TryGetFile(token, out var path));
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    [Fact]
    public void AppInfo_NamesTheProductVersionAndLicence()
    {
        using var h = new Harness();
        var info = h.Call("getAppInfo");
        Assert.Equal("WaveSmith", info["name"]!.GetValue<string>());
        Assert.Equal("10.9.1", info["version"]!.GetValue<string>());
        Assert.Equal(BrandConfiguration.Current.WebsiteUrl, info["websiteUrl"]!.GetValue<string>());
        Assert.Equal(h.DataDir, info["dataDir"]!.GetValue<string>());
        Assert.Equal("WaveSmith", info["brand"]!["name"]!.GetValue<string>());
        Assert.False(info["license"]!["registered"]!.GetValue<bool>());
    }

    [Fact]
    public void Licence_StartsUnregisteredAndAWrongCodeStoresNothing()
    {
        using var h = new Harness();
        Assert.False(h.Call("licenseStatus")["fullVersion"]!.GetValue<bool>());
        // Settings are compared before and after, so a rejected code must leave them untouched.
        // The code is padded with spaces and still gets invalid-key.
        var before = h.Store.Settings();
        var reply = h.Call("registerLicense", """{"code":"  not-a-code  "}""");
        Assert.False(reply["ok"]!.GetValue<bool>());
        Assert.Equal("invalid-key", reply["error"]!.GetValue<string>());
        Assert.Equal(before, h.Store.Settings());
        Assert.False(h.Call("licenseStatus")["registered"]!.GetValue<bool>());
    }
}
