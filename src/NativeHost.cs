/*
 * Dispatches named JSON requests from a front end to native desktop work: file dialogs, writing
 * exported bytes, settings, autosave, license checks, YouTube import, conversion, extraction and
 * recording. Files and byte payloads cross the boundary as opaque tokens: RegisterFile and
 * RegisterBytes map a fresh GUID string to a full path or a byte array, and later calls such as
 * SaveFile, WriteToFolder and WriteAutosave look the bytes up by that token. Handle picks a
 * private handler by method name, and the handler reads its arguments with Str, Bool and
 * OptionalBool. Dialogs and form changes go through OnUi, which moves them onto the form's thread
 * when needed. Before bytes are written, RequireSavedFile asks the license service to allow the
 * target format.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace WaveSmith.Desktop;

internal sealed class NativeHost
{
    private readonly MainForm _form;
    private readonly AppStore _store;
    private readonly YoutubeImport _youtube;
    private readonly YtDlpUpdateService _youtubeUpdater;
    private readonly AudioConvert _convert;
    private readonly WasapiRecorder _rec;
    private readonly AudioExtract _extract;
    private readonly ProductLicenseService _license;
    private readonly BrandConfiguration _brand;
    /// <summary>
    /// Byte payloads keyed by token, filled by RegisterBytes and read by SaveFile, WriteToFolder
    /// and WriteAutosave; concurrent because tokens can be added from the caller's thread and from
    /// the UI thread via OnUi.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _blobs = new();
    /// <summary>
    /// Token to absolute path; RegisterFile stores Path.GetFullPath, so a relative input is
    /// resolved against the current directory at registration time.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _fileTokens = new();

    public NativeHost(MainForm form, AppStore store)
    {
        _form = form;
        _store = store;
        _brand = form.Brand;
        _license = new ProductLicenseService(_brand, store);
        // YoutubeImport and WasapiRecorder get RegisterFile as a callback so the files they
        // produce receive tokens the front end can use.
        _youtube = new YoutubeImport(store.DataDir, RegisterFile, path => store.RememberFile(path));
        // The updater gets a delegate that reads _youtube.IsBusy when it is called, so it sees the
        // import's current busy state rather than a value taken at construction.
        _youtubeUpdater = new YtDlpUpdateService(store.DataDir, () => _youtube.IsBusy);
        _convert = new AudioConvert(store.DataDir, this, store);
        _rec = new WasapiRecorder(store.DataDir, RegisterFile);
        _extract = new AudioExtract(store.DataDir, this, RegisterFile);
    }

    public string RegisterFile(string path)
    {
        // The "N" format gives 32 hex digits with no hyphens, so every call yields a new token
        // even for a path registered before.
        var token = Guid.NewGuid().ToString("N");
        _fileTokens[token] = Path.GetFullPath(path);
        return token;
    }

    public string RegisterBytes(byte[] data)
    {
        var token = Guid.NewGuid().ToString("N");
        _blobs[token] = data;
        return token;
    }

    /// <summary>
    /// On a miss the out value is null (the ! only silences the nullable warning) and the method
    /// returns false.
    /// </summary>
    public bool TryGetBlob(string token, out byte[] data) => _blobs.TryGetValue(token, out data!);
    public bool TryGetFile(string token, out string path) => _fileTokens.TryGetValue(token, out path!);

    /// <summary>
    /// Arguments are read inside each case; Str without optional throws InvalidOperationException
    /// carrying the argument name when the field is absent or JSON null, so a missing required
    /// field fails before its handler runs.
    /// </summary>
    public JsonNode Handle(string method, JsonNode args)
    {
        // Recording device listing and start run through OnUi, while recStatus is answered on the
        // calling thread; any name not listed throws.
        return method switch
        {
            "openFiles" => OpenFiles(Bool(args, "multiple"), OptionalBool(args, "remember", true)),
            "openPath" => OpenPath(Str(args, "path")),
            "saveFile" => SaveFile(Str(args, "token"), Str(args, "path", true), Str(args, "suggested")),
            "writeToFolder" => WriteToFolder(Str(args, "folder"), Str(args, "name"), Str(args, "token")),
            "pickFolder" => PickFolder(),
            "pickSave" => PickSave(Str(args, "suggested", true), Str(args, "format", true)),
            "getRecent" => GetRecent(),
            "rememberFile" => Remember(Str(args, "path")),
            "getSettings" => GetSettings(),
            "setSettings" => SetSettings(args),
            "setAlwaysOnTop" => SetTop(Bool(args, "value")),
            "writeAutosave" => WriteAutosave(Str(args, "token")),
            "readAutosave" => ReadAutosave(),
            "getAppInfo" => AppInfo(),
            "licenseStatus" => _license.Status(),
            "registerLicense" => _license.Register(Str(args, "code", true)),
            "openPurchasePage" => OpenPurchasePage(),
            "youtubeStart" => YoutubeStart(Str(args, "url")),
            "youtubeStatus" => _youtube.Status(Str(args, "jobId")),
            "youtubeCancel" => _youtube.Cancel(Str(args, "jobId")),
            "youtubeUpdaterStatus" => YoutubeUpdaterStatus(),
            "youtubeUpdaterCheck" => YoutubeUpdaterResult(_youtubeUpdater.Check()),
            "youtubeUpdaterInstall" => YoutubeUpdaterResult(_youtubeUpdater.Install()),
            "convertStart" => ConvertStart(args),
            "convertBatchStart" => ConvertBatchStart(args),
            "convertStatus" => _convert.Status(Str(args, "jobId")),
            "convertCancel" => _convert.Cancel(Str(args, "jobId")),
            "extractStart" => ExtractStart(args),
            "extractStatus" => _extract.Status(Str(args, "jobId")),
            "extractCancel" => _extract.Cancel(Str(args, "jobId")),
            "recDevices" => OnUi(() => _rec.ListDevices()),
            "recStart" => OnUi(() => RecStart(args)),
            "recStatus" => _rec.Status(),
            "recStop" => RecStop(),
            "recCancel" => RecCancel(),
            _ => throw new InvalidOperationException("Unknown native method: " + method),
        };
    }

    /// <summary>String from a JSON value.</summary>
    public static string NodeString(JsonNode? n)
    {
        // Tries string, then int, then bool: JSON 44100 gives "44100", true gives "true"; a value
        // like 1.5 fails all three and falls through to its JSON text.
        if (n is JsonValue jv)
        {
            if (jv.TryGetValue<string>(out var s)) return s;
            if (jv.TryGetValue<int>(out var i)) return i.ToString(CultureInfo.InvariantCulture);
            if (jv.TryGetValue<bool>(out var b)) return b ? "true" : "false";
        }
        // A missing node or JSON null yields an empty string; objects and arrays yield their JSON
        // text.
        return n is null || n.GetValueKind() == JsonValueKind.Null ? "" : n.ToString();
    }

    /// <summary>
    /// Cancelling the dialog returns an empty array, so callers get an array in both cases.
    /// </summary>
    private JsonNode OpenFiles(bool multiple, bool remember) => OnUi(() =>
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Open audio or video",
            Filter = AudioFormats.OpenFilter(_brand.Name),
            Multiselect = multiple,
        };

        return dialog.ShowDialog(_form) == DialogResult.OK
            ? TokensFor(dialog.FileNames, remember)
            : new JsonArray();
    });

    /// <summary>
    /// A blank or nonexistent path returns an empty array instead of throwing; an existing one is
    /// always remembered in the recent list.
    /// </summary>
    private JsonNode OpenPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new JsonArray();
        return TokensFor([path], remember: true);
    }

    /// <summary>
    /// Paths that no longer exist are skipped silently, so the result can be shorter than the
    /// input.
    /// </summary>
    private JsonArray TokensFor(IEnumerable<string> files, bool remember)
    {
        var array = new JsonArray();
        foreach (var path in files)
        {
            if (!File.Exists(path))
                continue;

            var token = RegisterFile(path);
            if (remember)
                _store.RememberFile(path);

            array.Add(new JsonObject
            {
                ["token"] = token,
                ["path"] = Path.GetFullPath(path),
                ["name"] = Path.GetFileName(path),
            });
        }

        return array;
    }

    /// <summary>
    /// The license is checked twice: once before the dialog using the given path or the suggested
    /// name, so a blocked format fails without showing a dialog, and again after the dialog because
    /// the user may pick another extension.
    /// </summary>
    private JsonNode SaveFile(string token, string path, string suggested)
    {
        if (!_blobs.TryGetValue(token, out var data))
            throw new InvalidOperationException("Missing export data");
        // An empty suggestion becomes untitled.wav, which also drives the dialog filter and
        // default extension.
        if (string.IsNullOrWhiteSpace(suggested))
            suggested = "untitled.wav";
        RequireSavedFile(suggested, string.IsNullOrWhiteSpace(path) ? suggested : path);

        return OnUi(() =>
        {
        if (string.IsNullOrWhiteSpace(path))
        {
            using var dialog = new SaveFileDialog
            {
                Title = "Save",
                FileName = suggested,
                Filter = SaveFilterFor(suggested),
                FilterIndex = 1,
                DefaultExt = Path.GetExtension(suggested).TrimStart('.'),
                AddExtension = true,
            };

            // Cancelling returns a JSON null path rather than throwing.
            if (dialog.ShowDialog(_form) != DialogResult.OK)
                return new JsonObject { ["path"] = null };

            path = dialog.FileName;
        }

        RequireSavedFile(suggested, path);
        // Creates any missing folders; GetDirectoryName is assumed non-null here, which holds for
        // a path with a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        _store.RememberFile(path);
        return new JsonObject
        {
            ["path"] = path,
            ["name"] = Path.GetFileName(path),
        };
        });
    }

    /// <summary>
    /// Writes a registered blob into an existing folder without a dialog; a bad token or missing
    /// folder throws.
    /// </summary>
    private JsonNode WriteToFolder(string? folder, string name, string token)
    {
        if (!_blobs.TryGetValue(token, out var data))
            throw new InvalidOperationException("Missing export data");
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            throw new InvalidOperationException("Folder not found");

        // Splitting on invalid file name characters and joining the pieces strips them, e.g. on
        // Windows "a/b:c.wav" becomes "abc.wav"; a null name becomes output.wav.
        var safeName = string.Concat((name ?? "output.wav").Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = "output.wav";

        var target = Path.Combine(folder, safeName);
        // The license check uses the name as passed, while the file is written under the cleaned
        // name.
        RequireSavedFile(name, target);
        File.WriteAllBytes(target, data);
        return new JsonObject { ["path"] = target, ["name"] = safeName };
    }

    private JsonNode PickFolder() => OnUi(() =>
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose output folder",
            // UseDescriptionForTitle = true,
        };
        // Cancel yields an empty string, not null, so callers test for emptiness.
        return dialog.ShowDialog(_form) != DialogResult.OK
            ? JsonValue.Create(string.Empty)!
            : JsonValue.Create(dialog.SelectedPath)!;
    });

    private JsonNode PickSave(string suggested, string format)
    {
        // A blank format or "any" lets the user choose among all save formats; otherwise the
        // dialog is locked to one format.
        var any = string.Equals(format, "any", StringComparison.OrdinalIgnoreCase)
                  || string.IsNullOrWhiteSpace(format);

        // In "any" mode ParseSpec is given "wav", so spec.Ext supplies the default name
        // "audio.wav" when nothing is suggested.
        var spec = NativeTools.ParseSpec(new JsonObject { ["format"] = any ? "wav" : format });

        // For a fixed format the license is checked before the dialog, so a blocked format never
        // opens it.
        if (!any)
            _license.RequireExport(spec.Format, "export." + spec.Ext);

        return OnUi(() =>
        {
        var name = string.IsNullOrWhiteSpace(suggested) ? "audio." + spec.Ext : suggested;
        // Forces the fixed format's extension, e.g. with spec.Ext "mp3" the name "take.wav"
        // becomes "take.mp3".
        if (!any && !name.EndsWith("." + spec.Ext, StringComparison.OrdinalIgnoreCase))
            name = Path.GetFileNameWithoutExtension(name) + "." + spec.Ext;

        using var dialog = new SaveFileDialog
        {
            Title = "Export audio",
            FileName = name,
            Filter = any ? AudioFormats.AllSaveFilter() : NativeTools.SaveFilter(spec.Format),
            DefaultExt = any ? Path.GetExtension(name).TrimStart('.') : spec.Ext,
            AddExtension = true,
            FilterIndex = any ? SaveFilterIndex(name) : 1,
        };

        if (dialog.ShowDialog(_form) != DialogResult.OK)
            return new JsonObject { ["path"] = null };

        var chosen = dialog.FileName;
        // A filter index inside the export list maps straight to a format id; any other index
        // (such as the entries after the export formats) falls back to the chosen file's
        // extension.
        var kind = dialog.FilterIndex >= 1 && dialog.FilterIndex <= AudioFormats.Export.Length
            ? AudioFormats.IdFromFilterIndex(dialog.FilterIndex)
            : AudioFormats.IdFromExt(Path.GetExtension(chosen));

        // The license check uses the format actually picked in "any" mode and the fixed format
        // otherwise, and runs on the final path.
        _license.RequireExport(any ? kind : spec.Format, chosen);
        return new JsonObject
        {
            ["path"] = chosen,
            ["name"] = Path.GetFileName(chosen),
            ["format"] = kind,
        };
        });
    }

    private JsonNode GetRecent()
    {
        var array = new JsonArray();
        foreach (var item in _store.Recent())
        {
            array.Add(new JsonObject
            {
                ["path"] = item.Path,
                ["name"] = item.Name,
                ["openedAt"] = item.OpenedAt,
            });
        }
        return array;
    }

    private JsonNode Remember(string path)
    {
        if (File.Exists(path))
            _store.RememberFile(path);
        return new JsonObject();
    }

    private JsonNode GetSettings()
    {
        var settings = _store.Settings();
        var obj = new JsonObject
        {
            ["osLang"] = CultureInfo.CurrentUICulture.Name,
        };
        if (settings.TryGetValue("lang", out var lang))
            obj["lang"] = lang;
        // The theme is "light" only when stored exactly as "light"; any other or missing value
        // gives "dark".
        obj["theme"] = settings.GetValueOrDefault("theme") == "light" ? "light" : "dark";
        // Missing means true; otherwise "1" or "true" (any case) counts as on, since SetTop stores
        // "1"/"0" while SetSettings stores JSON text such as "true".
        obj["checkYoutubeUpdatesOnStartup"] = !settings.TryGetValue("checkYoutubeUpdatesOnStartup", out var checkYoutube) || checkYoutube == "1" || checkYoutube.Equals("true", StringComparison.OrdinalIgnoreCase);
        // Optional flags and values are left out of the result when never stored, so the front end
        // applies its own defaults.
        if (settings.TryGetValue("autoBackup", out var ab))
            obj["autoBackup"] = ab == "1" || ab.Equals("true", StringComparison.OrdinalIgnoreCase);
        if (settings.TryGetValue("alwaysOnTop", out var ao))
            obj["alwaysOnTop"] = ao == "1" || ao.Equals("true", StringComparison.OrdinalIgnoreCase);
        if (settings.TryGetValue("convertFormat", out var cf)) obj["convertFormat"] = cf;
        if (settings.TryGetValue("convertRate", out var cr)) obj["convertRate"] = cr;
        if (settings.TryGetValue("convertChannels", out var cc)) obj["convertChannels"] = cc;
        if (settings.TryGetValue("convertDepth", out var cd)) obj["convertDepth"] = cd;
        if (settings.TryGetValue("convertBitrate", out var cb)) obj["convertBitrate"] = cb;
        if (settings.TryGetValue("recDeviceId", out var rd)) obj["recDeviceId"] = rd;
        if (settings.TryGetValue("recKind", out var rk)) obj["recKind"] = rk;
        if (settings.TryGetValue("recMixId", out var rmi)) obj["recMixId"] = rmi;
        if (settings.TryGetValue("recMixLayout", out var rml)) obj["recMixLayout"] = rml;
        if (settings.TryGetValue("recRate", out var rr)) obj["recRate"] = rr;
        if (settings.TryGetValue("recMix", out var rm))
            obj["recMix"] = rm == "1" || rm.Equals("true", StringComparison.OrdinalIgnoreCase);
        return obj;
    }

    private JsonNode SetSettings(JsonNode args)
    {
        // Non-object arguments are ignored and still answered with an empty object.
        if (args is JsonObject obj)
        {
            // lang is stored only when it is a JSON string; theme only when it is exactly "light"
            // or "dark", and is then applied to the form on the UI thread.
            if (obj["lang"] is JsonValue lv && lv.TryGetValue<string>(out var lang))
                _store.SetSetting("lang", lang);
            if (obj["theme"] is JsonValue tv && tv.TryGetValue<string>(out var theme)
                && theme is "light" or "dark")
            {
                _store.SetSetting("theme", theme);
                OnUi(() =>
                {
                    _form.ApplyTheme(theme);
                    return true;
                });
            }
            // Boolean flags are stored as their JSON text, e.g. true becomes "true", which
            // GetSettings accepts.
            if (obj["autoBackup"] is JsonValue ab)
                _store.SetSetting("autoBackup", ab.ToString());
            if (obj["alwaysOnTop"] is JsonValue ao)
                _store.SetSetting("alwaysOnTop", ao.ToString());
            // Stored only for a real JSON boolean; a string "true" here is ignored.
            if (obj["checkYoutubeUpdatesOnStartup"] is JsonValue cy && cy.TryGetValue<bool>(out var checkYoutube))
                _store.SetSetting("checkYoutubeUpdatesOnStartup", checkYoutube ? "true" : "false");
            SetIf(obj, "convertFormat");
            SetIf(obj, "convertRate");
            SetIf(obj, "convertChannels");
            SetIf(obj, "convertDepth");
            SetIf(obj, "convertBitrate");
            SetIf(obj, "recDeviceId");
            SetIf(obj, "recKind");
            SetIf(obj, "recMixId");
            SetIf(obj, "recMixLayout");
            SetIf(obj, "recRate");
            if (obj["recMix"] is JsonValue rm)
                _store.SetSetting("recMix", rm.ToString());
        }

        return new JsonObject();
    }

    /// <summary>
    /// Only scalar values are stored; NodeString turns numbers into invariant decimal text, e.g.
    /// 48000 becomes "48000", and objects or arrays are skipped.
    /// </summary>
    private void SetIf(JsonObject obj, string key)
    {
        if (obj[key] is JsonValue v)
            _store.SetSetting(key, NodeString(v));
    }

    /// <summary>
    /// Sets the form flag on the UI thread and stores "1"/"0", which GetSettings reads as a
    /// boolean.
    /// </summary>
    private JsonNode SetTop(bool value)
    {
        OnUi(() =>
        {
            _form.TopMost = value;
            _store.SetSetting("alwaysOnTop", value ? "1" : "0");
            return (object?)null;
        });
        return new JsonObject();
    }

    /// <summary>
    /// Autosave — no Save-As dialog, no licence gate.
    /// </summary>
    private JsonNode WriteAutosave(string token)
    {
        if (!_blobs.TryGetValue(token, out var data))
            throw new InvalidOperationException("Missing autosave data");
        // Overwrites the single autosave file with the registered bytes each time.
        File.WriteAllBytes(_store.AutosavePath, data);
        return new JsonObject { ["ok"] = true };
    }

    private JsonNode ReadAutosave()
    {
        // An empty object signals no autosave; otherwise the file gets a new token and the fixed
        // display name autosave.wav.
        if (!File.Exists(_store.AutosavePath))
            return new JsonObject();
        var token = RegisterFile(_store.AutosavePath);
        return new JsonObject
        {
            ["token"] = token,
            ["name"] = "autosave.wav",
            ["path"] = _store.AutosavePath,
        };
    }

    private JsonNode YoutubeStart(string url)
    {
        var jobId = _youtube.Start(url);
        return new JsonObject { ["jobId"] = jobId };
    }

    private JsonObject YoutubeUpdaterStatus() => YoutubeUpdaterResult(_youtubeUpdater.Status());

    private JsonObject YoutubeUpdaterResult(JsonObject state)
    {
        var settings = _store.Settings();
        // Adds the startup-check flag with the same rule as GetSettings: missing means true, "1"
        // or "true" means on.
        state["checkOnStartup"] = !settings.TryGetValue("checkYoutubeUpdatesOnStartup", out var checkYoutube) || checkYoutube == "1" || checkYoutube.Equals("true", StringComparison.OrdinalIgnoreCase);
        return state;
    }

    private JsonNode ConvertStart(JsonNode args)
    {
        var jobId = _convert.StartExport(
            Str(args, "token"),
            Str(args, "dest"),
            NativeTools.ParseSpec(args));
        return new JsonObject { ["jobId"] = jobId };
    }

    private JsonNode ExtractStart(JsonNode args)
    {
        var jobId = _extract.Start(Str(args, "token"), Str(args, "name", optional: true));
        return new JsonObject { ["jobId"] = jobId };
    }

    private JsonNode RecStart(JsonNode args)
    {
        // All recorder options are optional; missing ones arrive as empty strings.
        var kind = Str(args, "kind", optional: true);
        var deviceId = Str(args, "deviceId", optional: true);
        var mixDevice = Str(args, "mixDeviceId", optional: true);
        var mixLayout = Str(args, "mixLayout", optional: true);
        // Accept sampleRate as a JSON number or a JSON string.
        var sampleRate = 0;
        // sampleRate stays 0 when absent or unparsable, e.g. 48000 or "48000" give 48000 while
        // "abc" gives 0.
        if (args?["sampleRate"] is JsonValue sampleRateValue && sampleRateValue.TryGetValue<int>(out var sr))
            sampleRate = sr;
        else if (int.TryParse(Str(args, "sampleRate", optional: true), out var parsedSampleRate))
            sampleRate = parsedSampleRate;
        // Non-empty choices are stored before recording starts, so GetSettings returns them as the
        // defaults next time even if Start fails.
        if (!string.IsNullOrWhiteSpace(deviceId))
            _store.SetSetting("recDeviceId", deviceId!);
        if (!string.IsNullOrWhiteSpace(kind))
            _store.SetSetting("recKind", kind!);
        if (!string.IsNullOrWhiteSpace(mixDevice))
            _store.SetSetting("recMixId", mixDevice!);
        if (!string.IsNullOrWhiteSpace(mixLayout))
            _store.SetSetting("recMixLayout", mixLayout!);
        if (sampleRate > 0)
            _store.SetSetting("recRate", sampleRate.ToString());
        // A blank mix device is passed as null, while other blanks are passed as empty strings.
        return _rec.Start(deviceId, kind, string.IsNullOrWhiteSpace(mixDevice) ? null : mixDevice, mixLayout, sampleRate);
    }

    private JsonNode RecStop()
    {
        // The stop request is made on the UI thread, then Stop runs on the calling thread and its
        // result is returned.
        OnUi(() =>
        {
            _rec.RequestStop();
            return true;
        });
        return _rec.Stop();
    }

    private JsonNode RecCancel()
    {
        OnUi(() =>
        {
            _rec.Cancel();
            return (object?)null;
        });
        return new JsonObject { ["ok"] = true };
    }

    private JsonNode ConvertBatchStart(JsonNode args)
    {
        var paths = new List<string>();
        // A missing or non-array "paths" gives an empty list; blank entries are dropped, while
        // "folder" is required and throws when absent.
        if (args?["paths"] is JsonArray arr)
            foreach (var p in arr)
            {
                var s = NodeString(p);
                if (!string.IsNullOrWhiteSpace(s)) paths.Add(s);
            }
        var jobId = _convert.StartBatch(paths, Str(args, "folder"), NativeTools.ParseSpec(args));
        return new JsonObject { ["jobId"] = jobId };
    }

    private JsonNode AppInfo() => new JsonObject
    {
        ["name"] = _brand.Name,
        ["version"] = ProductRelease.Version,
        ["websiteUrl"] = _brand.WebsiteUrl,
        ["dataDir"] = _store.DataDir,
        ["brand"] = _brand.ToJson(),
        ["license"] = _license.Status(),
    };

    public string DataDir => _store.DataDir;
    public string BrandIconPath => _brand.IconPath;

    /// <summary>
    /// Initial payload for the front end with the same theme rule as GetSettings.
    /// </summary>
    public JsonObject Bootstrap() => new()
    {
        ["brand"] = _brand.ToJson(),
        ["license"] = _license.Status(),
        ["theme"] = _store.Settings().GetValueOrDefault("theme") == "light" ? "light" : "dark",
    };

    /// <summary>
    /// Exposes the license check to code outside this class that holds a NativeHost.
    /// </summary>
    public void RequireAudioExport(string format, string path) => _license.RequireExport(format, path);

    private void RequireSavedFile(string suggestedName, string path)
    {
        var requested = Path.GetExtension(suggestedName ?? "").ToLowerInvariant();
        var target = Path.GetExtension(path).ToLowerInvariant();
        // Project (.wsmith) and session (.amss) files skip the check only when the target keeps
        // the same extension, e.g. "mix.wsmith" saved to "mix.wav" still goes to
        // RequireExport("wsmith", path).
        if (requested is ".wsmith" or ".amss" && requested == target)
            return;
        // Uses the suggested name's extension without the dot, or the target's when the suggestion
        // has none, e.g. "song.mp3" gives RequireExport("mp3", path).
        _license.RequireExport(((requested.Length > 0 ? requested : target).TrimStart('.')), path);
    }

    private string SaveFilterFor(string name)
    {
        var ext = Path.GetExtension(name).TrimStart('.');
        if (ext.Equals("wsmith", StringComparison.OrdinalIgnoreCase))
            return _brand.Name + " Project|*.wsmith";
        if (ext.Equals("amss", StringComparison.OrdinalIgnoreCase))
            return "Session|*.amss";
        // Builds a one-entry filter from the extension, e.g. "take.flac" gives "FLAC
        // audio|*.flac"; no extension or a non-alphanumeric one gives "All files|*.*".
        return ext.Length > 0 && ext.All(char.IsLetterOrDigit)
            ? ext.ToUpperInvariant() + " audio|*." + ext
            : "All files|*.*";
    }

    private JsonObject OpenPurchasePage()
    {
        // A missing purchase URL is reported as an error object instead of starting a process.
        if (string.IsNullOrEmpty(_brand.PurchaseUrl))
            return new JsonObject { ["ok"] = false, ["error"] = "purchase-link-missing" };

        // UseShellExecute lets the shell open the URL with the default handler.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_brand.PurchaseUrl)
        {
            UseShellExecute = true,
        });
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// Returns a 1-based filter index: the export count plus one for wsmith, plus two for amss, i+1
    /// for a matching export extension, and 1 when nothing matches.
    /// </summary>
    private static int SaveFilterIndex(string name)
    {
        var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        if (ext == "wsmith") return AudioFormats.Export.Length + 1;
        if (ext == "amss") return AudioFormats.Export.Length + 2;
        for (var i = 0; i < AudioFormats.Export.Length; i++)
            if (AudioFormats.Export[i].Ext.Equals(ext, StringComparison.OrdinalIgnoreCase))
                return i + 1;
        return 1;
    }

    private T OnUi<T>(Func<T> fn)
    {
        // Invoke is used only when the form has a handle and the caller is off its thread; before
        // the handle exists fn runs directly on the caller's thread. Invoke blocks until fn
        // finishes and returns its result.
        if (_form.IsHandleCreated && _form.InvokeRequired)
            return _form.Invoke(fn);
        return fn();
    }

    private static bool Bool(JsonNode? args, string name, bool fallback = false)
    {
        // A non-boolean value, such as the string "true", yields the fallback.
        if (args?[name] is JsonValue jv && jv.TryGetValue<bool>(out var v))
            return v;
        return fallback;
    }

    /// <summary>
    /// Missing or JSON null yields the fallback, e.g. remember defaults to true for openFiles;
    /// other values go through Bool.
    /// </summary>
    private static bool OptionalBool(JsonNode? args, string name, bool fallback) =>
        args?[name] is null || args[name]!.GetValueKind() == JsonValueKind.Null
            ? fallback : Bool(args, name, fallback);

    /// <summary>
    /// Required strings throw with just the argument name as the message; optional ones become ""
    /// when missing or null.
    /// </summary>
    private static string Str(JsonNode? args, string name, bool optional = false)
    {
        var node = args?[name];
        if (node is null || node.GetValueKind() == JsonValueKind.Null)
        {
            if (optional)
                return "";
            throw new InvalidOperationException(name);
        }

        if (node is JsonValue jv && jv.TryGetValue<string>(out var s))
            return s;
        // Non-string values come back as their JSON text, e.g. the number 5 gives "5".
        return node.ToString();
    }
}
