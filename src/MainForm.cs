using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WaveSmith.Desktop;

/// <summary>
/// The window: a web view that fills it, showing the web interface from the folder "web" beside the
/// program, and the bridge between the page and NativeHost.
/// </summary>
internal sealed class MainForm : Form
{
    private const string PageHost = "app.wavesmith.local";
    /// <summary>Host of the page's requests for opened files and export bytes.</summary>
    private const string NativeHostName = "native.wavesmith.local";
    private const string Cors = "Access-Control-Allow-Origin: *";
    private readonly NativeHost _host;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private string[] _files;

    public MainForm(string[] files, AppStore? store)
    {
        _files = files;
        store ??= new AppStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Brand.DataFolderName));
        _host = new NativeHost(this, store);
        Text = Brand.Name;
        ClientSize = new Size(1280, 800);
        if (File.Exists(_host.BrandIconPath))
            Icon = new Icon(_host.BrandIconPath);
        Controls.Add(_web);
        var settings = store.Settings();
        ApplyTheme(settings.GetValueOrDefault("theme") == "light" ? "light" : "dark");
        TopMost = settings.TryGetValue("alwaysOnTop", out var top) &&
                  (top == "1" || top.Equals("true", StringComparison.OrdinalIgnoreCase));
    }

    public BrandConfiguration Brand { get; } = BrandConfiguration.Current;

    public void ApplyTheme(string theme)
    {
        var light = theme == "light";
        BackColor = light ? SystemColors.Window : Color.FromArgb(30, 30, 30);
        ForeColor = light ? SystemColors.WindowText : Color.Gainsboro;
    }

    /// <summary>Runs fn on the UI thread and returns its result, or throws its exception.</summary>
    public T Invoke<T>(Func<T> fn)
    {
        try
        {
            return (T)base.Invoke(fn);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Mono wraps the exception; .NET Framework throws it as it is.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_host.DataDir, "WebView2"));
        await _web.EnsureCoreWebView2Async(environment);
        var core = _web.CoreWebView2!;
        core.SetVirtualHostNameToFolderMapping(PageHost, Path.Combine(AppContext.BaseDirectory, "web"),
            CoreWebView2HostResourceAccessKind.Allow);
        core.AddWebResourceRequestedFilter("https://" + NativeHostName + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) => args.Response = Serve(environment, args.Request);
        core.WebMessageReceived += (_, args) => OnMessage(args.WebMessageAsJson);
        core.NavigationCompleted += (_, args) =>
        {
            if (args.IsSuccess) OnPageLoaded();
        };
        core.Navigate("https://" + PageHost + "/index.html");
    }

    private void OnPageLoaded()
    {
        Post(new JsonObject { ["event"] = "bootstrap", ["data"] = _host.Bootstrap() });
        if (_files.Length == 0) return;
        var entries = new JsonArray();
        foreach (var file in _files)
            foreach (var entry in (JsonArray)_host.Handle("openPath", new JsonObject { ["path"] = file }))
                entries.Add(entry!.DeepClone());
        _files = [];
        Post(new JsonObject { ["event"] = "openFiles", ["files"] = entries });
    }

    /// <summary>
    /// Runs one call of the page, {"id", "method", "args"}, off the UI thread and posts back its
    /// result, or the exception's message as its error.
    /// </summary>
    private void OnMessage(string json)
    {
        JsonNode? message;
        try { message = JsonNode.Parse(json); }
        catch (JsonException) { return; }
        var id = message?["id"]?.DeepClone();
        var method = NativeHost.NodeString(message?["method"]);
        var args = message?["args"]?.DeepClone() ?? new JsonObject();
        Task.Run(() =>
        {
            JsonObject reply;
            try { reply = new JsonObject { ["id"] = id, ["result"] = _host.Handle(method, args) }; }
            catch (Exception ex) { reply = new JsonObject { ["id"] = id?.DeepClone(), ["error"] = ex.Message }; }
            Post(reply);
        });
    }

    /// <summary>Posts a message to the page; a closed window gets none.</summary>
    private void Post(JsonObject message)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed) _web.CoreWebView2?.PostWebMessageAsJson(message.ToJsonString());
            }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// GET file/&lt;token&gt; answers an opened file, GET blob/&lt;token&gt; registered bytes, and POST blob
    /// registers the body; anything else is not found.
    /// </summary>
    private CoreWebView2WebResourceResponse Serve(CoreWebView2Environment environment, CoreWebView2WebResourceRequest request)
    {
        var path = new Uri(request.Uri).AbsolutePath.Trim('/');
        var parts = path.Split('/');
        const string binary = "Content-Type: application/octet-stream\n" + Cors;
        switch (request.Method)
        {
            case "OPTIONS":
                return environment.CreateWebResourceResponse(null, 204, "No Content",
                    Cors + "\nAccess-Control-Allow-Methods: GET, POST\nAccess-Control-Allow-Headers: *");
            case "POST" when path == "blob":
                using (var body = new MemoryStream())
                {
                    request.Content?.CopyTo(body);
                    var token = new JsonObject { ["token"] = _host.RegisterBytes(body.ToArray()) }.ToJsonString();
                    return environment.CreateWebResourceResponse(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(token)),
                        200, "OK", "Content-Type: application/json\n" + Cors);
                }
            case "GET" when parts.Length == 2 && parts[0] == "file" && _host.TryGetFile(parts[1], out var file) && File.Exists(file):
                return environment.CreateWebResourceResponse(File.OpenRead(file), 200, "OK", binary);
            case "GET" when parts.Length == 2 && parts[0] == "blob" && _host.TryGetBlob(parts[1], out var data):
                return environment.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", binary);
            default:
                return environment.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        }
    }
}
