/*
 * Keeps a managed copy of the yt-dlp nightly executable in a tools directory and updates it from
 * the official GitHub release. Check and Install start one background run at a time; the run
 * writes its progress and outcome into fields guarded by a lock, and Status reads them. Each
 * release is read from the GitHub API, and its fixed URLs, sizes and SHA-256 digests are checked.
 * The checksum file and the executable are then downloaded through an allowlisted redirect loop,
 * verified, and the new file is swapped in. A per-directory semaphore serialises installs against
 * the static EnsureManagedAsync and AcquireExecutionLeaseAsync paths, and a lock file serialises
 * them across processes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WaveSmith.Desktop;

sealed class YtDlpUpdateService
{
  private const string Repository = "yt-dlp/yt-dlp-nightly-builds";
  private const string ApiBase = "https://api.github.com/repos/" + Repository + "/releases/";
  private const string ReleaseBase = "https://github.com/" + Repository + "/releases/";
  /// <summary>
  /// Upper bound on the executable download, 128 MiB, enforced against both the declared asset size
  /// and the bytes actually received.
  /// </summary>
  private const long MaximumExecutableBytes = 128L * 1024 * 1024;
  /// <summary>
  /// Cap of 1 MiB for the API JSON and the checksum file, which are buffered fully in memory.
  /// </summary>
  private const int MaximumMetadataBytes = 1024 * 1024;
  /// <summary>
  /// Accepts a date-style tag such as 2024.05.01, optionally followed by a six-digit suffix such as
  /// 2024.05.01.123456.
  /// </summary>
  private static readonly Regex VersionPattern = new(@"^20[0-9]{2}\.[0-9]{2}\.[0-9]{2}(?:\.[0-9]{6})?$",
    RegexOptions.CultureInvariant);
  private static readonly Regex HashPattern = new(@"^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant);
  /// <summary>
  /// One semaphore per full tools path, shared by every instance and by the static entry points, so
  /// only one install or lease holds a directory within the process.
  /// </summary>
  private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
    new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Auto-redirect is off so SendTrustedAsync can validate every hop itself; the infinite timeout
  /// leaves all time limits to the cancellation tokens.
  /// </summary>
  private static readonly HttpClient DefaultHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
  { Timeout = Timeout.InfiniteTimeSpan };
  private readonly string _toolsDir;
  private readonly Func<bool> _isDownloadBusy;
  private readonly HttpClient _http;
  private readonly Func<string, CancellationToken, Task<string>> _probe;
  /// <summary>
  /// Guards every status field below, which the background run writes while Status reads them.
  /// </summary>
  private readonly object _stateGate = new();
  private string _state = "idle";
  private string _installedVersion = "";
  private string _latestVersion = "";
  private double _progress;
  private bool _updateAvailable;
  private string _error = "";
  private string _errorDetails = "";
  private bool _working;
  /// <summary>
  /// The most recent background run; WaitForIdleAsync hands it out so callers can await completion.
  /// </summary>
  private Task _operation = Task.CompletedTask;

  public YtDlpUpdateService(string dataDir, Func<bool> isDownloadBusy, HttpClient? httpClient = null,
    Func<string, CancellationToken, Task<string>>? versionProbe = null)
  {
    // The path is normalised once here, so it matches the keys GateFor uses and the comparison in
    // EnsureManagedCoreAsync.
    _toolsDir = Path.GetFullPath(NativeTools.ToolsDir(dataDir));
    _isDownloadBusy = isDownloadBusy;
    _http = httpClient ?? DefaultHttp;
    // The probe can be replaced; the default runs the executable with --version.
    _probe = versionProbe ?? ProbeVersionAsync;
  }

  public JsonObject Status()
  {
    // The busy callback is invoked before taking the lock, so the callback runs without _stateGate
    // held.
    var busy = _isDownloadBusy();
    lock (_stateGate)
    {
      return new JsonObject
      {
        ["state"] = _state,
        ["installedVersion"] = _installedVersion,
        ["latestVersion"] = _latestVersion,
        ["updateAvailable"] = _updateAvailable,
        ["progress"] = Math.Round(_progress, 1),
        ["error"] = _error,
        ["errorDetails"] = _errorDetails,
        ["canInstall"] = !_working && !busy && GateFor(_toolsDir).CurrentCount > 0,
        ["channel"] = "nightly"
      };
    }
  }

  public JsonObject Check() => Start(install: false);
  public JsonObject Install() => Start(install: true);

  public Task WaitForIdleAsync()
  {
    lock (_stateGate) return _operation;
  }

  private JsonObject Start(bool install)
  {
    // The busy callback matters only for installs; a plain check may run during a download.
    var busy = install && _isDownloadBusy();
    lock (_stateGate)
    {
      // While a run is active the call changes nothing and only reports the current status, so
      // repeated clicks never start a second run.
      if (!_working)
      {
        _error = "";
        _errorDetails = "";
        _progress = 0;
        // A busy download fails the install at once, with no background task started.
        if (busy)
        {
          _state = "error";
          _error = "download-busy";
          return Status();
        }
        _working = true;
        _state = install ? "downloading" : "checking";
        // Task.Run moves the whole network and file work off the caller's thread; _working stays
        // true until RunAsync's finally block clears it.
        _operation = Task.Run(() => RunAsync(install));
      }
    }
    return Status();
  }

  private async Task RunAsync(bool install)
  {
    // Installs get four minutes and checks thirty seconds; expiry surfaces as
    // OperationCanceledException, which ErrorCode maps to "timeout".
    using var timeout = new CancellationTokenSource(install ? TimeSpan.FromMinutes(4) : TimeSpan.FromSeconds(30));
    SemaphoreSlim gate = GateFor(_toolsDir);
    var acquired = false;
    try
    {
      if (install)
      {
        // A zero wait means the install never queues behind a lease or another install; if the
        // semaphore is taken, it fails as busy.
        acquired = await gate.WaitAsync(0, timeout.Token).ConfigureAwait(false);
        if (!acquired || _isDownloadBusy()) throw new ToolUpdateException("download-busy");
      }
      var installed = await InstalledVersionAsync(timeout.Token).ConfigureAwait(false);
      lock (_stateGate) _installedVersion = installed;
      var release = await ReadOfficialReleaseAsync("latest", timeout.Token).ConfigureAwait(false);
      // A missing executable reports an empty version, which always counts as an update being
      // available.
      var available = installed.Length == 0 || CompareVersions(release.Version, installed) > 0;
      lock (_stateGate)
      {
        _installedVersion = installed;
        _latestVersion = release.Version;
        _updateAvailable = available;
        // A check completes here at 100; an install starts at 3 and scales the download progress
        // into the remaining range.
        _progress = install ? 3 : 100;
      }
      if (!install || !available)
      {
        lock (_stateGate) _state = available ? "available" : "current";
        return;
      }
      // The release is read again by its exact tag, and record equality requires every field to
      // match the "latest" answer, so the release cannot change between the two reads.
      var exact = await ReadOfficialReleaseAsync("tags/" + release.Version, timeout.Token).ConfigureAwait(false);
      if (exact != release)
        throw new ToolUpdateException("integrity", "The official release metadata changed during the update.");
      await InstallReleaseAsync(exact, timeout.Token,
        value => { lock (_stateGate) _progress = 3 + value * 0.96; }).ConfigureAwait(false);
      lock (_stateGate)
      {
        _installedVersion = exact.Version;
        _updateAvailable = false;
        _state = "done";
        _progress = 100;
      }
    }
    catch (Exception ex)
    {
      lock (_stateGate)
      {
        _state = "error";
        _error = ErrorCode(ex);
        // The exception message is filtered before display to strip control characters and cap its
        // length.
        _errorDetails = SafeDetails(ex.Message);
      }
    }
    finally
    {
      // The semaphore is released only if this run took it, since checks never acquire it.
      if (acquired) gate.Release();
      lock (_stateGate) _working = false;
    }
  }

  private async Task<string> InstalledVersionAsync(CancellationToken ct)
  {
    var executable = ManagedExecutable(_toolsDir);
    RejectReparsePoints(executable);
    if (!File.Exists(executable)) return "";
    // Holding a read-sharing handle stops other writers from replacing or deleting the file while
    // the probe runs it.
    using var file = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
    return (await _probe(executable, ct).ConfigureAwait(false)).Trim();
  }

  /// <summary>
  /// Blocks until the directory's semaphore is free, then installs the latest release only if no
  /// executable exists yet, and returns its path.
  /// </summary>
  internal static async Task<string> EnsureManagedAsync(string toolsDir, CancellationToken ct,
    Action<double>? progress)
  {
    var root = Path.GetFullPath(toolsDir);
    var gate = GateFor(root);
    await gate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      return await EnsureManagedCoreAsync(root, ct, progress).ConfigureAwait(false);
    }
    finally
    {
      gate.Release();
    }
  }

  /// <summary>
  /// Like EnsureManagedAsync, but on success the held semaphore and an open read-sharing handle on
  /// the executable pass to the returned lease instead of being released.
  /// </summary>
  internal static async Task<YtDlpExecutionLease> AcquireExecutionLeaseAsync(string toolsDir,
    CancellationToken ct, Action<double>? progress)
  {
    var root = Path.GetFullPath(toolsDir);
    var gate = GateFor(root);
    await gate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      var executable = await EnsureManagedCoreAsync(root, ct, progress).ConfigureAwait(false);
      RejectReparsePoints(executable);
      var file = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
      return new YtDlpExecutionLease(executable, file, gate);
    }
    catch
    {
      // On any failure the lease is never built, so the semaphore taken above must be released
      // here.
      gate.Release();
      throw;
    }
  }

  private static async Task<string> EnsureManagedCoreAsync(string root, CancellationToken ct,
    Action<double>? progress)
  {
    var dest = ManagedExecutable(root);
    RejectReparsePoints(dest);
    if (File.Exists(dest))
    {
      // An existing file counts as ready; this path never compares versions.
      progress?.Invoke(100);
      return dest;
    }
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeout.CancelAfter(TimeSpan.FromMinutes(4));
    // The constructor derives its tools directory from the parent folder; the check below makes
    // sure that derived path equals root, so the install writes only into the directory the caller
    // named.
    var service = new YtDlpUpdateService(Path.GetDirectoryName(root)!, () => false);
    if (!string.Equals(service._toolsDir, root, StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("The download tool path is not the managed tools directory.");
    var release = await service.ReadOfficialReleaseAsync("latest", timeout.Token).ConfigureAwait(false);
    await service.InstallReleaseAsync(release, timeout.Token, progress).ConfigureAwait(false);
    return dest;
  }

  private async Task InstallReleaseAsync(OfficialRelease release, CancellationToken ct, Action<double>? progress)
  {
    var root = _toolsDir;
    // The check runs before and after creating the directory, so a link planted at either moment
    // is rejected.
    RejectReparsePoints(root);
    Directory.CreateDirectory(root);
    RejectReparsePoints(root);
    var dest = ManagedExecutable(root);
    // The stage and backup files use random names in the same directory, so the swap below stays
    // on one volume and cannot collide with leftovers.
    var stage = Path.Combine(root, ".yt-dlp-" + Guid.NewGuid().ToString("N") + ".exe");
    var backup = Path.Combine(root, ".yt-dlp-previous-" + Guid.NewGuid().ToString("N") + ".exe");
    // The lock file is held with no sharing for the whole install, so a second application
    // instance fails fast as busy.
    using var updateLock = OpenUpdateLock(root);
    try
    {
      var checksums = await GetBoundedAsync(release.ChecksumsUrl, MaximumMetadataBytes, ct).ConfigureAwait(false);
      // The checksum list must hash to the digest the API published for it before its contents are
      // trusted.
      RequireHash(checksums, release.ChecksumsSha256);
      var checksumText = Encoding.UTF8.GetString(checksums);
      // Both the checksum list and the API digest must name the same hash for yt-dlp.exe, so the
      // two sources have to agree.
      if (!ExactExecutableChecksum(checksumText).Equals(release.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
        throw new ToolUpdateException("integrity", "The release digest and official checksum list disagree.");
      await DownloadExecutableAsync(release, stage, ct, progress).ConfigureAwait(false);
      // The staged file is run once, and its reported version must equal the release tag before it
      // may replace the current executable.
      var version = (await _probe(stage, ct).ConfigureAwait(false)).Trim();
      if (version != release.Version)
        throw new ToolUpdateException("integrity", "The downloaded tool reported a different version.");
      ct.ThrowIfCancellationRequested();
      RejectReparsePoints(dest);
      // The busy state is checked again right before the swap, because a download may have started
      // during the transfer.
      if (_isDownloadBusy()) throw new ToolUpdateException("download-busy");
      try
      {
        // File.Replace keeps the old file at the backup path; it is deleted once the swap is done.
        if (File.Exists(dest)) File.Replace(stage, dest, backup, true);
        else File.Move(stage, dest);
      }
      catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
      {
        throw new ToolUpdateException("download-busy",
          "The component is still in use. Finish the download and try again.", ex);
      }
      TryDeleteStage(backup);
      // The swap has already succeeded here, so an exception from the callback must not turn the
      // result into an error.
      try { progress?.Invoke(100); } catch { }
    }
    finally
    {
      // After a successful move the stage path no longer exists; otherwise this removes the
      // partial or rejected download.
      TryDeleteStage(stage);
    }
  }

  private async Task<OfficialRelease> ReadOfficialReleaseAsync(string suffix, CancellationToken ct)
  {
    // Only "latest" or "tags/" followed by a valid version may be put into the API path.
    if (suffix != "latest")
    {
      if (!suffix.StartsWith("tags/", StringComparison.Ordinal)) throw new ArgumentException("Invalid release query.");
      ValidateVersion(suffix[5..]);
    }
    var data = await GetBoundedAsync(new Uri(ApiBase + suffix), MaximumMetadataBytes, ct).ConfigureAwait(false);
    using var document = JsonDocument.Parse(data);
    var root = document.RootElement;
    // Drafts and prereleases are rejected; a missing property throws KeyNotFoundException, which
    // maps to "integrity".
    if (root.GetProperty("draft").GetBoolean() || root.GetProperty("prerelease").GetBoolean())
      throw new ToolUpdateException("integrity", "GitHub did not return a published official release.");
    var tag = root.GetProperty("tag_name").GetString() ?? "";
    ValidateVersion(tag);
    // The release page URL must be exactly the official repository's tag page for this tag.
    if (root.GetProperty("html_url").GetString() != ReleaseBase + "tag/" + tag)
      throw new ToolUpdateException("integrity", "The release is not from the official repository.");
    var assets = root.GetProperty("assets").EnumerateArray().ToArray();
    var executable = FindAsset(assets, "yt-dlp.exe");
    var checksums = FindAsset(assets, "SHA2-256SUMS");
    // The download URLs are built from the validated tag, and the API's values must equal them
    // exactly, so a download can never go to a URL taken from the response.
    var executableUrl = ReleaseBase + "download/" + tag + "/yt-dlp.exe";
    var checksumsUrl = ReleaseBase + "download/" + tag + "/SHA2-256SUMS";
    if (executable.GetProperty("browser_download_url").GetString() != executableUrl ||
        checksums.GetProperty("browser_download_url").GetString() != checksumsUrl)
      throw new ToolUpdateException("integrity", "The release assets do not match the official tag.");
    var size = executable.GetProperty("size").GetInt64();
    // Each declared size must be positive and within its cap; the executable size is later
    // enforced byte for byte.
    if (size <= 0 || size > MaximumExecutableBytes || checksums.GetProperty("size").GetInt64() is <= 0 or > MaximumMetadataBytes)
      throw new ToolUpdateException("integrity", "The official update exceeds its allowed size.");
    return new OfficialRelease(tag, new Uri(executableUrl), new Uri(checksumsUrl),
      ReadDigest(executable), ReadDigest(checksums), size);
  }

  private async Task DownloadExecutableAsync(OfficialRelease release, string stage, CancellationToken ct,
    Action<double>? progress)
  {
    using var response = await SendTrustedAsync(release.ExecutableUrl, ct).ConfigureAwait(false);
    // A Content-Length header, when present, must equal the declared asset size; without one, the
    // loop below enforces the size.
    if (response.Content.Headers.ContentLength is { } length && length != release.Size)
      throw new ToolUpdateException("integrity", "The download size differs from the official release metadata.");
    using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
    // CreateNew fails if the random stage name already exists, so an existing file is never
    // overwritten.
    using var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None,
      81920, FileOptions.Asynchronous);
    using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    var buffer = new byte[81920];
    long received = 0;
    int read;
    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
    {
      received += read;
      // The download stops as soon as it passes the declared size, before any excess bytes are
      // hashed or written.
      if (received > release.Size || received > MaximumExecutableBytes)
        throw new ToolUpdateException("integrity", "The update exceeded its declared size.");
      digest.AppendData(buffer, 0, read);
      await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
      // Reports percent of the declared size; for example, 5,000,000 of 20,000,000 bytes reports
      // 25.
      progress?.Invoke(100.0 * received / release.Size);
    }
    // Both checks happen only after the stream ends, so a short download fails on size even when
    // no single read was too large.
    if (received != release.Size ||
        !Convert.ToHexString(digest.GetHashAndReset()).Equals(release.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
      throw new ToolUpdateException("integrity", "The downloaded tool failed its official SHA-256 or size check.");
    await output.FlushAsync(ct).ConfigureAwait(false);
    // The data is flushed to the OS and then to disk, so the file about to be swapped in is fully
    // durable.
    output.Flush(flushToDisk: true);
  }

  private async Task<byte[]> GetBoundedAsync(Uri uri, int maximum, CancellationToken ct)
  {
    using var response = await SendTrustedAsync(uri, ct).ConfigureAwait(false);
    if (response.Content.Headers.ContentLength is { } length && length > maximum)
      throw new ToolUpdateException("integrity", "GitHub returned an oversized response.");
    using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
    using var output = new MemoryStream();
    var buffer = new byte[16 * 1024];
    int count;
    while ((count = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
    {
      // The cap is enforced on bytes actually read, because a response may carry no Content-Length
      // header.
      if (output.Length + count > maximum)
        throw new ToolUpdateException("integrity", "GitHub returned an oversized response.");
      output.Write(buffer, 0, count);
    }
    return output.ToArray();
  }

  private async Task<HttpResponseMessage> SendTrustedAsync(Uri uri, CancellationToken ct)
  {
    var redirects = 0;
    // Redirects are followed by hand, up to six requests in total, and each target is validated
    // before it is sent.
    while (redirects < 6)
    {
      ValidateOfficialUri(uri);
      using var request = new HttpRequestMessage(HttpMethod.Get, uri);
      request.Headers.UserAgent.ParseAdd(ProductRelease.UserAgent);
      // Only API requests ask for the GitHub JSON media type; asset downloads send just the user
      // agent.
      if (uri.Host == "api.github.com") request.Headers.Accept.ParseAdd("application/vnd.github+json");
      var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
      try
      {
        var finalUri = response.RequestMessage?.RequestUri;
        // If the HTTP client followed a redirect itself, the URL it finally reached must pass the
        // same allowlist.
        if (finalUri is not null) ValidateOfficialUri(finalUri);
        var status = (int)response.StatusCode;
        if (status is 301 or 302 or 303 or 307 or 308)
        {
          var next = response.Headers.Location ??
            throw new ToolUpdateException("integrity", "GitHub returned an empty redirect.");
          // A relative Location resolves against the current URL before it is validated.
          uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
          ValidateOfficialUri(uri);
          response.Dispose();
          redirects++;
          continue;
        }
        if (!response.IsSuccessStatusCode)
          throw new HttpRequestException("GitHub could not provide the component update (HTTP " + status + ").");
        // On success the caller owns the response and must dispose it; every other path disposes
        // it here.
        return response;
      }
      catch
      {
        response.Dispose();
        throw;
      }
    }
    throw new ToolUpdateException("integrity", "GitHub returned too many redirects.");
  }

  private static void ValidateOfficialUri(Uri uri)
  {
    // Requires absolute HTTPS on the default port, with no user info and no fragment.
    if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort ||
        uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
      throw new ToolUpdateException("integrity", "Only official HTTPS component URLs are allowed.");
    // Each allowed host is tied to one path prefix: the repository's release API, its download
    // paths, or GitHub's release-asset storage.
    var allowed = uri.Host switch
    {
      "api.github.com" => uri.AbsolutePath.StartsWith("/repos/yt-dlp/yt-dlp-nightly-builds/releases/", StringComparison.Ordinal),
      "github.com" => uri.AbsolutePath.StartsWith("/yt-dlp/yt-dlp-nightly-builds/releases/download/", StringComparison.Ordinal),
      "release-assets.githubusercontent.com" or "objects.githubusercontent.com" => uri.AbsolutePath.StartsWith("/github-production-release-asset/", StringComparison.Ordinal),
      _ => false
    };
    if (!allowed)
      throw new ToolUpdateException("integrity", "The update attempted to use an unapproved host or repository.");
  }

  private static async Task<string> ProbeVersionAsync(string path, CancellationToken ct)
  {
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeout.CancelAfter(TimeSpan.FromSeconds(8));
    using var process = new Process
    {
      StartInfo = new ProcessStartInfo(path)
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        WorkingDirectory = Path.GetDirectoryName(path)
      }
    };
    // The arguments keep user configuration and plugin directories out of the probe, so only the
    // binary's own version is printed.
    process.StartInfo.ArgumentList.Add("--ignore-config");
    process.StartInfo.ArgumentList.Add("--no-plugin-dirs");
    process.StartInfo.ArgumentList.Add("--version");
    try
    {
      if (!process.Start()) throw new InvalidOperationException("The download tool could not start.");
      // Both output streams are drained at once and capped at 4096 characters, so a full pipe
      // cannot stall the process and a flood of output cannot exhaust memory.
      var standardOutput = ReadTextBoundedAsync(process.StandardOutput, 4096, timeout.Token);
      var standardError = ReadTextBoundedAsync(process.StandardError, 4096, timeout.Token);
      await Task.WhenAll(process.WaitForExitAsync(timeout.Token), standardOutput, standardError)
        .ConfigureAwait(false);
      if (process.ExitCode != 0) throw new InvalidOperationException("The download tool could not report its version.");
      return (await standardOutput.ConfigureAwait(false)).Trim();
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      throw new TimeoutException("The download tool version check timed out.");
    }
    finally
    {
      // The process is always killed, then reaped for up to two seconds; Id throws
      // InvalidOperationException if the process never started, which is ignored.
      NativeTools.TryKill(process);
      using var reapTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
      try { if (process.Id > 0) await process.WaitForExitAsync(reapTimeout.Token).ConfigureAwait(false); }
      catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException)
      {
      }
    }
  }

  private static async Task<string> ReadTextBoundedAsync(StreamReader reader, int maximum, CancellationToken ct)
  {
    var text = new StringBuilder();
    var buffer = new char[512];
    int count;
    while ((count = await reader.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
    {
      // Fails as soon as the total would pass the cap, rather than truncating the text.
      if (text.Length + count > maximum) throw new InvalidDataException("The tool version response was oversized.");
      text.Append(buffer, 0, count);
    }
    return text.ToString();
  }

  private static JsonElement FindAsset(JsonElement[] assets, string name)
  {
    // The name must match exactly one asset, so both duplicate and missing assets are rejected.
    var matches = assets.Where(asset => asset.GetProperty("name").GetString() == name).ToArray();
    if (matches.Length != 1)
      throw new ToolUpdateException("integrity", "The release is missing a unique " + name + " asset.");
    return matches[0];
  }

  private static string ReadDigest(JsonElement asset)
  {
    var digest = asset.GetProperty("digest").GetString() ?? "";
    // The API digest must be "sha256:" followed by 64 hex digits; it is returned lowercased
    // without the prefix.
    if (!digest.StartsWith("sha256:", StringComparison.Ordinal) || !HashPattern.IsMatch(digest[7..]))
      throw new ToolUpdateException("integrity", "The release has no required SHA-256 digest.");
    return digest[7..].ToLowerInvariant();
  }

  private static void RequireHash(byte[] value, string expected)
  {
    if (!Convert.ToHexString(SHA256.HashData(value)).Equals(expected, StringComparison.OrdinalIgnoreCase))
      throw new ToolUpdateException("integrity", "The official checksum file failed its integrity check.");
  }

  private static string ExactExecutableChecksum(string text)
  {
    // Accepts lines of the form "<64 hex><spaces or tabs>[*]yt-dlp.exe" after removing a trailing
    // CR; other file names do not match, and the entry must appear exactly once.
    var matches = text.Split('\n')
      .Select(line => Regex.Match(line.TrimEnd('\r'),
        @"^([a-fA-F0-9]{64})[ \t]+\*?yt-dlp\.exe$", RegexOptions.CultureInvariant))
      .Where(match => match.Success).ToArray();
    if (matches.Length != 1)
      throw new ToolUpdateException("integrity", "The checksum list has no unique Windows x64 entry.");
    return matches[0].Groups[1].Value.ToLowerInvariant();
  }

  private static void ValidateVersion(string value)
  {
    // The first ten characters must also be a real calendar date, so 2024.02.30 fails even though
    // it fits the pattern.
    if (!VersionPattern.IsMatch(value) ||
        !DateTime.TryParseExact(value[..10], "yyyy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
      throw new ToolUpdateException("integrity", "The download tool release version is invalid.");
  }

  private static int CompareVersions(string left, string right)
  {
    ValidateVersion(left);
    ValidateVersion(right);
    // Tags without a suffix are padded to the same fixed width, so ordinal order matches time
    // order; 2024.05.01 becomes 2024.05.01.000000, which sorts before 2024.05.01.123456.
    var a = left.Length == 10 ? left + ".000000" : left;
    var b = right.Length == 10 ? right + ".000000" : right;
    return string.CompareOrdinal(a, b);
  }

  private static string ManagedExecutable(string root) =>
    Path.Combine(Path.GetFullPath(root), "yt-dlp.exe");

  private static SemaphoreSlim GateFor(string root) =>
    Gates.GetOrAdd(Path.GetFullPath(root), _ => new SemaphoreSlim(1, 1));

  private static FileStream OpenUpdateLock(string root)
  {
    var lockPath = Path.Combine(root, ".yt-dlp-update.lock");
    RejectReparsePoints(lockPath);
    try
    {
      // FileShare.None makes a second opener, including another process, fail with IOException,
      // which is reported as busy; the lock file is left in place afterwards.
      return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    catch (IOException ex)
    {
      throw new ToolUpdateException("download-busy", "Another application instance is updating the component.", ex);
    }
  }

  private static void RejectReparsePoints(string path)
  {
    var current = Path.GetFullPath(path);
    // Walks from the path up through each parent to the volume root, checking only components that
    // exist, so a link anywhere in the chain is refused.
    while (!string.IsNullOrEmpty(current))
    {
      if (File.Exists(current) || Directory.Exists(current))
      {
        var attributes = File.GetAttributes(current);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
          throw new ToolUpdateException("integrity",
            "The component cache cannot contain symbolic links or redirected directories.");
      }
      current = Path.GetDirectoryName(current)!;
    }
  }

  private static void TryDeleteStage(string path)
  {
    // A failed cleanup leaves a randomly named file behind instead of failing an update that
    // otherwise succeeded.
    try { if (File.Exists(path)) File.Delete(path); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
  }

  private static string SafeDetails(string text) =>
    new string(text.Where(c => !char.IsControl(c) || c is '\r' or '\n' or '\t').Take(600).ToArray());

  /// <summary>
  /// Arms are tried in order: known codes win first, and TaskCanceledException from HttpClient
  /// timeouts matches the OperationCanceledException arm as "timeout".
  /// </summary>
  private static string ErrorCode(Exception ex) => ex switch
  {
    ToolUpdateException known => known.Code,
    OperationCanceledException or TimeoutException => "timeout",
    HttpRequestException => "network",
    UnauthorizedAccessException => "permission",
    InvalidDataException or JsonException or KeyNotFoundException or FormatException => "integrity",
    IOException => "file-access",
    _ => "update-failed"
  };

  /// <summary>
  /// Value equality over all six fields is what lets RunAsync compare the "latest" and tagged
  /// reads.
  /// </summary>
  private sealed record OfficialRelease(string Version, Uri ExecutableUrl, Uri ChecksumsUrl,
    string ExecutableSha256, string ChecksumsSha256, long Size);

  /// <summary>
  /// The message falls back to the code itself, so the error details are never empty.
  /// </summary>
  private sealed class ToolUpdateException(string code, string? message = null, Exception? inner = null)
    : Exception(message ?? code, inner)
  {
    public string Code { get; } = code;
  }

}
