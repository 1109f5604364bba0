using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace TalkPanelDesk;

/// <summary>One page of the panel: its address, its controls, and what it said to us.</summary>
public class PanelPage
{
    /// <summary>Where this page lives.</summary>
    public Uri Url { get; init; } = new Uri("https://localhost/");

    public HtmlDocument Doc { get; init; } = new HtmlDocument();

    /// <summary>The page's heading.</summary>
    public string Title { get; init; } = "";

    /// <summary>What the page said, each with whether it was an error.</summary>
    public List<(string Text, bool Error)> Messages { get; init; } = new List<(string Text, bool Error)>();

    /// <summary>The page's name — the <c>p=</c> the panel used.</summary>
    public string Name => System.Web.HttpUtility.ParseQueryString(Url.Query)["p"] ?? "home";

    /// <summary>This was the sign-in page.</summary>
    public bool IsLogin { get; init; }
}

/// <summary>A file the panel offered — a backup, an archive copy, a downloaded email.</summary>
public class PanelFile
{
    public PanelFile(string fileName, byte[] data)
    {
        FileName = fileName;
        Data = data;
    }

    /// <summary>The panel's name for it, to offer by default.</summary>
    public string FileName { get; }

    public byte[] Data { get; }
}

/// <summary>A TalkPanel or HostPanel server, logged in like a browser would be.</summary>
public class Panel
{
    static Panel()
    {
        // Pages can nest a <form> inside another one; HtmlAgilityPack would otherwise
        // close the outer form when the inner one opens.
        HtmlNode.ElementsFlags.Remove("form");
    }

    public Uri Base { get; }
    public string Host { get; }
    public bool HostManager { get; }

    readonly CookieContainer _cookies = new();
    readonly HttpClient _http;

    public string User { get; private set; } = "";
    string _password = "";

