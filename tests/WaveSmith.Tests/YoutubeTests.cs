/*
 * Exercises yt-dlp imports and updater installs through the native host. A loopback HTTP server
 * feeds a WAV file to import jobs, which are started, polled through the harness and cancelled; a
 * system yt-dlp binary is first copied into the managed tools folder. Updater installs run against
 * an in-process handler that answers the release API, the checksum file and the asset download, so
 * each integrity check can be tripped in turn. The last test checks that an execution lease blocks
 * installs and locks the executable until it is disposed.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using WaveSmith.Desktop;

namespace WaveSmith.Tests;

public class YoutubeTests
{
    /// <summary>
    /// The release tag served by the fake API and returned by the version probe, so a successful
    /// install reports it as the installed version.
    /// </summary>
    private const string Tag = "2024.05.06";
    private const string Download = "https://github.com/yt-dlp/yt-dlp-nightly-builds/releases/download/" + Tag + "/";

    /// <summary>Serves one file over HTTP on 127.0.0.1, in chunks with a pause after each.</summary>
    private sealed class MediaServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Url reads back from LocalEndpoint once
        /// the listener has started.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly byte[] _body;
        /// <summary>
        /// Milliseconds slept after each 16384-byte chunk. A 3-second 44.1 kHz stereo 16-bit tone
        /// is about 529,000 bytes, or about 33 chunks, so a pause of 100 stretches the download to
        /// roughly three seconds.
        /// </summary>
        private readonly int _pause;

        public MediaServer(byte[] body, int pause)
        {
            _body = body;
            _pause = pause;
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    // Each connection is served on its own task, so a slow body never holds up a
                    // HEAD probe or a second request.
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/song.wav";

        private void Serve(TcpClient client)
        {
            using (client)
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var head = reader.ReadLine()!.StartsWith("HEAD");
                // Reads the request headers up to the blank line, so the reply is written only
                // after the whole request has been read.
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                // Content-Length is the full body size for HEAD as well as GET. Connection: close
                // tells the client that the body ends when the socket closes.
                var header = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: audio/wav\r\nContent-Length: {_body.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                // Chunks are written until the body runs out; for 40000 bytes that is 16384, 16384
                // and 7232, with a pause after each. A HEAD request skips the loop and gets
                // headers only.
                for (var i = 0; !head && i < _body.Length; i += 16384, Thread.Sleep(_pause))
                    stream.Write(_body, i, Math.Min(16384, _body.Length - i));
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Stopping the listener ends the accept loop; connections already open finish or fail on
        /// their own.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    private sealed class Handler(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every request is answered at once from the given function, with no network. The
            // request is attached so code that reads the response's request URI sees the URI it
            // asked for.
            var response = answer(request.RequestUri!);
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    private static Harness WithYtDlp()
    {
        var h = new Harness();
        // install -D creates the tools folder and sets mode 755, placing the Linux binary under
        // the name the host runs.
        Harness.Run("install", "-D", "-m755", "/usr/bin/yt-dlp", Path.Combine(NativeTools.ToolsDir(h.DataDir), "yt-dlp.exe"));
        return h;
    }

    [Fact]
    public void YoutubeStart_ImportsTheServedFile()
    {
        using var h = WithYtDlp();
        var song = File.ReadAllBytes(h.Tone("song.wav"));
        using var server = new MediaServer(song, 0);
        var status = h.Wait("youtube", h.Call("youtubeStart", $$"""{"url":"{{server.Url}}"}"""));
        Assert.Equal("done", status["state"]!.GetValue<string>());
        // The expected title is the served file name without its extension.
        Assert.Equal("song", status["result"]!["title"]!.GetValue<string>());
        Assert.True(h.Host.TryGetFile(status["result"]!["token"]!.GetValue<string>(), out var path));
        Assert.Equal(song, File.ReadAllBytes(path));
        Assert.Equal(path, h.Call("getRecent")[0]!["path"]!.GetValue<string>());
    }

    [Fact]
    public void YoutubeImport_ReportsProgressBlocksTheUpdaterAndCancels()
    {
        using var h = WithYtDlp();
        using var server = new MediaServer(File.ReadAllBytes(h.Tone("song.wav", seconds: 3)), 100);
        var id = h.Call("youtubeStart", $$"""{"url":"{{server.Url}}"}""")["jobId"]!.GetValue<string>();
        var progress = 0.0;
        // Polls every 100 ms, up to about 20 seconds, until progress is above zero; the range
        // check then shows the download is only partly done.
        for (var i = 0; i < 200 && progress <= 0; i++, Thread.Sleep(100))
            progress = h.Call("youtubeStatus", $$"""{"jobId":"{{id}}"}""")["progress"]!.GetValue<double>();
        Assert.InRange(progress, 0.001, 99.9);
        // The updater refuses to install while a download is using yt-dlp.
        Assert.Equal("download-busy", h.Call("youtubeUpdaterInstall")["error"]!.GetValue<string>());
        Assert.Equal("cancelled", h.Call("youtubeCancel", $$"""{"jobId":"{{id}}"}""")["state"]!.GetValue<string>());
        // Cancelling removes the job's imports folder.
        Assert.False(Directory.Exists(h.PathTo("imports/" + id)));
    }

    [Fact]
    public void YoutubeStart_RefusesAnEmptyOrNonHttpUrlAndAnUnknownJob()
    {
        using var h = new Harness();
        Assert.Equal("Invalid URL", Assert.ThrowsAny<InvalidOperationException>(() => h.Call("youtubeStart", """{"url":""}""")).Message);
        Assert.ThrowsAny<InvalidOperationException>(() => h.Call("youtubeStart", """{"url":"file:///etc/passwd"}"""));
        Assert.ThrowsAny<InvalidOperationException>(() => h.Call("youtubeStatus", """{"jobId":"unknown"}"""));
    }

    [Fact]
    public void UpdaterCheck_EndsInANetworkErrorOffline()
    {
        using var h = WithYtDlp();
        h.Call("youtubeUpdaterCheck");
        var status = h.Call("youtubeUpdaterStatus");
        // Polls for up to about 60 seconds while the check is still running; the test expects no
        // route to the release API.
        for (var i = 0; i < 600 && status["state"]!.GetValue<string>() == "checking"; i++, Thread.Sleep(100))
            status = h.Call("youtubeUpdaterStatus");
        Assert.Equal("network", status["error"]!.GetValue<string>());
        Assert.Equal("2023.03.04", status["installedVersion"]!.GetValue<string>());
    }

    /// <summary>
    /// Lowercase SHA-256 hex with no dashes, the form used by both the checksum file and the
    /// "sha256:" digest field.
    /// </summary>
    private static string Hex(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();

    /// <summary>Installs through a GitHub served by the test: exe is served, published is what the release lists.</summary>
    private static async Task<JsonObject> Install(string dataDir, byte[] exe, byte[] published, long size, string? redirect = null)
    {
        // The sums file also lists a hash of one zero byte for another asset, so the service has
        // to pick the line for yt-dlp.exe by name.
        var sums = Encoding.ASCII.GetBytes(Hex(published) + "  yt-dlp.exe\n" + Hex([0]) + "  yt-dlp_linux\n");
        // Size and digest describe what the release publishes, not what is served, which lets a
        // test make the two disagree.
        var release = new JsonObject
        {
            ["draft"] = false, ["prerelease"] = false, ["tag_name"] = Tag,
            ["html_url"] = "https://github.com/yt-dlp/yt-dlp-nightly-builds/releases/tag/" + Tag,
            ["assets"] = new JsonArray(
                new JsonObject { ["name"] = "yt-dlp.exe", ["browser_download_url"] = Download + "yt-dlp.exe", ["size"] = size, ["digest"] = "sha256:" + Hex(published) },
                new JsonObject { ["name"] = "SHA2-256SUMS", ["browser_download_url"] = Download + "SHA2-256SUMS", ["size"] = sums.Length, ["digest"] = "sha256:" + Hex(sums) }),
        }.ToJsonString();
        HttpResponseMessage Answer(Uri uri)
        {
            if (uri.Host == "api.github.com") return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(release) };
            if (uri.AbsolutePath.EndsWith("SHA2-256SUMS")) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(sums) };
            // The redirect target falls through to this branch because its host is not github.com,
            // so it serves the exe bytes.
            if (redirect is null || uri.Host != "github.com") return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(exe) };
            var moved = new HttpResponseMessage(HttpStatusCode.Redirect);
            moved.Headers.Location = new Uri(redirect);
            return moved;
        }
        // The last argument ignores its inputs and returns Tag.
        var service = new YtDlpUpdateService(dataDir, () => false, new HttpClient(new Handler(Answer)), (_, _) => Task.FromResult(Tag));
        service.Install();
        // Waits until the install has finished, so the status read next is final.
        await service.WaitForIdleAsync();
        return service.Status();
    }

    [Fact]
    public async Task UpdaterInstall_TakesTheOfficialReleaseAndRefusesAnyOther()
    {
        using var h = new Harness();
        var exe = Encoding.ASCII.GetBytes("MZ official build");
        var managed = Path.Combine(NativeTools.ToolsDir(h.DataDir), "yt-dlp.exe");
        // In order: served bytes that do not match the published hash, a listed size one byte
        // larger than the file, and a redirect to a host outside GitHub's asset storage.
        var refusals = new[]
        {
            await Install(h.DataDir, exe, Encoding.ASCII.GetBytes("MZ other build...."), exe.Length),
            await Install(h.DataDir, exe, exe, exe.Length + 1),
            await Install(h.DataDir, exe, exe, exe.Length, "https://downloads.example.com/github-production-release-asset/yt-dlp.exe"),
        };
        foreach (var status in refusals)
            Assert.Equal("integrity", status["error"]!.GetValue<string>());
        Assert.False(File.Exists(managed));

        // A redirect to GitHub's asset host is accepted, and the served bytes land in the tools
        // folder.
        var installed = await Install(h.DataDir, exe, exe, exe.Length,
            "https://objects.githubusercontent.com/github-production-release-asset/1/yt-dlp.exe");
        Assert.Equal("done", installed["state"]!.GetValue<string>());
        Assert.Equal(Tag, installed["installedVersion"]!.GetValue<string>());
        Assert.Equal(exe, File.ReadAllBytes(managed));
    }

    [Fact]
    public async Task Lease_HoldsTheGateAndTheExecutableUntilItIsDisposedOnce()
    {
        using var h = WithYtDlp();
        var tools = NativeTools.ToolsDir(h.DataDir);
        var updater = new YtDlpUpdateService(h.DataDir, () => false);
        var lease = await YtDlpUpdateService.AcquireExecutionLeaseAsync(tools, CancellationToken.None, null);
        Assert.Equal(Path.Combine(tools, "yt-dlp.exe"), lease.Executable);
        Assert.False(updater.Status()["canInstall"]!.GetValue<bool>());
        // While the lease is held, the executable cannot be opened for writing.
        Assert.ThrowsAny<IOException>(() => File.OpenWrite(lease.Executable).Dispose());
        lease.Dispose();
        // A second Dispose is harmless and does not release the gate again.
        lease.Dispose();
        Assert.True(updater.Status()["canInstall"]!.GetValue<bool>());
        using var timeout = new CancellationTokenSource(5000);
        // The 5-second timeout keeps the test from hanging if the first lease had not fully
        // released the gate.
        using var again = await YtDlpUpdateService.AcquireExecutionLeaseAsync(tools, timeout.Token, null);
        Assert.False(updater.Status()["canInstall"]!.GetValue<bool>());
    }
}
