// Stand-in for the Microsoft.Web.WebView2 package (the WinForms WebView2 control and its CoreWebView2),
// compiled only off Windows, where no WebView2 runtime exists. It keeps the package's namespaces, type and
// member names for exactly the members MainForm uses, renders nothing and reports each navigation as
// completed. Standard input plays the page, a line at a time:
//   {...}                  a message the page posts
//   GET <url> [<file>]     a request of the page; the body is saved to <file> when one is named
//   POST <url> <file>      a request of the page, with the file's bytes as its body
// Every message the form posts is printed as one line; each request prints "<status> <length>", then the
// body when it is JSON. At the end of standard input, once the page's calls are answered, the window closes.
using System.Text;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? Content, int StatusCode, string ReasonPhrase, string Headers) =>
            new() { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, HeaderText = Headers };
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal string HeaderText = "";
        public Stream? Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; } = "";
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; } = "";
        public string Method { get; set; } = "GET";
        public Stream? Content { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = request;
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
    }

    public sealed class CoreWebView2
    {
        private readonly Control _owner;
        private readonly List<string> _filters = new();
        private int _asked;
        private int _answered;

        internal CoreWebView2(Control owner)
        {
            _owner = owner;
            new Thread(ReadPage) { IsBackground = true, Name = "WebView2 stand-in" }.Start();
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
            _filters.Add(uri.TrimEnd('*'));

        public void Navigate(string uri) =>
            _owner.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new())));

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            if (webMessageAsJson.StartsWith("{\"id\"", StringComparison.Ordinal)) Interlocked.Increment(ref _answered);
            Console.WriteLine(webMessageAsJson);
        }

        private void ReadPage()
        {
            string? line;
            while ((line = Console.In.ReadLine()) is not null)
            {
                try { Play(line.Trim()); }
                catch (Exception ex) { Console.WriteLine("stand-in: " + ex.Message); }
            }
            SpinWait.SpinUntil(() => Volatile.Read(ref _answered) >= _asked, TimeSpan.FromSeconds(30));
            _owner.Invoke(new Action(() => _owner.FindForm()?.Close()));
        }

        private void Play(string line)
        {
            if (line.StartsWith("{", StringComparison.Ordinal))
            {
                Interlocked.Increment(ref _asked);
                _owner.Invoke(new Action(() => WebMessageReceived?.Invoke(this, new(line))));
                return;
            }
            var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts[0] is not ("GET" or "POST"))
            {
                if (line.Length > 0) Console.WriteLine("stand-in: expected {...}, GET <url> [<file>] or POST <url> <file>");
                return;
            }
            var request = new CoreWebView2WebResourceRequest
            {
                Method = parts[0],
                Uri = parts[1],
                Content = parts[0] == "POST" ? new MemoryStream(File.ReadAllBytes(parts[2])) : null,
            };
            var args = new CoreWebView2WebResourceRequestedEventArgs(request);
            if (_filters.Any(f => request.Uri.StartsWith(f, StringComparison.OrdinalIgnoreCase)))
                _owner.Invoke(new Action(() => WebResourceRequested?.Invoke(this, args)));
            using var body = new MemoryStream();
            using (var content = args.Response?.Content) content?.CopyTo(body);
            if (parts[0] == "GET" && parts.Length > 2) File.WriteAllBytes(parts[2], body.ToArray());
            Console.WriteLine((args.Response?.StatusCode ?? 404) + " " + body.Length);
            if (args.Response?.HeaderText.Contains("application/json") == true)
                Console.WriteLine(Encoding.UTF8.GetString(body.ToArray()));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