    /// <summary>A panel on the given host, on the host manager's port or the user's.</summary>
    public Panel(string host, bool hostManager)
    {
        Host = host.Trim().ToLowerInvariant();
        HostManager = hostManager;
        // The host manager answers on 2087 and a user's panel on 2083; both are always reached
        // over HTTPS.
        Base = new Uri($"https://{Host}:{(hostManager ? 2087 : 2083)}/");

        _http = new HttpClient(new HttpClientHandler
        {
            CookieContainer = _cookies,
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        });

        _http.Timeout = TimeSpan.FromMinutes(5);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"ListDesk/{Updater.CurrentDisplay}");
    }

    /// <summary>An address the panel gave a page — a &lt;form&gt;'s action is often empty,
    /// which means the home page.</summary>
    public Uri Resolve(string href) =>
        new(Base, string.IsNullOrEmpty(href) ? "?p=home" : WebUtility.HtmlDecode(href));

    /// <summary>
    /// A URL counts as the panel's only if its scheme, host and port all match the base; any other
    /// port on the same host does not.
    /// </summary>
    public bool IsOurs(Uri u) =>
        u.Scheme == "https" && u.Host.Equals(Base.Host, StringComparison.OrdinalIgnoreCase)
        && u.Port == Base.Port;

    public Task<object> GetAsync(Uri url, CancellationToken cancel = default) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Get, url), cancel);

    /// <summary>files, one field each, sent as the panel sends them — a name and file in a
    /// multipart form — so the panel stores them the same as if a browser had.</summary>
    public Task<object> PostAsync(Uri url, IEnumerable<KeyValuePair<string, string>> fields,
        IEnumerable<(string Field, string Path)>? files = null, CancellationToken cancel = default)
    {
        // With no files, the fields go as an ordinary URL-encoded form; any file switches the
        // whole body to multipart.
        var attached = files?.ToList() ?? [];
        HttpContent body;
        if (attached.Count == 0)
        {
            body = new FormUrlEncodedContent(fields);
        }
        else
        {
            var multipart = new MultipartFormDataContent();
            foreach (var (name, value) in fields)
                multipart.Add(new StringContent(value, Encoding.UTF8), name);
            foreach (var (field, path) in attached)
            {
                // A missing or unreadable file throws here, before anything is sent.
                var content = new StreamContent(File.OpenRead(path));
                content.Headers.ContentType = new("application/octet-stream");
                multipart.Add(content, field, Path.GetFileName(path));
            }
            body = multipart;
        }

        return SendAsync(new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = body,
        }, cancel);
    }

    /// <returns>A <see cref="PanelPage"/>, or a <see cref="PanelFile"/> when the panel
    /// offered a download instead of a page.</returns>
    private async Task<object> SendAsync(HttpRequestMessage req, CancellationToken cancel)
    {
        req.Headers.Referrer = Base;

        HttpResponseMessage res;
        try
        {
            // The timeout set in the constructor covers reading the whole body, because the
            // response is buffered before this returns.
            res = await _http.SendAsync(req, cancel);
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new PanelException("The panel didn't answer in time. Check your internet connection and try again.");
        }
        catch (HttpRequestException ex)
        {
            throw new PanelException($"Couldn't reach {Host}. Check the server name and your internet connection. ({ex.Message})");
        }

        using (res)
        {
            // This is the address after any redirects, so a bounce to the sign-in page shows up as
            // IsLogin.
            var url = res.RequestMessage?.RequestUri ?? req.RequestUri!;

            // Backups, archive copies and downloaded email: the panel's answer is a file.
            var type = res.Content.Headers.ContentType?.MediaType ?? "";
            var cd = res.Content.Headers.ContentDisposition;
            // A response with no content type at all is read as a page.
            if (cd?.DispositionType == "attachment"
                || (type.Length > 0 && !type.Contains("html")))
            {
                // The name comes from filename*, then the quoted filename, then the last path
                // segment. If all are blank it becomes "download".
                var name = cd?.FileNameStar ?? cd?.FileName?.Trim('"')
                    ?? Path.GetFileName(url.AbsolutePath);
                return new PanelFile(string.IsNullOrWhiteSpace(name) ? "download" : name,
                    await res.Content.ReadAsByteArrayAsync(cancel));
            }

            return Parse(url, await res.Content.ReadAsStringAsync(cancel));
        }
    }

    private static PanelPage Parse(Uri url, string html)
    {
        var doc = new HtmlDocument { OptionFixNestedTags = true };
        doc.LoadHtml(html);

        // The main heading comes first, then the document title, then an empty string.
        var title = doc.DocumentNode.SelectSingleNode("//main/h1")?.InnerText
            ?? doc.DocumentNode.SelectSingleNode("//title")?.InnerText ?? "";

        var messages = new List<(string, bool)>();
        // "msg" must be a whole class token. "error" is only a substring test, so a class of "msg
        // errors" also counts as an error.
        foreach (var p in doc.DocumentNode.SelectNodes(
            "//main/p[contains(concat(' ', normalize-space(@class), ' '), ' msg ')]")
            ?? Enumerable.Empty<HtmlNode>())
            messages.Add((Text(p), p.GetAttributeValue("class", "").Contains("error")));

        return new PanelPage
        {
            Url = url,
            Doc = doc,
            Title = WebUtility.HtmlDecode(title).Trim(),
            Messages = messages,
            IsLogin = System.Web.HttpUtility.ParseQueryString(url.Query)["p"] == "login",
        };
    }

    /// <summary>A node's words, whitespace collapsed the way the page itself reads.</summary>
    public static string Text(HtmlNode n) =>
        Regex.Replace(WebUtility.HtmlDecode(n.InnerText), @"\s+", " ").Trim();

    /// <summary>Logs in, throwing if the panel turns the username and password away.</summary>
    public async Task<PanelPage> SignInAsync(string user, string password,
        CancellationToken cancel = default)
    {
        // A file in place of the sign-in page ends the sign-in.
        var page = await GetAsync(Resolve("?p=login"), cancel) as PanelPage
            ?? throw new PanelException("The sign-in page could not be opened.");
        if (!page.IsLogin)
            // The panel didn't ask for a sign-in.
            return page;

        var form = page.Doc.DocumentNode.SelectSingleNode("//main//form[.//input[@type='password']]")
            ?? throw new PanelException(Host + " doesn't look like a TalkPanel server (no sign-in form).");

        var fields = PageView.FormValues(form, null, new Dictionary<string, string>
        {
            ["username"] = user,
            ["password"] = password,
        }, null);

        // With no action attribute the form posts back to the sign-in page, but an empty action
        // goes to the home page.
        var reply = await PostAsync(Resolve(form.GetAttributeValue("action", "?p=login")),
            fields, cancel: cancel) as PanelPage
            ?? throw new PanelException("The panel sent something unexpected.");

        // Sign-in failed if we are still on the sign-in page and it still asks for a password. The
        // first error message is shown when there is one.
        if (reply.IsLogin && reply.Doc.DocumentNode.SelectSingleNode("//main//input[@type='password']") != null)
        {
            var error = reply.Messages.FirstOrDefault(m => m.Error).Text;
            throw new PanelException(string.IsNullOrEmpty(error)
                ? "That username or password is not right." : error);
        }

        // The credentials are kept only after a sign-in succeeds, for SignInAgainAsync.
        User = user;
        _password = password;
        return reply;
    }

    /// <summary>Signs in again with the last username and password; false if that fails.</summary>
    public async Task<bool> SignInAgainAsync()
    {
        // An empty password means either no sign-in has succeeded or Forget was called, so nothing
        // is tried.
        if (_password.Length == 0) return false;
        try
        {
            var reply = await SignInAsync(User, _password);
            // Landing back on the sign-in page counts as a failure.
            return !reply.IsLogin;
        }
        catch (PanelException)
        {
            return false;
        }
    }

    /// <summary>The stored password is no longer the right way back in.</summary>
    public void Forget() => _password = "";
}

/// <summary>Something the user can be told about.</summary>
public class PanelException(string message) : Exception(message);
